using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Utilities;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Hands out viewer ids; the master client is the one that asks, so ids never collide.
    /// </summary>
    public static class ContentViewerUniqueIdManager
    {
        private static int _last;

        /// <summary>
        /// An id no viewer of the active space has, reserved by this call.
        /// </summary>
        public static string GetAvailable()
        {
            string id;
            do
            {
                id = (++_last).ToString();
            }
            while (MonoSingleton<ContentSpaceManager>.Instance.GetViewer(id).contentObject != null);
            return id;
        }

        /// <summary>
        /// The id of the viewer whose root this is.
        /// </summary>
        public static string GetUniqueId(GameObject viewerRoot)
        {
            return viewerRoot.GetComponent<ViewerRoot>().UniqueID;
        }
    }
}
