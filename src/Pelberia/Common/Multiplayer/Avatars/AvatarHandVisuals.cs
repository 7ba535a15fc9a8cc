/*
 * Switches a hand's renderers on or off and tints its skin renderer with a colour and texture.
 */
using UnityEngine;

namespace Pelberia.Common.Multiplayer.Avatars
{
    /// <summary>
    /// The renderers of a hand; the skin takes the face's colour and texture.
    /// </summary>
    public class AvatarHandVisuals : MonoBehaviour
    {
        /// <summary>
        /// Shader property ids are looked up once and shared by all instances.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");

        [SerializeField] private Renderer _handRenderer;

        public Renderer HandRenderer => _handRenderer;

        public void SetVisualsEnabled(bool enable)
        {
            // Passing true also reaches renderers on inactive children, so they keep the setting
            // once they are activated.
            foreach (var handRenderer in GetComponentsInChildren<Renderer>(true))
            {
                handRenderer.enabled = enable;
            }
        }

        public void SetSkinTone(Color color, Texture faceTexture)
        {
            // Reading .material gives this renderer its own material copy, so other hands keep
            // their look.
            _handRenderer.material.SetColor(BaseColor, color);
            _handRenderer.material.SetTexture(BaseMap, faceTexture);
        }
    }
}
