using System.Collections.Generic;
using Pelberia.StateManager;

namespace Pelberia.PelberiaAppState
{
    /// <summary>
    /// What holds the user's movement: locomotion is locked while any key holds the lock.
    /// </summary>
    public class NavigationInputState : StateHolder<NavigationInputState>
    {
        public class KeyedLock
        {
            private readonly HashSet<object> _keys = new HashSet<object>();

            public bool IsLocked => _keys.Count > 0;

            public void LockForKey(object key) => _keys.Add(key);

            public void UnlockForKey(object key) => _keys.Remove(key);
        }

        public KeyedLock MovementLock { get; } = new KeyedLock();
    }
}
