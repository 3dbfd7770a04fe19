/*
 * Defines the timeline type that stores its calendar selection and category flag in the base
 * class's Properties dictionary, plus the record describing one selected calendar.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins;
using System;
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
    public OutlookCalendarTimeline(TimelineType timelineType, string typeName,
      string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
      : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }

    public List<OutlookCalendar> OutlookCalendars
    {
        // On first read with nothing stored, an empty list is created and saved into Properties,
        // so items added to the returned list persist.
        get => GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars)) ?? (OutlookCalendars = new List<OutlookCalendar>());
        set => Properties[nameof(OutlookCalendars)] = value;
    }
    public bool UseCategories
    {
        // A missing value reads as false.
        get => GetPropertyValueOrDefault<bool?>(nameof(UseCategories)) ?? false;
        set => Properties[nameof(UseCategories)] = value;
    }
}


public class OutlookCalendar
{
    public string? Name { get; set; }
    public int Color { get; set; }
    public string OutlookCalendarId { get; set; }
}
