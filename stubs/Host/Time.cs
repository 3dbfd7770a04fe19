// Stand-in for the host program's time helpers: the clock, the configured shift of the day
// start, day stamps (days since 0001-01-01) and shifted days.
using System;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Common
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// The shift of the day start: a day runs from midnight plus the shift. Made from a day stamp
    /// or a time, it also marks where a range starts, and the shift is that start's time of day.
    /// </summary>
    public class DayStartShift
    {
        private readonly TimeSpan shift;

        public DayStartShift(TimeSpan shift) => this.shift = shift;

        public DayStartShift(DateTime start) : this(start.TimeOfDay) => Start = start;

        public DayStartShift(int day) : this(DateTime.MinValue.AddDays(day))
        {
        }

        public DateTime Start { get; }

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.shift;
    }

    public class GlobalAppSettings
    {
        /// <summary>The configured shift of the day start; DAY_START_SHIFT (hh:mm) sets it.</summary>
        public TimeSpan DayStartShift { get; set; } =
            TimeSpan.TryParse(Environment.GetEnvironmentVariable("DAY_START_SHIFT"), out var shift) ? shift : TimeSpan.Zero;

        public GlobalAppSettings GetSnapshot() => this;

        public DayStartShift GetDayStartShift() => new(DayStartShift);

        public string SynchronizedTimeline_ActivityCategory { get; set; }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class WindowsDayStartShiftHelper
    {
        /// <summary>Where the shifted day of the day stamp starts.</summary>
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(day) + dayStartShift;

        /// <summary>Where the shifted day that holds this time starts.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date + dayStartShift;

        /// <summary>The time moved back by the shift, onto the unshifted calendar.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>A calendar's time as local time.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}

namespace Finkit.ManicTime.Shared.Extensions
{
    public static class DayStampExtensions
    {
        /// <summary>The day stamp of the local day that holds this time.</summary>
        public static int ToLocalDayStamp(this DateTime time) => (int)(time.Date - DateTime.MinValue).TotalDays;
    }
}
