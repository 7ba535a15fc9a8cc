namespace Pelberia.StateManager
{
    /// <summary>
    /// A state field of any value type, so that one subscription can list fields of different types.
    /// </summary>
    public interface IStateField
    {
    }
}
