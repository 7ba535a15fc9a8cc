using BelvoTo.ContentSystem;

namespace BelvoTo.DrawingSynchronization
{
    /// <summary>
    /// A drawing viewer as a space keeps it: its content setup carries the drawing's strokes.
    /// </summary>
    public class DrawingViewerSetup : ContentViewerSetup
    {
    }
}
