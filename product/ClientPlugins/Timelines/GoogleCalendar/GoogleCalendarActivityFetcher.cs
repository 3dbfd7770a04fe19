/*
 * Yields a calendar timeline's activities day by day, newest day first, and within each day
 * latest-ending first. Each day is fetched from the importer only as the caller enumerates that
 * far.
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

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    private readonly GoogleCalendarImporter
        _googleCalendarImporter;

    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query,
        bool matchAdditionalData)
    {
        // Read once per enumeration, so every day's window uses the same day-start shift.
        DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // Both ends are inclusive and run backwards: startDate 5 and endDate 7 fetch days 7, 6, 5,
        // while startDate above endDate yields nothing.
        for (int day = endDate; day >= startDate; day--)
        {
            // The window runs from this day's shifted start to the next day's shifted start, with
            // factories binding new groups and activities to this timeline.
            Activity[] events = _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,
                () => _timelineEntityFactory.Create<Group>(timeline),
                () => _timelineEntityFactory.Create<Activity>(timeline),
                ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                day.AsStartDateTime(dayStartShift),
                (day + 1).AsStartDateTime(dayStartShift));

            foreach (Activity activity in events.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
