/*
 * Renders the surroundings of the Camera on this object once into a cubemap and converts that
 * cubemap into an equirectangular image of _imageWidth by _imageHeight. It reads the image back
 * into a texture and returns it as JPEG bytes at quality 100. The finally block restores the
 * previously active RenderTexture and frees every texture it created, including when the method
 * returns early.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Pelberia.Common.Multiplayer 
{
    public class MILAREXPanoramaCapture : MonoBehaviour
    {
        /// <summary>
        /// The cubemap faces are square with sides of _imageHeight, so 2048 by 1024 gives six 1024
        /// by 1024 faces that are unwrapped into a 2:1 image.
        /// </summary>
        public int _imageWidth = 2048;   // 1024/4096/8192
        public int _imageHeight = 1024;

        /// <returns>JPEG bytes or null on failure</returns>
        public byte[] Capture()
        {
            RenderTexture cubemapTarget = null;
            RenderTexture equirectTarget = null;
            Texture2D snap = null;
            // Saved here so that the finally block can put back whatever RenderTexture was active
            // before the capture.
            RenderTexture previousActive = RenderTexture.active;
            
            try
            {
                var cam = GetComponent<Camera>();
                if (cam == null)
                {
                    Debug.LogError("MILAREXPanoramaCapture must be placed on an object with a camera");
                    return null;
                }

                // 1. Render once into a cubemap RT
                cubemapTarget = new RenderTexture(_imageHeight, _imageHeight, 24);
                if (cubemapTarget == null) return null;
                
                cubemapTarget.dimension = UnityEngine.Rendering.TextureDimension.Cube;
                // The face mask 63 has six bits set, one for each cubemap face, so every face is
                // rendered.
                cam.RenderToCubemap(cubemapTarget, 63);

                // 2. Convert the six faces to one equirectangular RT
                equirectTarget = RenderTexture.GetTemporary(_imageWidth, _imageHeight);
                if (equirectTarget == null) return null;
                
                cubemapTarget.ConvertToEquirect(equirectTarget, Camera.MonoOrStereoscopicEye.Mono);

                // 3. Read pixels back
                RenderTexture.active = equirectTarget;
                
                // ReadPixels copies from RenderTexture.active, so equirectTarget must be active
                // before this read.
                snap = new Texture2D(_imageWidth, _imageHeight);
                if (snap == null) return null;
                
                snap.ReadPixels(new Rect(0, 0, _imageWidth, _imageHeight), 0, 0);
                // The finally block still runs before these bytes reach the caller.
                return snap.EncodeToJPG(100);
            }
            finally
            {
                // Destroy is deferred and works only in play mode; in the editor the objects are
                // removed with DestroyImmediate.
                if (Application.isPlaying)
                {
                    if (snap != null)
                        Destroy(snap);
                    if (cubemapTarget != null)
                        Destroy(cubemapTarget);
                }
                else
                {
                    if (snap != null)
                        DestroyImmediate(snap);
                    if (cubemapTarget != null)
                        DestroyImmediate(cubemapTarget);
                }
                
                RenderTexture.active = previousActive;
                // The render texture from GetTemporary goes back to the pool through
                // ReleaseTemporary instead of being destroyed.
                if (equirectTarget != null) 
                    RenderTexture.ReleaseTemporary(equirectTarget);
            }
        }
    }
}
