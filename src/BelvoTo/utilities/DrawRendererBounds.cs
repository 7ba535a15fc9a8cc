using UnityEngine;

namespace BelvoTo.utilities
{
    /// <summary>
    /// Marks a renderer whose bounds are to be drawn while debugging a model's fit.
    /// </summary>
    public class DrawRendererBounds : MonoBehaviour
    {
    }
}
