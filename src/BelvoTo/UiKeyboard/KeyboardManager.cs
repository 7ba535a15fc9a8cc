using System;
using BelvoTo.Common;
using UnityEngine;

namespace BelvoTo.UiKeyboard
{
    /// <summary>
    /// Opens on-screen keyboards from their prefab and closes them.
    /// </summary>
    public class KeyboardManager : MonoBehaviour
    {
        /// <summary>
        /// A new keyboard of the prefab under the given parent (the manager when none), sending its keys to the callbacks.
        /// </summary>
        public BelvoTo.Common.UiKeyboard OpenKeyboard(GameObject prefab, Transform parent, Action<string> onInputUpdated, Action<char> onKeyPressed,
            Action<string> onSubmit, bool multiline, string startText, Action onBackspace, bool numbersOnly, bool password)
        {
            var keyboardObject = Instantiate(prefab, parent != null ? parent : transform);
            keyboardObject.SetActive(true);
            var keyboard = keyboardObject.GetComponent<BelvoTo.Common.UiKeyboard>() ?? keyboardObject.AddComponent<BelvoTo.Common.UiKeyboard>();
            keyboard.Open(onInputUpdated, onKeyPressed, onSubmit, onBackspace);
            return keyboard;
        }

        public void CloseKeyboard(BelvoTo.Common.UiKeyboard keyboard)
        {
            if (keyboard != null)
            {
                Destroy(keyboard.gameObject);
            }
        }
    }
}
