/*
 * Popup settings extended with a public Header string field.
 */
namespace Pelberia.Modules.PopupSystem
{
    public class RequestPopupSettings : PopupSettings
    {
        public string Header;
    }
}
