/*
 * The two clothing sets an avatar can wear: Casual or Work.
 */
namespace Pelberia.PelberiaAppState.Avatars
{
    public enum ClothesType
    {
        Casual,
        Work
    }
}
