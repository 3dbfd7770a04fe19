/*
 * Loads Office 365 calendar activities for a day view on a background work item and reports them
 * through a callback. Each tracked timeline gets the activities of every valid tracked calendar
 * over the requested range, paired with an empty folder list. If loading fails, the callback
 * instead gets each requested timeline mapped to null, plus the exception.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Extensions;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
            Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns at once, and onLoadComplete runs on the worker thread. On success the result is
        /// keyed by the tracked timelines, and timelinesWithTimestamps is read only for its keys on
        /// failure.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                Dictionary<Timeline, DayViewLoadResult> result;
                try
                {
                    var timelines = PluginConfiguration.TrackedTimelines(_credentials, _timelineEntityFactory).ToArray();

                    result = timelines.ToDictionary(a => a, timeline =>
                    {
                        // Calendars that fail IsValid are skipped, and the activities of the rest
                        // are flattened into one array per timeline, so two valid calendars with 3
                        // and 2 activities give 5.
                        var activities = (from calendar in _credentials.TrackedCalendars.Where(c => c.IsValid())
                                          from activity in _office365CalenderService.GetActivities(_credentials, calendar, "", _globalAppSettings.SynchronizedTimeline_ActivityCategory,
                                            PluginConfiguration.GetTrackedCalenderDisplayName(calendar, _globalAppSettings), timeline,
                                            new DayStartShift(fromLocalTime), toLocalTime.AddDays(-1).ToLocalDayStamp(), _ipe)
                                          select activity).ToArray();

                        return new DayViewLoadResult(activities, new Folder[0]);
                    });
                }
                catch (Exception exception)
                {
                    // Each requested timeline gets a null result, so the caller sees the failure
                    // for every key it asked about.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
                    return;
                }

                // Called outside the try, so a callback that throws is not called a second time.
                onLoadComplete(result, null);
            });
        }
    }
}
