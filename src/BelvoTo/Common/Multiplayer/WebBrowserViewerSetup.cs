using BelvoTo.ContentSystem;

namespace BelvoTo.Common.Multiplayer
{
    /// <summary>
    /// A web browser as a space keeps it: the page shown.
    /// </summary>
    public class WebBrowserViewerSetup : ContentViewerSetup
    {
        public string Url { get; set; }
        public string WebPageTitle { get; set; }
    }
}
