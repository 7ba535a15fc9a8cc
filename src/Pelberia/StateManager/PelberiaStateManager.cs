/*
 * All tables are static, so state lasts for the whole run. Publish fills the type table and drains
 * that type's waiting list. Waiters run at once when their type is already there. NotifyChanged
 * walks a snapshot of the subscriptions and calls those listing the changed field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pelberia.StateManager
{
    /// <summary>
    /// Holds the published state singletons by type, hands them to those awaiting them (at once when
    /// already published), and calls each owner's subscriptions when a listed field changes.
    /// </summary>
    public static class PelberiaStateManager
    {
        class Subscription
        {
            public object Owner;
            public Action Callback;
            public IStateField[] Fields;
        }

        /// <summary>
        /// One entry per type; publishing again replaces the previous instance without notice.
        /// </summary>
        static readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();
        static readonly Dictionary<Type, List<Action>> _waiting = new Dictionary<Type, List<Action>>();
        static readonly List<Subscription> _subscriptions = new List<Subscription>();

        internal static void Publish<T>(T state) where T : StateHolder<T>
        {
            // Stored before the waiters run, so GetSingleton inside a waiter, as in
            // GetSingletonAsync, returns this instance.
            _singletons[typeof(T)] = state;
            // Remove takes the list out, so each waiter runs once and later publications call none
            // of them.
            if (_waiting.Remove(typeof(T), out var waiting))
            {
                foreach (var callback in waiting)
                {
                    callback();
                }
            }
        }

        internal static void UnPublish<T>(T state) where T : StateHolder<T>
        {
            // Only the instance currently held is removed; unpublishing an older, replaced
            // instance leaves the new one in place.
            if (GetSingleton<T>() == state)
            {
                _singletons.Remove(typeof(T));
            }
        }

        public static T GetSingleton<T>(object owner = null) where T : StateHolder<T>
        {
            return _singletons.TryGetValue(typeof(T), out var state) ? (T)state : null;
        }

        public static void WaitForSingleton<T>(object owner, Action onPublished) where T : StateHolder<T>
        {
            if (_singletons.ContainsKey(typeof(T)))
            {
                onPublished();
                return;
            }
            if (!_waiting.TryGetValue(typeof(T), out var waiting))
            {
                _waiting[typeof(T)] = waiting = new List<Action>();
            }
            // No duplicate check: the same action queued twice runs twice.
            waiting.Add(onPublished);
        }

        public static Task<T> GetSingletonAsync<T>(object owner) where T : StateHolder<T>
        {
            var source = new TaskCompletionSource<T>();
            // When the type is already published, the task comes back already completed.
            WaitForSingleton<T>(owner, () => source.SetResult(GetSingleton<T>()));
            return source.Task;
        }

        public static void Subscribe<TOwner>(TOwner owner, Action callback, params IStateField[] fields)
        {
            // Not deduplicated, and a subscription with no fields is never called.
            _subscriptions.Add(new Subscription { Owner = owner, Callback = callback, Fields = fields });
        }

        public static void Unsubscribe<TOwner>(TOwner owner, Action callback)
        {
            _subscriptions.RemoveAll(s => Equals(s.Owner, owner) && s.Callback == callback);
        }

        public static void ClearAllSubscriptions<TOwner>(TOwner owner)
        {
            _subscriptions.RemoveAll(s => Equals(s.Owner, owner));
        }

        internal static void NotifyChanged(IStateField field)
        {
            // ToList snapshots the matches, so callbacks may subscribe or unsubscribe while this
            // runs; subscriptions added meanwhile wait for the next change.
            foreach (var subscription in _subscriptions.Where(s => s.Fields.Contains(field)).ToList())
            {
                // A callback may have removed a later subscription.
                if (_subscriptions.Contains(subscription))
                {
                    subscription.Callback();
                }
            }
        }
    }
}
