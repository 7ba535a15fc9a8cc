/*
 * Holds one popup's text and buttons. Pressing a button by its label closes the popup and then
 * runs that button's action. A coroutine can also close it after a delay.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pelberia.Modules.PopupSystem
{
    /// <summary>
    /// A popup on screen: its text and its buttons.
    /// </summary>
    public class PelberiaPopup : MonoBehaviour
    {
        public string Header;
        public string Message;
        public PopupManager.MessageType MessageType;
        public List<PopupButton> Buttons;

        /// <summary>
        /// Runs the button's action and closes the popup.
        /// </summary>
        public void Press(string label)
        {
            // First throws when no button has this label; with duplicate labels, the first one
            // wins.
            var button = Buttons.First(b => b.Label == label);
            // Unity's Destroy takes effect at the end of the frame, so the action still runs while
            // the popup exists.
            ClosePopup();
            button.OnClick?.Invoke();
        }

        public void ClosePopup()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// The caller must start this as a coroutine.
        /// </summary>
        internal IEnumerator CloseAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            ClosePopup();
        }

        public override string ToString()
        {
            var buttons = string.Concat(Buttons.Select(b => " [" + b.Label + "]"));
            // With header "Saved" and buttons OK and Cancel, the result reads as the type, then
            // "Saved" in quotes, a colon, the message, then " [OK] [Cancel]". A null header is
            // left out.
            return MessageType + (Header == null ? "" : " \"" + Header + "\"") + ": " + Message + buttons;
        }
    }
}
