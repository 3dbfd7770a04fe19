/*
 * Answers activity searches with Office 365 calendar meetings. Enumerate asks the calendar service
 * for each valid tracked calendar's activities, passing the credentials, the query, the
 * synchronized-timeline activity category and the calendar's display name. It then merges all
 * results into one list ordered by end time. The constructor only stores the injected services for
 * that call.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Supplies calendar meetings as timeline activities for a search over a day range, reading
    /// every valid tracked calendar of the stored credentials.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
            Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// startDate is wrapped in a DayStartShift while endDate goes to the service as given;
        /// timeline and query pass through unchanged to every calendar request.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            var startShift = new DayStartShift(startDate);

            // Calendars failing IsValid are skipped, so an empty or all-invalid tracked list
            // yields no activities rather than an error.
            var trackedActivities = (from calendar in _credentials.TrackedCalendars.Where(c => c.IsValid())
                              from activity in _office365CalenderService.GetActivities(_credentials, calendar, query, 
                                            _globalAppSettings.SynchronizedTimeline_ActivityCategory,
                                            PluginConfiguration.GetTrackedCalenderDisplayName(calendar, _globalAppSettings), 
                                            timeline, startShift, endDate, _ipe)
                              orderby activity.EndTime
                              select activity).ToArray();

            // The query is materialized with ToArray before this loop, so on the first MoveNext
            // every calendar request runs and the sort completes; a failing request surfaces
            // there, before any activity is yielded.
            foreach (var a in trackedActivities)
                yield return a;
        }
    }
}
