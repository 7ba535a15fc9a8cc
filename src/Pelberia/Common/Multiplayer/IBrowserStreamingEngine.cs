using System;
using BelvoTo.Common.Multiplayer;

namespace Pelberia.Common.Multiplayer
{
    /// <summary>
    /// Streams the controlling user's browser to the others: the controller publishes its page
    /// frames to the room's browser channel, the others watch it.
    /// </summary>
    public interface IBrowserStreamingEngine
    {
        event Action<string> ChangedStreamingEngineChannelName;
        event Action<string> ChangedStreamingEngineRole;

        void StreamPixelBuffer(byte[] pixelBuffer, int width, int height);
        void LeaveChannel();
        void JoinChannelAsRole(WebBrowserViewer.WebBrowserRole role);
        void DestroyStreamingEngine();
        string GetChannelName();
    }
}
