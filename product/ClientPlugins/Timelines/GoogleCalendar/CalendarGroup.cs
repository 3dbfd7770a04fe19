using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Represents a group of calendar events
/// </summary>
public class CalendarGroup
{
	/// <summary>
	/// Gets or sets the unique identifier for the calendar group
	/// </summary>
	public string Id { get; set; } = null!;
	
	/// <summary>
	/// Gets or sets the title of the calendar group
	/// </summary>
	public string Title { get; set; } = null!;
	
	/// <summary>
	/// Gets or sets the color of the calendar group
	/// </summary>
	public int Color { get; set; }

	/// <summary>
	/// Gets or sets the array of events in this calendar group
	/// </summary>
	public CalendarEvent[] CalendarEvents { get; set; } = null!;
}
