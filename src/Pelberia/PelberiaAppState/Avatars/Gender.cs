/*
 * Avatar gender; Unspecified is first, so it is the default value.
 */
namespace Pelberia.PelberiaAppState.Avatars
{
    public enum Gender
    {
        Unspecified,
        Female,
        Male
    }
}
