// Stand-in for the Google Calendar v3 client library's data classes: the fields the plug-in reads.
using System;
using System.Collections.Generic;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    /// <summary>
    /// Unlike the library's CalendarList, this class has no NextPageToken, so only the first page
    /// of a paged calendar list can be read.
    /// </summary>
    public class CalendarList : IDirectResponseSchema
    {
        [JsonProperty("items")] public virtual IList<CalendarListEntry> Items { get; set; }
        public virtual string ETag { get; set; }
    }

    public class CalendarListEntry : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("colorId")] public virtual string ColorId { get; set; }
        [JsonProperty("backgroundColor")] public virtual string BackgroundColor { get; set; }
        public virtual string ETag { get; set; }
    }

    public class Colors : IDirectResponseSchema
    {
        [JsonProperty("calendar")] public virtual IDictionary<string, ColorDefinition> Calendar { get; set; }
        public virtual string ETag { get; set; }
    }

    public class ColorDefinition
    {
        [JsonProperty("background")] public virtual string Background { get; set; }
        [JsonProperty("foreground")] public virtual string Foreground { get; set; }
    }

    public class Events : IDirectResponseSchema
    {
        [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        public virtual string ETag { get; set; }
    }

    public class Event : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("location")] public virtual string Location { get; set; }
        [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime End { get; set; }
        public virtual string ETag { get; set; }
    }

    public class EventDateTime
    {
        /// <summary>The date of an all-day event, yyyy-MM-dd.</summary>
        [JsonProperty("date")] public virtual string Date { get; set; }
        [JsonProperty("dateTime")] public virtual DateTime? DateTime { get; set; }
    }
}
