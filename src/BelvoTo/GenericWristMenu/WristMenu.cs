using System;
using UnityEngine;

namespace BelvoTo.GenericWristMenu
{
    /// <summary>
    /// The menu on the user's wrist: opens and closes, and shows one group of buttons at a time.
    /// </summary>
    public class WristMenu : MonoBehaviour
    {
        [SerializeField] private WristMenuGroup _defaultGroup;

        public event Action<bool> OnActiveStateChanged;

        public WristMenuGroup DefaultGroup => _defaultGroup;

        /// <summary>
        /// The group shown; null while the menu is closed.
        /// </summary>
        public WristMenuGroup activeGroup { get; private set; }

        public bool IsDefaultGroupActive()
        {
            return activeGroup != null && activeGroup == _defaultGroup;
        }

        public void SetActiveGroup(WristMenuGroup group)
        {
            if (activeGroup != null && activeGroup != group)
            {
                activeGroup.Hide();
            }
            activeGroup = group;
            group.Show();
        }

        /// <summary>
        /// Opening shows the default group unless a listener has chosen another.
        /// </summary>
        public void SetMenuActive(bool active)
        {
            if (!active && activeGroup != null)
            {
                activeGroup.Hide();
                activeGroup = null;
            }
            OnActiveStateChanged?.Invoke(active);
            if (active && activeGroup == null)
            {
                SetActiveGroup(_defaultGroup);
            }
        }
    }
}
