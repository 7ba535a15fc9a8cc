using System.Collections.Generic;
using BelvoTo.Utilities;
using Modules.PopupSystem;
using UnityEngine;

namespace Pelberia.Modules.PopupSystem
{
    /// <summary>
    /// Shows the program's popups: a fading notice, a request with buttons, and a countdown.
    /// </summary>
    public class PopupManager : MonoSingleton<PopupManager>
    {
        public enum MessageType
        {
            Info,
            Warning,
            Error,
            Normal,
            Notification,
            Confirmation,
            None,
            ACTION
        }

        /// <summary>
        /// Closes by itself after the settings' active time.
        /// </summary>
        public PelberiaPopup CallFadePopup(PopupSettings settings)
        {
            var popup = Open(settings, null, settings.Buttons);
            popup.StartCoroutine(popup.CloseAfter(settings.ActiveTime));
            return popup;
        }

        /// <summary>
        /// Stays until one of its buttons is pressed or it is closed.
        /// </summary>
        public PelberiaPopup CallRequestPopup(RequestPopupSettings settings)
        {
            return Open(settings, settings.Header, settings.Buttons);
        }

        /// <summary>
        /// Shows the message with the seconds left, and closes when they have run out.
        /// </summary>
        public PelberiaPopup CallCountdownPopup(string message, MessageType messageType, int seconds)
        {
            var popup = Open(new PopupSettings { Message = message, MessageType = messageType }, null, null);
            popup.gameObject.AddComponent<PopupCountdown>().Begin(popup, message, seconds);
            return popup;
        }

        PelberiaPopup Open(PopupSettings settings, string header, List<PopupButton> buttons)
        {
            var go = new GameObject("Popup");
            go.transform.SetParent(transform, false);
            var popup = go.AddComponent<PelberiaPopup>();
            popup.Header = header;
            popup.Message = settings.Message;
            popup.MessageType = settings.MessageType;
            popup.Buttons = buttons ?? new List<PopupButton>();
            return popup;
        }
    }
}
