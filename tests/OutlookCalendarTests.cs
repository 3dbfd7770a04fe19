/*
 * Checks the Outlook calendar plug-in's registration and the OutlookGroups collection, which maps
 * the first category of an item to a group and falls back to a default group. The registration
 * test uses a container from Host.Load, while the group tests build OutlookGroups and Group
 * objects directly.
 */
using System;
using System.Linq;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;

namespace Tests;

public class OutlookCalendarTests
{
    private const string TypeName = "ManicTime/OutlookCalendar";

    [Fact]
    public void LoadingRegistersTheTimelineTypeLoaderFetcherAndWizard()
    {
        var timelines = Host.Load().Timelines;

        // Only one Outlook calendar timeline may exist.
        Assert.False(timelines.TimelineTypes[TypeName].AllowMultipleInstances);
        var timeline = Assert.IsType<OutlookCalendarTimeline>(timelines.Create(TypeName, TypeName));
        // The created timeline refers to the same registered type object, not a copy.
        Assert.Same(timelines.TimelineTypes[TypeName], timeline.TimelineType);
        Assert.IsType<OutlookCalendarDayViewLoader>(timelines.DayViewLoaders[TypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(timelines.ActivityFetchers[TypeName]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(timelines.AddTimelineViewModelFactories[TypeName]());
        Assert.Equal(TypeName, timelines.SourceTypes[TypeName].Name);
    }

    private static Group NewGroup(string name) => new() { DisplayName = name };

    [Fact]
    public void EachCalendarReplacesTheDefaultGroup()
    {
        var groups = new OutlookGroups();
        var first = NewGroup("First calendar");
        var second = NewGroup("Second calendar");

        groups.SetDefaultGroup(first);
        groups.SetDefaultGroup(second);

        // Setting a new default removes the previous one from the collection rather than keeping
        // both.
        Assert.Equal(new[] { second }, groups);
        Assert.Same(second, groups.DefaultGroup);
    }

    [Fact]
    public void OnlyTheFirstCategoryCountsAndMatchesExactly()
    {
        var groups = new OutlookGroups();
        var work = NewGroup("Work");
        groups.Add(work);
        var calendar = NewGroup("Calendar");
        groups.SetDefaultGroup(calendar);

        // Only the text before the first comma is used, trimmed; "Travel, Work" gives Travel,
        // which has no group, and "work" misses because matching is case-sensitive.
        Assert.Same(work, groups.GetGroup("Work, Travel"));
        Assert.Same(work, groups.GetGroup(" Work "));
        Assert.Same(calendar, groups.GetGroup("Travel, Work"));
        Assert.Same(calendar, groups.GetGroup("work"));
        Assert.Same(calendar, groups.GetGroup(""));
        // Empty and null categories fall back to the default group.
        Assert.Same(calendar, groups.GetGroup(null));
    }

    [Fact]
    public void GetGroupNeedsADefaultGroup()
    {
        // Work is in the collection, yet the lookup still throws, so the missing default is
        // checked before any match.
        var error = Assert.Throws<Exception>(() => new OutlookGroups { NewGroup("Work") }.GetGroup("Work"));
        Assert.Equal("DEFAULT GROUP IS NULL", error.Message);
    }

    [Fact]
    public void OutlookColoursRunFromZeroToTwentyFive()
    {
        Assert.Equal(ColorHelper.RgbValuesToColor(251, 173, 173), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(251, 245, 189), OutlookGroups.MapOutlookColorToColor(25));
        // Valid indices are 0 to 25, and anything outside that range throws
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
