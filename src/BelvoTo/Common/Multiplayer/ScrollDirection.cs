/*
 * Two scroll directions, Down then Up, numbered 0 and 1.
 */
namespace BelvoTo.Common.Multiplayer
{
    public enum ScrollDirection
    {
        Down,
        Up
    }
}
