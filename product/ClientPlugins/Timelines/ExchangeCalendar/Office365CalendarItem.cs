using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// One calendar item of the Office 365 REST reply, with the fields the importer reads.
    /// </summary>
    public class Office365CalendarItem
    {
        public string id { get; set; }
        public string subject { get; set; }
        public bool isAllDay { get; set; }
        public ItemTime start { get; set; }
        public ItemTime end { get; set; }
        public ItemLocation location { get; set; }
        public List<string> categories { get; set; }

        public class ItemTime
        {
            public DateTime dateTime { get; set; }
        }

        public class ItemLocation
        {
            public string displayName { get; set; }
        }
    }
}
