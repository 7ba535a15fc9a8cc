using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace BelvoTo.InternalBackend.Analytics
{
    /// <summary>
    /// An analytics event, sent when it is made. The analytics service is not part of the program:
    /// the event goes to the log.
    /// </summary>
    public class CustomAnalyticsEvent
    {
        public CustomAnalyticsEvent(string eventName, Dictionary<string, object> data)
        {
            Debug.Log("[Analytics] " + eventName + " " + JsonConvert.SerializeObject(data));
        }
    }
}
