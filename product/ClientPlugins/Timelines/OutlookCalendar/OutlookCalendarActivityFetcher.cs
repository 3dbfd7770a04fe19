/*
 * Supplies an Outlook calendar timeline's activities one day at a time, newest day first. For each
 * day it turns the day number into a start and end time using the user's day-start shift. It then
 * gets that day's events from the importer and yields them ordered by end time, latest first. The
 * injected factory creates the groups and activities tied to the timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
  private readonly ITimelineEntityFactory timelineEntityFactory;
  private readonly GlobalAppSettings globalAppSettings;

  public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
    GlobalAppSettings globalAppSettings)
  {
    this.timelineEntityFactory = timelineEntityFactory;
    this.globalAppSettings = globalAppSettings;
  }

  /// <summary>
  /// Enumerates over activities.
  /// </summary>
  /// <param name="timeline">Timeline.</param>
  /// <param name="startDate">Start date.</param>
  /// <param name="endDate">End date.</param>
  /// <param name="query">Query string.</param>
  /// <param name="matchAdditionalData">True to match with <see cref="Activity.AdditionalData" />.</param>
  /// <returns>
  /// Activities.
  /// </returns>
  public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
    bool matchAdditionalData)
  {
    // Read once when enumeration begins, so every day in one pass uses the same settings snapshot.
    DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

    // Runs backwards inclusively: startDate 10, endDate 12 fetches days 12, 11, 10; nothing is
    // yielded when endDate is below startDate.
    for (int day = endDate; day >= startDate; day--)
    {
      // The timeline must be an OutlookCalendarTimeline, or this cast throws InvalidCastException
      // on the first iteration.
      OutlookCalendarTimeline outlookTimeline = (OutlookCalendarTimeline)timeline;

      // The window runs from this day's shifted start to the next day's shifted start.
      var events = OutlookCalendarImporter.GetEvents(
          outlookTimeline.OutlookCalendars,
          outlookTimeline.UseCategories,
          () => timelineEntityFactory.Create<Group>(outlookTimeline),
          () => timelineEntityFactory.Create<Activity>(outlookTimeline),
          WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift),
          WindowsDayStartShiftHelper.AsStartDateTime(day + 1, dayStartShift),
          dayStartShift
        )
        .OrderByDescending(a => a.EndTime);

      foreach (Activity evnt in events)
      {
        yield return evnt;
      }
    }
  }
}
