/*
 * A loading panel. PresentAnimated resets the load time and shows the object, and Update then
 * fades the CanvasGroup in and refreshes a seconds counter. LoadingComplete freezes the status
 * text, and UnPresent hides the panel.
 */
using UnityEngine;

namespace BelvoTo.ContentSystem.MenuSystem
{
    /// <summary>
    /// The loading panel: it fades in while a space loads and counts the seconds since the load began.
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class ContentLoaderUI : MonoBehaviour
    {
        [SerializeField] private float _fadeSeconds = 0.5f;
        private float _loadStartTime;
        private bool _contentLoaded;

        public string Status { get; private set; }

        public void PresentAnimated(float loadStartTime)
        {
            _loadStartTime = loadStartTime;
            _contentLoaded = false;
            gameObject.SetActive(true);
        }

        public void LoadingComplete()
        {
            _contentLoaded = true;
            Status = "Placing you in the space";
        }

        public void UnPresent()
        {
            gameObject.SetActive(false);
        }

        private void Update()
        {
            float seconds = Time.time - _loadStartTime;
            // For example, 0.25 seconds into a 0.5-second fade gives alpha 0.5, and the clamp
            // holds it at 1 afterwards.
            GetComponent<CanvasGroup>().alpha = Mathf.Clamp01(seconds / _fadeSeconds);
            // After LoadingComplete the "Placing you in the space" text is no longer overwritten.
            if (!_contentLoaded)
            {
                // Flooring means 1.9 seconds shows "Loading 1 s".
                Status = "Loading " + Mathf.FloorToInt(seconds) + " s";
            }
        }
    }
}
