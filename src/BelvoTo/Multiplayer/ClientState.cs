/*
 * Connection stages reported by a match maker, from disconnected through joined.
 */
namespace BelvoTo.Multiplayer
{
    public enum ClientState
    {
        Disconnected,
        ConnectedToMaster,
        Joining,
        Joined
    }
}
