using System.Collections;
using Pelberia.Modules.PopupSystem;
using UnityEngine;

namespace Modules.PopupSystem
{
    /// <summary>
    /// Counts a popup's seconds down in its text, and closes it at zero.
    /// </summary>
    public class PopupCountdown : MonoBehaviour
    {
        public void Begin(PelberiaPopup popup, string message, int seconds)
        {
            StartCoroutine(CountDown(popup, message, seconds));
        }

        IEnumerator CountDown(PelberiaPopup popup, string message, int seconds)
        {
            for (int left = seconds; left > 0; left--)
            {
                popup.Message = message + left;
                yield return new WaitForSeconds(1f);
            }
            popup.ClosePopup();
        }
    }
}
