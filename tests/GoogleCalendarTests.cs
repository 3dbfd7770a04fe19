/*
 * Runs the Google Calendar plug-in against a local HTTP server with three calendars, of which each
 * timeline shows only work and home. GoogleServer starts the server once per class on a free
 * loopback port and publishes its address in GOOGLE_CALENDAR_BASE_URI. NewTimeline gives each
 * timeline a fresh key and stores an unexpired access token under it. Load drives the day-view
 * loader and collects one callback per timeline, and the tests check grouping, colours, ordering,
 * clipping to the requested range and how one failing timeline is reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Util.Store;
using Xunit;

namespace Tests;

/// <summary>The Google Calendar stand-in server on a free port, with two ticked calendars and one other.</summary>
public sealed class GoogleServer : IDisposable
{
    private const string Data = """
        { "colors": { "1": { "background": "#ac725e" }, "2": { "background": "#d06b64" } },
          "calendars": [
            { "id": "work", "summary": "Work", "colorId": "1", "events": [
              { "id": "w1", "summary": "Standup", "location": "Room 2", "start": { "dateTime": "2026-03-05T09:00:00" }, "end": { "dateTime": "2026-03-05T09:15:00" } },
              { "id": "w2", "summary": "Late", "start": { "dateTime": "2026-03-05T22:00:00" }, "end": { "dateTime": "2026-03-06T02:00:00" } },
              { "id": "w3", "summary": "Later", "start": { "dateTime": "2026-03-07T10:00:00" }, "end": { "dateTime": "2026-03-07T11:00:00" } } ] },
            { "id": "home", "summary": "Home", "colorId": "2", "events": [
              { "id": "h1", "summary": "Dentist", "description": "card", "start": { "dateTime": "2026-03-05T16:00:00" }, "end": { "dateTime": "2026-03-05T17:00:00" } },
              { "id": "h2", "summary": "Holiday", "start": { "date": "2026-03-06" }, "end": { "date": "2026-03-07" } } ] },
            { "id": "other", "summary": "Other", "colorId": "1", "events": [
              { "id": "o1", "summary": "Hidden", "start": { "dateTime": "2026-03-05T10:00:00" }, "end": { "dateTime": "2026-03-05T11:00:00" } } ] } ] }
        """;

    private readonly HttpListener listener;

    public GoogleServer()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, Data);
        // Binding to port 0 lets the system pick a free port, which is read back and released so
        // the server can listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener = GoogleCalendarServer.Start(file, $"http://127.0.0.1:{port}/");
        // Set in the fixture constructor, which xUnit runs before any test of the class builds its
        // container.
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI", $"http://127.0.0.1:{port}/calendar/v3/");
    }

    public void Dispose() => listener.Close();
}

public class GoogleCalendarTests : IClassFixture<GoogleServer>
{
    private readonly ServiceContainer host = Host.Load();

    private GoogleCalendarTimeline NewTimeline()
    {
        var timeline = (GoogleCalendarTimeline)host.Timelines.Create("ManicTime/GoogleCalendar", "ManicTime/GoogleCalendar");
        // A new key per timeline keeps the tokens stored by different tests apart.
        timeline.TimelineKey = Guid.NewGuid().ToString();
        timeline.CalendarsToShow = new[] { "work", "home" };
        // The true argument makes ContentDir a full path, and the token is issued now with an
        // hour's expiry, so it stays valid throughout the test.
        new FileDataStore(host.GetInstance<PluginContext>().ContentDir, true).StoreAsync(timeline.TimelineKey,
            new TokenResponse { AccessToken = "test", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
        return timeline;
    }

    private static readonly DateTime Day = new(2026, 3, 5);

    private List<(Dictionary<Timeline, DayViewLoadResult> results, Exception error)> Load(params Timeline[] timelines)
    {
        var calls = new List<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
        var done = new TaskCompletionSource();
        host.Timelines.DayViewLoaders["ManicTime/GoogleCalendar"].BeginLoad(timelines.ToDictionary(t => t, t => (object)null), Day, Day.AddDays(1),
            (results, error) =>
            {
                lock (calls)
                {
                    calls.Add((results, error));
                    // The lock keeps the list and its count consistent if callbacks overlap; the
                    // wait ends once there is one call per timeline, so two timelines need two
                    // calls.
                    if (calls.Count == timelines.Length) done.SetResult();
                }
            });
        // Fails after thirty seconds instead of hanging if fewer calls arrive.
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)));
        return calls;
    }

    [Fact]
    public void DayViewShowsTheTickedCalendarsEventsOneGroupPerCalendar()
    {
        var timeline = NewTimeline();

        var (results, error) = Load(timeline).Single();

        Assert.Null(error);
        var activities = results[timeline].Activities.OrderBy(a => a.StartTime).ToArray();
        // Hidden, from the unticked calendar, is absent; Standup's location is appended in
        // parentheses, and Dentist, which has none, is just its summary.
        Assert.Equal(new[] { "Standup (Room 2)", "Dentist" }, activities.Select(a => a.DisplayName));
        Assert.Equal(new[] { "Work", "Home" }, activities.Select(a => a.Group.DisplayName));
        // Each group takes the background colour of its calendar's colorId, here colour 1 for
        // Work.
        Assert.Equal(0xac725e, activities[0].Group.Color);
        // The event description ends up in AdditionalData.
        Assert.Equal("card", activities[1].AdditionalData);
        Assert.Same(timeline, activities[0].Timeline);
    }

    [Fact]
    public void SearchYieldsEveryDayOfTheRangeNewestFirst()
    {
        var fetcher = host.Timelines.ActivityFetchers["ManicTime/GoogleCalendar"];
        var start = (int)(Day - DateTime.MinValue).TotalDays;

        var found = fetcher.Enumerate(NewTimeline(), start, start + 2, "", false).Select(a => a.DisplayName).ToArray();

        // Three days, newest day first: Later on the third day, then Holiday and Late, which
        // counts on the second day where it is kept, then Dentist and Standup in reverse order of
        // start.
        Assert.Equal(new[] { "Later", "Holiday", "Late", "Dentist", "Standup (Room 2)" }, found);
    }

    [Fact]
    public void ImporterKeepsAllDaySpanningAndInsideEventsClippedToTheRange()
    {
        var timeline = NewTimeline();
        var importer = host.GetInstance<GoogleCalendarImporter>();

        var nextDay = importer.GetEvents(timeline.TimelineKey, () => new Group(), () => new Activity(), timeline.CalendarsToShow,
            Day.AddDays(1), Day.AddDays(2));

        var late = nextDay.Single(a => a.DisplayName == "Late");
        // Late starts at 22:00 on the test day, spans the start of this next-day range and is
        // clipped to run from midnight to 02:00.
        Assert.Equal((Day.AddDays(1), Day.AddDays(1).AddHours(2)), (late.StartTime, late.EndTime));
        Assert.True(late.IsActive);
        var holiday = nextDay.Single(a => a.DisplayName == "Holiday");
        Assert.Equal((Day.AddDays(1), Day.AddDays(2)), (holiday.StartTime, holiday.EndTime));
        // Later, at 10:00 on the third day, and the first day's meetings fall outside this one-day
        // range.
        Assert.Equal(2, nextDay.Length);

        // An event that runs past the end of the range, and did not span its start, is not kept.
        var evening = importer.GetEvents(timeline.TimelineKey, () => new Group(), () => new Activity(), timeline.CalendarsToShow,
            Day.AddHours(12), Day.AddDays(1));
        // From noon to midnight, Standup lies before the range, which leaves Dentist alone.
        Assert.Equal(new[] { "Dentist" }, evening.Select(a => a.DisplayName));
    }

    [Fact]
    public void AllDayEventsRunFromTheirDateToTheEndDate()
    {
        var allDay = CalendarEvent.FromGoogleEvent(new Event
        {
            Id = "a", Start = new EventDateTime { Date = "2024-03-05" }, End = new EventDateTime { Date = "2024-03-06" }
        });
        var timed = CalendarEvent.FromGoogleEvent(new Event
        {
            Id = "t", Start = new EventDateTime { DateTime = Day.AddHours(9) }, End = new EventDateTime { DateTime = Day.AddHours(10) }
        });

        Assert.True(allDay.IsAllDay);
        // A date-only event runs from midnight of its start date to midnight of its end date.
        Assert.Equal((new DateTime(2024, 3, 5), new DateTime(2024, 3, 6)), (allDay.StartTime, allDay.EndTime));
        Assert.False(timed.IsAllDay);
        Assert.Equal((Day.AddHours(9), Day.AddHours(10)), (timed.StartTime, timed.EndTime));
    }

    [Fact]
    public void AFailingTimelineIsReportedAloneWithANullResult()
    {
        var good = NewTimeline();
        // Built directly rather than through NewTimeline, so no token is stored for it.
        var bad = new Timeline(good.TimelineType, good.TypeName, good.GenericTypeName, t => "bad");

        var calls = Load(bad, good);

        var failed = calls.Single(c => c.error != null);
        // The failing timeline gets its own callback, whose map holds only it, mapped to null,
        // while the good one still gets Standup and Dentist.
        Assert.Equal(new[] { bad }, failed.results.Keys);
        Assert.Null(failed.results[bad]);
        Assert.Equal(2, calls.Single(c => c.error == null).results[good].Activities.Length);
    }
}
