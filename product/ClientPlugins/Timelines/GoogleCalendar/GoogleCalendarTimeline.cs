using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Every property is stored in the Properties dictionary under its own name.
/// </summary>
public class GoogleCalendarTimeline : Timeline
{
	public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
		: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
	{
	}

	/// <summary>
	/// The key the timeline's sign-in is stored under.
	/// </summary>
	public string TimelineKey
	{
		get => GetPropertyValueOrDefault<string>(nameof(TimelineKey));
		set => Properties[nameof(TimelineKey)] = value;
	}

	/// <summary>
	/// Ids of the ticked calendars.
	/// </summary>
	public string[] CalendarsToShow
	{
		get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
		set => Properties[nameof(CalendarsToShow)] = value;
	}
}
