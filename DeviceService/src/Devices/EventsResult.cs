/*
 * Holds an event reply; Events has no access modifier, so it is private and only Response is
 * visible outside.
 */
using DeviceService.Helpers;
using System.Collections.Generic;

namespace DeviceService.Devices
{
    public class EventsResult : iUCBResponse
    {
        List<UCBEvent> Events { get; set; }

        public string Response { get; set; }
    }

    /// <summary>
    /// Pairs one event type with its parameter text.
    /// </summary>
    public class UCBEvent
    {
        public UCBEventTypes Event { get; set; }
        public string Parameter { get; set; }
    }
}
