/*
 * Loads calendar appointments for a day view on a background thread and reports them through the
 * completion callback once per timeline. For each timeline key, the importer reads events between
 * the requested local times, creates groups and activities through the entity factory, and the
 * events are wrapped in a DayViewLoadResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
  private readonly ITimelineEntityFactory timelineEntityFactory;
  private readonly GlobalAppSettings globalAppSettings;

  public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
    GlobalAppSettings globalAppSettings)
  {
    this.timelineEntityFactory = timelineEntityFactory;
    this.globalAppSettings = globalAppSettings;
  }

  public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
    DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
  {
    // Loading runs on a worker thread, so onLoadComplete is called from that thread, not the
    // caller's.
    ThreadHelper.QueueUserWorkItem(() =>
      {
        try
        {
          foreach (Timeline timeline in timelinesWithTimestamps.Keys)
          {
            // Each timeline reports separately; a failure in one is logged and reported with a
            // null result without stopping the rest.
            try
            {
              // The cast throws for any timeline that is not an OutlookCalendarTimeline, and the
              // catch below then reports that timeline with a null result.
              OutlookCalendarTimeline outlookTimeline = (OutlookCalendarTimeline)timeline;
              // This is a one-entry dictionary, so each callback carries only this timeline's
              // result.
              var result = new[] { timeline }
                .ToDictionary(a => a, a => GetActivities(outlookTimeline));

              onLoadComplete(result, null);
            }
            catch (Exception e)
            {
              ApplicationLog.WriteError(e);
              onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
            }
          }
        }
        catch (Exception e)
        {
          ApplicationLog.WriteError(e);
          // This runs only when something outside the per-timeline handling throws, such as
          // enumerating the keys, and it then reports every timeline with a null result.
          onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
        }
      });
    // This local function captures fromLocalTime and toLocalTime from BeginLoad and runs on the
    // worker thread.
    DayViewLoadResult GetActivities(OutlookCalendarTimeline outlookTimeline)
    {
      // The day start is read again for each timeline and converted to a TimeSpan, which is the
      // form the importer takes here.
      var dayStartShift = (TimeSpan)globalAppSettings.GetSnapshot().GetDayStartShift();

      // Loads the whole requested window at once instead of day by day, with no folders.
      return new DayViewLoadResult(OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars,
        outlookTimeline.UseCategories,
        () => timelineEntityFactory.Create<Group>(outlookTimeline),
        () => timelineEntityFactory.Create<Activity>(outlookTimeline),
        fromLocalTime,
        toLocalTime,
        dayStartShift), new Folder[0], null);
    }
  }
}
