using UnityEngine;

namespace BelvoTo.ContentSystem.DataManagement
{
    /// <summary>
    /// Re-materials a scanned model for the room editor.
    /// </summary>
    public class MeshTransmogrifier : MonoBehaviour
    {
        /// <summary>
        /// Every mesh gets the scan material; with lines between the triangles, the scan-line material
        /// is drawn over it. Flat triangles get a material of their own, so the shared one stays smooth.
        /// </summary>
        public void Modify(Material scanMaterial, Material scanLineMaterial, bool flattenTriangles, bool drawLinesBetweenTriangles)
        {
            var material = flattenTriangles ? new Material(scanMaterial) { name = scanMaterial.name + " (Flat)" } : scanMaterial;
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                meshRenderer.sharedMaterials = drawLinesBetweenTriangles ? new[] { material, scanLineMaterial } : new[] { material };
            }
        }
    }
}
