using System.Collections.Generic;

namespace Pelberia.Modules.PopupSystem
{
    public class PopupSettings
    {
        public string Message;
        public List<PopupButton> Buttons;
        public PopupManager.MessageType MessageType;
        /// <summary>
        /// Seconds a fading popup stays.
        /// </summary>
        public float ActiveTime = 3f;
    }
}
