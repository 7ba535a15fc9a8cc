namespace Modules.StreamingConnectionManager
{
    /// <summary>
    /// Who a connection package is for: no one, everyone, or the one player it names.
    /// </summary>
    public enum AgoraSyncOptions
    {
        None,
        Everyone,
        Specific
    }
}
