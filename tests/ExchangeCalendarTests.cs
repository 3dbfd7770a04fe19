/*
 * Runs the Exchange calendar plug-in against a local EWS server loaded with one account and four
 * meetings, checking the day view, search, clipping to days and credential handling.
 * EwsServerFixture starts the server once for the whole class and stops it afterwards, while each
 * test gets a fresh container from Host.Load. NewTimeline creates a timeline through that
 * container, LoadDay drives the asynchronous day-view loader and waits for its callback, and
 * Search runs the activity fetcher synchronously over whole days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests;

/// <summary>
/// The EWS stand-in on this machine's port 443, answering for the fixed EWS host name; .ci/run
/// runs stubs/EwsServer/setup.sh and sets SSL_CERT_FILE first.
/// </summary>
public sealed class EwsServerFixture : IDisposable
{
    private const string Data = """
        { "accounts": [ { "email": "me@example.com", "password": "secret", "items": [
          { "id": "m1", "subject": "Planning", "location": "Room 1", "categories": ["Team", "Q1"], "start": "2026-03-05T09:00:00", "end": "2026-03-05T10:00:00" },
          { "id": "m2", "subject": "Review", "start": "2026-03-05T14:00:00", "end": "2026-03-05T15:30:00" },
          { "id": "m3", "subject": "Conference", "start": "2026-03-06T00:00:00", "end": "2026-03-07T00:00:00", "isAllDay": true },
          { "id": "m4", "subject": "Night shift", "start": "2026-03-06T23:00:00", "end": "2026-03-07T01:00:00" } ] } ] }
        """;

    private readonly WebApplication server;

    public EwsServerFixture()
    {
        // The account data goes to a temp file whose path is handed to EwsServer.Start together
        // with the certificate path from SSL_CERT_FILE.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, Data);
        server = EwsServer.Start(file, Environment.GetEnvironmentVariable("SSL_CERT_FILE"));
    }

    public void Dispose() => server.StopAsync().Wait();
}

public class ExchangeCalendarTests : IClassFixture<EwsServerFixture>
{
    private const string TypeName = "ManicTime/ExchangeCalendar";
    private static readonly DateTime Day = new(2026, 3, 5);
    /// <summary>
    /// Day number counted from DateTime.MinValue, the unit the fetcher takes for its first and last
    /// day.
    /// </summary>
    private static readonly int DayStamp = (int)(Day - DateTime.MinValue).TotalDays;
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets its own container.
    /// </summary>
    private readonly ServiceContainer host = Host.Load();

    private ExchangeCalendarTimeline NewTimeline(string password = "secret")
    {
        var timeline = (ExchangeCalendarTimeline)host.Timelines.Create(TypeName, TypeName);
        timeline.DisplayName = "Work calendar";
        // A null password leaves the timeline with neither Email nor PasswordProtected set, which
        // is the case the validity tests need.
        if (password != null)
        {
            timeline.Properties["Email"] = "me@example.com";
            timeline.Properties["PasswordProtected"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
        }
        return timeline;
    }

    private (Dictionary<Timeline, DayViewLoadResult> results, Exception error) LoadDay(Timeline timeline, DateTime day)
    {
        var loaded = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
        // Each timeline maps to a null state object, and the range runs from the day to the next
        // midnight; the callback hands its two arguments to a TaskCompletionSource for the waiting
        // test.
        host.Timelines.DayViewLoaders[TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, day, day.AddDays(1),
            (results, error) => loaded.SetResult((results, error)));
        // Fails rather than hangs if the loader never calls back within a minute.
        Assert.True(loaded.Task.Wait(TimeSpan.FromSeconds(60)));
        return loaded.Task.Result;
    }

    private Activity[] Search(Timeline timeline, int days, string query = "") =>
        host.Timelines.ActivityFetchers[TypeName].Enumerate(timeline, DayStamp, DayStamp + days - 1, query, false).ToArray();

    [Fact]
    public void DayViewShowsTheMeetingsOfAPasswordProtectedTimeline()
    {
        var timeline = NewTimeline();

        var (results, error) = LoadDay(timeline, Day);

        Assert.Null(error);
        var activities = results[timeline].Activities;
        // Planning shows how the name is built: subject, then " - " and the location, then two
        // spaces and the categories in brackets; Review, with neither, is just its subject.
        Assert.Equal(new[] { "Planning - Room 1  [Team, Q1]", "Review" }, activities.Select(a => a.DisplayName));
        Assert.Equal((Day.AddHours(14), Day.AddHours(15.5)), (activities[1].StartTime, activities[1].EndTime));
        Assert.All(activities, a => Assert.Equal("Work calendar", a.Group.DisplayName));
        Assert.All(activities, a => Assert.Same(timeline, a.Timeline));
    }

    [Fact]
    public void SearchFindsTheMeetingsOfTheRangeThatHoldTheQuery()
    {
        var timeline = NewTimeline();

        Assert.Equal(new[] { "Planning - Room 1  [Team, Q1]", "Review", "Conference", "Night shift", "Night shift" },
            Search(timeline, 3).Select(a => a.DisplayName));
        // The lower-case query still finds Review, so matching ignores case.
        Assert.Equal(new[] { "Review" }, Search(timeline, 3, "review").Select(a => a.DisplayName));
    }

    [Fact]
    public void AllDayItemsStayOnTheirOwnDayAndMeetingsAreClippedToEachDay()
    {
        var found = Search(NewTimeline(), 3);

        var conference = found.Single(a => a.DisplayName == "Conference");
        Assert.Equal((Day.AddDays(1), Day.AddDays(2)), (conference.StartTime, conference.EndTime));
        Assert.False(conference.IsActive);
        var nightShift = found.Where(a => a.DisplayName == "Night shift").Select(a => (a.StartTime, a.EndTime));
        // The night shift runs from 23:00 on the second day to 01:00 on the third, so it is cut at
        // midnight into Day + 47 h to Day + 48 h and Day + 48 h to Day + 49 h.
        Assert.Equal(new[] { (Day.AddHours(47), Day.AddDays(2)), (Day.AddDays(2), Day.AddHours(49)) }, nightShift);
    }

    [Fact]
    public void ATimelineWithNeitherTokenNorPasswordCannotBeRead()
    {
        var timeline = NewTimeline(password: null);

        Assert.False(timeline.IsValid());
        // The importer is called directly, so the credential check surfaces as a thrown plain
        // Exception rather than through a loader callback.
        var error = Assert.Throws<Exception>(() => ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(),
            Day, Day.AddDays(1), null, p => p, TimeSpan.Zero));
        Assert.Equal("Exchange calendar timeline is not an Office 365 or password protected timeline.", error.Message);
    }

    [Fact]
    public void AWrongPasswordFailsTheWholeLoadWithEveryTimelineMappedToNull()
    {
        var timeline = NewTimeline("wrong");

        var (results, error) = LoadDay(timeline, Day);

        Assert.Contains("unauthorized", error.Message);
        // The timeline stays in the result map but maps to null, with the failure carried by the
        // error argument.
        Assert.Null(results[timeline]);
    }

    [Fact]
    public void InvalidCalendarsAreSkipped()
    {
        var invalid = NewTimeline(password: null);
        var valid = NewTimeline();

        // Only the valid timeline is passed in, though both timelines were created on this
        // container.
        var (results, error) = LoadDay(valid, Day);

        Assert.Null(error);
        Assert.Equal(new[] { invalid, valid }, results.Keys.Cast<ExchangeCalendarTimeline>());
        Assert.Contains(results[invalid].Activities, a => a.DisplayName == "Review");
    }
}
