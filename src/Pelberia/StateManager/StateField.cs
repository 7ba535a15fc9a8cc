using System.Collections.Generic;

namespace Pelberia.StateManager
{
    /// <summary>
    /// One value of a state holder. Set stores it and notifies the subscriptions that list this field.
    /// </summary>
    public class StateField<T> : IStateField
    {
        public StateField()
        {
        }

        public StateField(T initial)
        {
            Value = initial;
        }

        public T Value { get; private set; }

        /// <summary>
        /// Subscribers hear of a change; with force they hear of it even when the value is the same.
        /// </summary>
        public void Set(T value, bool force = false)
        {
            if (!force && EqualityComparer<T>.Default.Equals(Value, value))
            {
                return;
            }
            Value = value;
            PelberiaStateManager.NotifyChanged(this);
        }

        public static implicit operator T(StateField<T> field) => field.Value;
    }
}
