namespace Modules.StreamingConnectionManager
{
    /// <summary>
    /// The receiving player's side of a channel: the source of the stream, or where it goes.
    /// </summary>
    public enum AgoraClientRole
    {
        Source,
        Destination
    }
}
