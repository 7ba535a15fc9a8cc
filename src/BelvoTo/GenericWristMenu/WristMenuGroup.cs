/*
 * Shows and hides a menu page by activating or deactivating its game object, and reports each hide
 * to listeners.
 */
using System;
using UnityEngine;

namespace BelvoTo.GenericWristMenu
{
    /// <summary>
    /// A page of wrist menu buttons.
    /// </summary>
    public class WristMenuGroup : MonoBehaviour
    {
        public event Action<WristMenuGroup> OnHideGroup;

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
            // Raised after deactivation, so listeners already see the group as inactive.
            OnHideGroup?.Invoke(this);
        }
    }
}
