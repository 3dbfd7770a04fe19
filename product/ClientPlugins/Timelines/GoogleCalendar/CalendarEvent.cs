using System;
using System.Globalization;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Represents an event in a calendar
/// </summary>
public class CalendarEvent
{
	/// <summary>
	/// Gets or sets the unique identifier for the calendar event
	/// </summary>
	public string Id { get; set; } = null!;

	/// <summary>
	/// Gets or sets the start time of the event
	/// </summary>
	public DateTime StartTime { get; set; }

	/// <summary>
	/// Gets or sets the end time of the event
	/// </summary>
	public DateTime EndTime { get; set; }

	/// <summary>
	/// Gets or sets the title or summary of the event
	/// </summary>
	public string? Summary { get; set; }

	/// <summary>
	/// Gets or sets the description of the event
	/// </summary>
	public string? Description { get; set; }

	/// <summary>
	/// Gets or sets the location of the event
	/// </summary>
	public string? Location { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the event lasts an entire day
	/// </summary>
	public bool IsAllDay { get; set; }

	/// <summary>
	/// Creates a CalendarEvent from a Google Calendar event
	/// </summary>
	/// <param name="googleEvent">The Google Calendar event to convert</param>
	/// <returns>A new CalendarEvent instance</returns>
	public static CalendarEvent FromGoogleEvent(Event googleEvent)
	{
		// An event counts as all-day only when Start.DateTime is null. Start and End must both be
		// non-null, or this throws.
		var calendarEvent = new CalendarEvent
		{
			Id = googleEvent.Id,
			Summary = googleEvent.Summary,
			Description = googleEvent.Description,
			Location = googleEvent.Location,
			IsAllDay = googleEvent.Start.DateTime == null
		};

		// For all-day events, there's no DateTime, only Date
		calendarEvent.StartTime = googleEvent.Start.DateTime ?? 
		                          DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                                  
		// For all-day events the calendar's end date is parsed as given, so a single-day event on
		// 2024-03-05 ends at 2024-03-06 00:00.
		calendarEvent.EndTime = googleEvent.End.DateTime ?? 
		                        DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);

		return calendarEvent;
	}
}
