/*
 * Builds an analytics event from any name and data dictionary, both handed unchanged to the base
 * event.
 */
using System.Collections.Generic;

namespace BelvoTo.InternalBackend.Analytics
{
    public class CustomAnalyticsEvent : BaseAnalyticsEvent
    {
        public CustomAnalyticsEvent(string eventName, Dictionary<string, object> data) : base(eventName, data)
        {
        }
    }
}
