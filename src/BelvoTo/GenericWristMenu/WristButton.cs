using System;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.GenericWristMenu
{
    /// <summary>
    /// A button of the wrist menu.
    /// </summary>
    public class WristButton : MonoBehaviour
    {
        /// <summary>
        /// Raised when the button's tooltip should show another text, e.g. for a toggled state.
        /// </summary>
        public event Action<string> OnSetAlternateText;

        public Button Button => GetComponentInChildren<Button>(true);

        public void SetButtonActive(bool active)
        {
            gameObject.SetActive(active);
        }

        public void SetAlternateText(string alternateText)
        {
            OnSetAlternateText?.Invoke(alternateText);
        }
    }
}
