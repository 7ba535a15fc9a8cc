namespace BelvoTo.Multiplayer
{
    /// <summary>
    /// In order of progress: from Joining (the server) on the client is on the server.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Joining,
        Connected,
        Joined
    }
}
