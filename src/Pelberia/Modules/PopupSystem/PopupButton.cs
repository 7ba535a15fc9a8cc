/*
 * Holds a popup button's label and click action, both set once in the constructor and read-only
 * after.
 */
using System;
using Common.CVI;

namespace Pelberia.Modules.PopupSystem
{
    public class PopupButton
    {
        public PopupButton(string label, Action onClick, StylableButton.ColorTheme style)
        {
            Label = label;
            OnClick = onClick;
        }

        public string Label { get; }
        public Action OnClick { get; }
    }
}
