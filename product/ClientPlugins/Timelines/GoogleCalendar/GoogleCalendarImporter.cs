/*
 * Converts calendar events returned by GoogleCalendarService into Activity entities for one time
 * range, grouping them by calendar. It waits synchronously for the service call, creates one Group
 * per returned calendar, and keeps only the events that pass a date filter. Each kept event
 * becomes an Activity whose times are clipped to the requested range.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(
            GoogleCalendarService googleCalendarService, 
            GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Blocks the calling thread until the service task completes. Because .Result is used, a
        /// faulted task surfaces as an AggregateException.
        /// </summary>
        public Activity[] GetEvents(
            string timelineKey,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from,
            DateTime to)
        {
            return _googleCalendarService
                .GetCalendarEvents(timelineKey, from, to, calendarIds)
                .Result
                .SelectMany(calendarGroup =>
                {
                    // A new group is created for each calendar returned, even if none of its
                    // events survive the filter.
                    var groupEntity = createGroup();
                    groupEntity.Color = calendarGroup.Color;
                    groupEntity.DisplayName = calendarGroup.Title;
                    
                    // The day-start shift is read from a fresh settings snapshot for each calendar
                    // and is used only by the event filter below.
                    var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

                    groupEntity.DisplayKey = groupEntity.DisplayName;
                    groupEntity.SourceId = calendarGroup.Id;

                    // All-day events are always kept. A timed event is kept if it spans the
                    // shifted start of from, or if it lies entirely between the shifted starts of
                    // from and to.
                    return calendarGroup.CalendarEvents
                        .Where(x =>
                            x.IsAllDay ||
                            (DateTimeHelper.FromUnshiftedDateTime(x.StartTime) <= from.AsStartDate(dayStartShift) &&
                             DateTimeHelper.FromUnshiftedDateTime(x.EndTime) >= from.AsStartDate(dayStartShift)) ||
                            (x.StartTime >= from.AsStartDate(dayStartShift) &&
                             x.EndTime <= to.AsStartDate(dayStartShift)))
                        .Select(x =>
                        {
                            var activity = createActivity();
                            activity.SourceId = x.Id;
                            // Appends the location in parentheses when one is set, so "Standup"
                            // with location "Room 4" becomes "Standup (Room 4)".
                            activity.DisplayName = $"{x.Summary}" + (string.IsNullOrEmpty(x.Location) ? "" : $" ({x.Location})");
                            // Clips the event to the requested range. For example, an event from
                            // 08:00 to 10:00 with from 09:00 and to 17:00 becomes an activity from
                            // 09:00 to 10:00.
                            activity.StartTime = from > x.StartTime ? from : x.StartTime;
                            activity.EndTime = to < x.EndTime ? to : x.EndTime;
                            activity.IsActive = true;
                            activity.Group = groupEntity;
                            activity.AdditionalData = x.Description;

                            return activity;
                        });
                })
                .ToArray();
        }
    }
}
