using UnityEngine;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// The drawing layer of a content viewer's UI.
    /// </summary>
    public class ContentDrawingUI : MonoBehaviour
    {
        /// <summary>
        /// The viewer this UI belongs to.
        /// </summary>
        public IContentViewer GetRootViewer()
        {
            return GetComponentInParent<IContentViewer>();
        }
    }
}
