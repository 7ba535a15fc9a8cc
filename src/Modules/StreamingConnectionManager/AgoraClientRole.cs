namespace Modules.StreamingConnectionManager
{
    /// <summary>
    /// The receiving player's role in a peer channel, as the requester names it: Source when it asked
    /// the other side to watch (audience), Destination otherwise.
    /// </summary>
    public enum AgoraClientRole
    {
        Source,
        Destination
    }
}
