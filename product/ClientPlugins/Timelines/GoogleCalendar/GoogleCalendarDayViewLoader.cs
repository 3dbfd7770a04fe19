/*
 * Loads Google Calendar events for day-view timelines on a background work item and reports each
 * timeline's result separately through the completion callback. The loader passes factory
 * delegates to GoogleCalendarImporter so that every group and activity it creates belongs to the
 * timeline being loaded. A failure for one timeline is reported for that timeline alone, and the
 * loop moves on to the next.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        /// <summary>
        /// Returns as soon as the work is queued. onLoadComplete is called once per timeline, from
        /// the queued work item rather than the caller's thread, so callers must not assume the
        /// results are ready when this method returns.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // Each callback gets a one-entry dictionary holding only this
                            // timeline, so results arrive one timeline at a time. The result has
                            // no folders, and its third argument is null.
                            var timelineWithLoadResult = new Dictionary<Timeline, DayViewLoadResult>
                            {
                                [timeline] = new DayViewLoadResult(
                                    _googleCalendarImporter.GetEvents(
                                        ((GoogleCalendarTimeline)timeline).TimelineKey,
                                        () => _timelineEntityFactory.Create<Group>(timeline),
                                        () => _timelineEntityFactory.Create<Activity>(timeline),
                                        ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                                        fromLocalTime,
                                        toLocalTime),
                                    new Folder[0],
                                    null)
                            };
                            onLoadComplete(timelineWithLoadResult, null);
                        }
                        catch (Exception e)
                        {
                            // A failed fetch, or a timeline that is not a GoogleCalendarTimeline
                            // (the cast throws), is reported as a null result paired with that
                            // timeline's exception.
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(
                                    x => x,
                                    x => (DayViewLoadResult)null),
                                e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Anything that escapes the per-timeline handling is reported against every
                    // requested timeline, each with a null result.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(
                            x => x,
                            x => (DayViewLoadResult)null),
                        e);
                }
            });
        }
    }
}
