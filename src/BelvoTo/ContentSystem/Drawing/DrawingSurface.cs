using UnityEngine;

namespace BelvoTo.ContentSystem.Drawing
{
    /// <summary>
    /// Where strokes drawn on it are kept: under its drawing owner.
    /// </summary>
    public class DrawingSurface : MonoBehaviour
    {
        public Transform DrawingOwner { get; set; }
    }
}
