/*
 * Whether a streaming connection update asks to connect or to disconnect.
 */
namespace Modules.StreamingConnectionManager
{
    public enum AgoraConnectionAction
    {
        Connect,
        Disconnect
    }
}
