using System.Collections.Generic;

namespace Pelberia.Modules.PopupSystem
{
    public class RequestPopupSettings : PopupSettings
    {
        public string Header;
        public List<PopupButton> Buttons;
    }
}
