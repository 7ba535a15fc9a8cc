using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The root of a content viewer placed in a content space.
    /// </summary>
    public class CommonViewerRoot : MonoBehaviour
    {
        /// <summary>
        /// True for the viewer that shows the space's environment, which every client loads itself.
        /// </summary>
        public bool IsEnvironmentViewer { get; set; }
    }
}
