using System;
using UnityEngine;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// A viewer's edit menu: its title bar, and the button that releases a browser the user is working in.
    /// </summary>
    public class ContentEditMenu : MonoBehaviour
    {
        public event Action WebBrowserReleaseButtonPressedEvent;

        public bool TitleBarHidden { get; private set; }

        public void SetHideTitleBar(bool hide)
        {
            TitleBarHidden = hide;
        }

        /// <summary>
        /// The release button's click.
        /// </summary>
        public void PressWebBrowserReleaseButton()
        {
            WebBrowserReleaseButtonPressedEvent?.Invoke();
        }
    }
}
