/*
 * Turns an Exchange calendar timeline's events for a requested time range into activities.
 * GetEvents picks the data source from the timeline's stored values. An e-mail with a protected
 * password goes through the legacy ExchangeCalendarService; otherwise an access token goes through
 * Office365CalendarService. The matching ToActivities overload then puts every kept item into one
 * new shared group, drops all-day items that don't begin at the shifted requested start, and clips
 * timed items to the range.
 */
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// If both password credentials and an access token are stored, the password path wins, and
        /// a timeline with neither throws. The Office 365 call is waited on through Result, so this
        /// method blocks its thread until the items arrive.
        /// </summary>
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity, DateTime @from, DateTime to,
            Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue("PasswordProtected",  out var password))
            {
                // With a protected password but no e-mail, control falls through to the
                // access-token check instead of failing here.
                if (timeline.Properties.TryGetValue("Email", out var email))
                {
                    var events = ExchangeCalendarService.GetCalendarItems((string) email, decryptPassword((string) password), from, to);
                    return ToActivities(getNewActivity, getNewGroup, events.ToArray(), from, to, dayStartShift);
                }
            }

            if (timeline.AccessToken != null)
            {
                var events = office365CalenderService.GetCalendarItems(from, to, timeline).Result;
                return ToActivities(getNewActivity, getNewGroup, events, from, to, dayStartShift);
            }
            throw new Exception("Exchange calendar timeline is not an Office 365 or password protected timeline.");
        }
        
        /// <summary>
        /// Builds one activity per kept Office 365 item, all sharing a single group with an empty
        /// name and key and a fixed colour.
        /// </summary>
        private static Activity[] ToActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, Office365CalendarItem[] calendarItems, DateTime start, DateTime end, TimeSpan dayStartShift) 
        {
            var list = new List<Activity>();
            var group = getNewGroup.Invoke();
            group.DisplayName = "";
            group.SourceId = "";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(0xA2, 0x9F, 0xD6);
            for (int i = 0; i < calendarItems.Length; i++)
            {
                var calendarItem = calendarItems[i];
                if (calendarItem.isAllDay)
                {
                    // An all-day item is kept only when its start equals the requested start after
                    // GetShiftedTime applies dayStartShift; the item's start is compared as
                    // stored, with no local-time conversion.
                    if (start.GetShiftedTime(dayStartShift) != calendarItem.start.dateTime) //Skip activities that start 24 hours before requested date
                    {
                        continue;
                    }
                }
                var activity = getNewActivity.Invoke();
                activity.SourceId = calendarItem.id;
                
                var categories = "";
                if (calendarItem.categories != null && calendarItem.categories.Count > 0)
                    categories = " [" + string.Join(", ", calendarItem.categories) + "]";

                // Example: subject "Standup", location "Room A" and categories Blue and Red give
                // "Standup - Room A  [Blue, Red]". There are two spaces because the location part
                // ends in one and the category part begins with one; AdditionalData keeps the bare
                // subject.
                var location = string.IsNullOrEmpty(calendarItem.location.displayName) ? "" : " - " + calendarItem.location.displayName + " ";
                activity.DisplayName = calendarItem.subject + location + categories;
                activity.AdditionalData = calendarItem.subject;
                activity.Group = group;
                if (calendarItem.isAllDay)
                {
                    // All-day items cover the whole requested range and are marked inactive
                    // instead of using their own times.
                    activity.StartTime = start;
                    activity.EndTime = end;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed items are converted to local time and clipped to the requested range:
                    // with a range of 08:00 to 17:00, an item from 07:30 to 09:00 becomes 08:00 to
                    // 09:00.
                    activity.StartTime = start > calendarItem.start.dateTime.ToLocalTime() ? start : calendarItem.start.dateTime.ToLocalTime();
                    activity.EndTime = end < calendarItem.end.dateTime.ToLocalTime() ? end : calendarItem.end.dateTime.ToLocalTime();
                }
                list.Add(activity);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Same conversion for items from the legacy Exchange service, with the same colour written
        /// in decimal. Here the all-day check and the clipping both use the item's times converted
        /// to local time, and a null or empty location is left out.
        /// </summary>
        private static Activity[] ToActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItems, DateTime start, DateTime end, TimeSpan dayStartShift)
        {
            var list = new List<Activity>();
            var group = getNewGroup.Invoke();
            group.DisplayName = "";
            group.SourceId = "";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(162, 159, 214);
            for (int i = 0; i < calendarItems.Length; i++)
            {
                var calendarItem = calendarItems[i];
                if (calendarItem.IsAllDayEvent) //Skip activities that start 24 hours before requested date
                {
                    if (start.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
                    {
                        continue;
                    }
                }
                var activity = getNewActivity.Invoke();
                activity.SourceId = calendarItem.ItemId.Id;
                activity.DisplayName = calendarItem.Subject + (string.IsNullOrEmpty(calendarItem.Location) ? "" : " - " + calendarItem.Location + " ")
                    + (calendarItem.Categories == null || calendarItem.Categories.Length == 0 ? "" : " [" + String.Join(", ", calendarItem.Categories) + "]");
                activity.AdditionalData = calendarItem.Subject;
                activity.Group = group;
                if (!calendarItem.IsAllDayEvent)
                {
                    activity.StartTime = start > calendarItem.Start.ToLocalTime() ? start : calendarItem.Start.ToLocalTime();
                    activity.EndTime = end < calendarItem.End.ToLocalTime() ? end : calendarItem.End.ToLocalTime();
                }
                else
                {
                    activity.StartTime = start;
                    activity.EndTime = end;
                    activity.IsActive = false;
                }
                list.Add(activity);
            }
            return list.ToArray();
        }
    }
}
