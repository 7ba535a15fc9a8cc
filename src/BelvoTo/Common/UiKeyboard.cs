using System;
using UnityEngine;

namespace BelvoTo.Common
{
    /// <summary>
    /// An on-screen keyboard: its keys go to the callbacks it was opened with.
    /// </summary>
    public class UiKeyboard : MonoBehaviour
    {
        private string _input = "";
        private Action<string> _onInputUpdated;
        private Action<char> _onKeyPressed;
        private Action<string> _onSubmit;
        private Action _onBackspace;

        public event Action OnLeftArrowPressed;
        public event Action OnRightArrowPressed;

        internal void Open(Action<string> onInputUpdated, Action<char> onKeyPressed, Action<string> onSubmit, Action onBackspace)
        {
            (_onInputUpdated, _onKeyPressed, _onSubmit, _onBackspace) = (onInputUpdated, onKeyPressed, onSubmit, onBackspace);
        }

        /// <summary>
        /// A key of the keyboard pressed: a character, or "Enter", "Backspace", "Left" or "Right".
        /// </summary>
        public void Press(string key)
        {
            switch (key)
            {
                case "Enter": _onSubmit?.Invoke(_input); _input = ""; return;
                case "Backspace": _input = _input.Length > 0 ? _input[..^1] : ""; _onBackspace?.Invoke(); break;
                case "Left": OnLeftArrowPressed?.Invoke(); return;
                case "Right": OnRightArrowPressed?.Invoke(); return;
                default: _input += key[0]; _onKeyPressed?.Invoke(key[0]); break;
            }
            _onInputUpdated?.Invoke(_input);
        }
    }
}
