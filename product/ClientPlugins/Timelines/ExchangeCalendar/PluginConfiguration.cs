/*
 * Supplies the Exchange calendar plug-in's tracked timelines and their display names: the
 * timelines are taken directly from the credentials' TrackedCalendars, and a calendar's name is
 * its own DisplayName, unchanged.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The Exchange timelines that the shared credentials track.
    /// </summary>
    public static class PluginConfiguration
    {
        public static IEnumerable<Timeline> TrackedTimelines(Office365Credentials credentials, ITimelineEntityFactory timelineEntityFactory)
        {
            return credentials.TrackedCalendars;
        }

        public static string GetTrackedCalenderDisplayName(ExchangeCalendarTimeline calendar, GlobalAppSettings globalAppSettings)
        {
            return calendar.DisplayName;
        }
    }
}
