/*
 * Common event payload; EventTime records the local time when the instance is constructed.
 */
using System;

namespace RalreVel.Core.DependencyInjection.EventBuses
{
    public class EventData
    {
        public string EventId { get; set; }
        public object EventSource { get; set; }
        public DateTime EventTime { get; } = DateTime.Now;
    }
}
