using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace BelvoTo.InternalBackend.Analytics
{
    /// <summary>
    /// An analytics event, sent when it is made, with the persistent entries added to its data. The
    /// analytics service is not part of the program: the event goes to the log.
    /// </summary>
    public abstract class BaseAnalyticsEvent
    {
        static readonly Dictionary<string, object> _persistentEntries = new Dictionary<string, object>();

        protected BaseAnalyticsEvent(string eventName, Dictionary<string, object> data)
        {
            var sent = new Dictionary<string, object>(_persistentEntries);
            foreach (var entry in data)
            {
                sent[entry.Key] = entry.Value;
            }
            Debug.Log("[Analytics] " + eventName + " " + JsonConvert.SerializeObject(sent));
        }

        /// <summary>
        /// The entry goes with every later event.
        /// </summary>
        public static void AddPersistentEntry(string key, string value)
        {
            _persistentEntries[key] = value;
        }

        public static void RemovePersistentEntry(string key)
        {
            _persistentEntries.Remove(key);
        }
    }
}
