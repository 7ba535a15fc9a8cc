using UnityEngine;

namespace BelvoTo.ContentSystem.Drawing
{
    /// <summary>
    /// The surface a drawing viewer's strokes belong to.
    /// </summary>
    public class DrawingSurfaceReference : MonoBehaviour
    {
        public DrawingSurface surface;
    }
}
