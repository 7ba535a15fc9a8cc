using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using Photon.Pun;

namespace BelvoTo.DrawingSystem
{
    /// <summary>
    /// What the pen may draw on.
    /// </summary>
    public static class DrawingPenTip
    {
        /// <summary>
        /// False for no surface, or one whose viewer another user holds.
        /// </summary>
        public static bool IsSurfaceDrawable(Projection2DSurface surface)
        {
            if (surface == null)
            {
                return false;
            }
            var viewer = GetSurfaceViewer(surface);
            if (viewer == null || viewer.OwnerId == null)
            {
                return true;
            }
            return viewer.OwnerId == PhotonNetwork.LocalPlayer.ActorNumber.ToString();
        }

        /// <summary>
        /// The viewer whose drawing UI holds the surface; null when none does.
        /// </summary>
        public static ViewerRoot GetSurfaceViewer(Projection2DSurface surface)
        {
            var drawingUI = surface.GetComponentInParent<ContentDrawingUI>();
            return drawingUI == null ? null : drawingUI.GetRootViewer() as ViewerRoot;
        }
    }
}
