/*
 * Reads appointments from Outlook calendars through late-bound COM calls and turns each into an
 * Activity whose Group comes either from an Outlook category or from the appointment subject.
 * GetEvents attaches to a running Outlook or starts one, loads the categories into an
 * OutlookGroups list, and then handles each requested calendar in turn: it sets that calendar's
 * default group, narrows the items to the from–to window and walks them with GetFirst and GetNext.
 * GetAllCalendarFolders creates an Outlook instance and lets GetCalendarFolders walk the folder
 * tree recursively, collecting appointment folders under backslash-joined path names. Intermediate
 * COM objects are released with Marshal.ReleaseComObject once used, and the application object is
 * released in a finally block.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Gets calendar events for multiple Outlook calendars.
        /// </summary>
        /// <param name="outlookCalendars">Calendars to read.</param>
        /// <param name="useCategories">Use Outlook categories to group events?</param>
        /// <param name="getNewGroup">A function to create a new group.</param>
        /// <param name="getNewActivity">A function to create a new activity.</param>
        /// <param name="from">Read start time.</param>
        /// <param name="to">Read end time.</param>
        /// <param name="dayStartShift"></param>
        /// <returns></returns>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally block can release it; it stays null when
            // neither attaching nor creating succeeds, and then nothing is released.
            object objOutlook = null;
            try
            {
                // The inner try retries once after the tolerated monitor-resolution error; the
                // outer one falls back to creating a new instance on any COMException, including
                // one thrown by that retry.
                try
                {
                    try
                    {
                        objOutlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException exception)
                    {
                        // Only this message is tolerated; any other FileNotFoundException leaves
                        // GetEvents.
                        if (!exception.Message.Contains("An error occurred trying to resolve the monitor"))
                        {
                            // There is not other way of telling this is an  exceptions
                            throw;
                        }

                        // The error has no effect on anything important, but it should be logged
                        ApplicationLog.WriteError(exception);

                        // Try again.
                        objOutlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException exception)
                {
                    // If creating the instance also fails, that exception leaves GetEvents.
                    ApplicationLog.WriteError(exception);
                    objOutlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // Categories, folders and items below are all reached through this MAPI namespace
                // object.
                object namespaceObj = objOutlook.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, objOutlook, new object[] { "MAPI" });

                // events collects activities from every calendar; groups holds the category groups
                // plus the current calendar's default group.
                List<Activity> events = new List<Activity>();
                OutlookGroups groups = new OutlookGroups();
                // Categories are optional: a COMException while reading them is swallowed, and
                // groups keeps whatever was added before it, so unmatched names later fall back to
                // the default group.
                try
                {
                    System.Collections.IEnumerable categoriesEnumerable = (System.Collections.IEnumerable)namespaceObj.GetType().InvokeMember("Categories", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, namespaceObj, Array.Empty<object>());
                    foreach (object categoryObj in categoriesEnumerable)
                    {
                        Group newGroup = getNewGroup();
                        // Name is copied into DisplayName, DisplayKey and SourceId; GetGroup
                        // matches appointments against DisplayName.
                        newGroup.DisplayName = categoryObj.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, categoryObj, Array.Empty<object>()).ToString();
                        newGroup.DisplayKey = newGroup.DisplayName;
                        // A Color outside 0–25 makes the mapper throw ArgumentOutOfRangeException,
                        // which is not a COMException, so it leaves GetEvents instead of being
                        // swallowed.
                        newGroup.Color = OutlookGroups.MapOutlookColorToColor((int)categoryObj.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, categoryObj, Array.Empty<object>()));
                        newGroup.SourceId = newGroup.DisplayName;

                        groups.Add(newGroup);
                    }

                    Marshal.ReleaseComObject(categoriesEnumerable);
                }
                catch(COMException)
                {
                }

                // Outlook Restrict filter for overlap: an item matches when it starts at or before
                // to and ends at or after from, so appointments only partly inside the window are
                // kept. Both bounds use month/day/year with a 12-hour clock and AM/PM marker.
                string tableFilterStringTemplate = "[Start] <= '" + to.ToString(@"M/d/yyyy h:mm tt") + "' AND [End] >= '" + from.ToString(@"M/d/yyyy h:mm tt") + "'";
                // Calendars are handled in list order, and a COM failure inside this loop is not
                // caught here.
                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A null id selects the default calendar folder; otherwise the folder is
                    // looked up by the entry id that GetAllCalendarFolders returns.
                    object outlookCalendarFolder = outlookCalendar.OutlookCalendarId == null ?
                        namespaceObj.GetType().InvokeMember("GetDefaultFolder", BindingFlags.InvokeMethod, null, namespaceObj, new object[] { 9 }) :
                        namespaceObj.GetType().InvokeMember("GetFolderFromID", BindingFlags.InvokeMethod, null, namespaceObj, new object[] { outlookCalendar.OutlookCalendarId });

                    object itemsObj = outlookCalendarFolder.GetType().InvokeMember("Items", BindingFlags.GetProperty, null, outlookCalendarFolder, null);

                    // A fresh fallback group per calendar, named and colored from the calendar
                    // settings; its SourceId is null for the default calendar.
                    Group defaultGroup = getNewGroup();
                    defaultGroup.Color = outlookCalendar.Color;
                    defaultGroup.DisplayName = outlookCalendar.Name;
                    defaultGroup.DisplayKey = defaultGroup.DisplayName;
                    defaultGroup.SourceId = outlookCalendar.OutlookCalendarId;

                    // Replaces the previous calendar's default group in the list, so GetGroup
                    // falls back to this calendar's group; activities already built keep the group
                    // they were given.
                    groups.SetDefaultGroup(defaultGroup);

                    // Sorting by Start and turning on IncludeRecurrences before calling Restrict
                    // lets recurring appointments show up as separate occurrences in the filtered
                    // result.
                    itemsObj.GetType().InvokeMember("Sort", BindingFlags.InvokeMethod, null, itemsObj, new object[] { "[Start]", false });
                    itemsObj.GetType().InvokeMember("IncludeRecurrences", BindingFlags.SetProperty, null, itemsObj, new object[] { true });
                    object filteredItemsObj = itemsObj.GetType().InvokeMember("Restrict", BindingFlags.InvokeMethod, null, itemsObj, new object[] { tableFilterStringTemplate });
                    // GetFirst returns null for an empty result, so the loop below then does
                    // nothing.
                    object appointmentItemObj = filteredItemsObj.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, filteredItemsObj, null);
                    // Lowercased subject keys make subjects that differ only in case share a
                    // group; the dictionary is rebuilt per calendar, so one subject in two
                    // calendars gets two groups.
                    Dictionary<string, Group> nonOutlookGroupsDictionary = new Dictionary<string, Group>(); // if use categories is set to false, we group activities by the name

                    while (appointmentItemObj != null)
                    {
                        DateTime appointmentStartTime = (DateTime)appointmentItemObj.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, appointmentItemObj, Array.Empty<object>());
                        DateTime appointmentEndTime = (DateTime)appointmentItemObj.GetType().InvokeMember("End", BindingFlags.GetProperty, null, appointmentItemObj, Array.Empty<object>());
                        bool allDayEvent = (bool)appointmentItemObj.GetType().InvokeMember("AllDayEvent", BindingFlags.GetProperty, null, appointmentItemObj, Array.Empty<object>());

                        // Regular appointments must overlap the window and have a positive length,
                        // so zero-length items are dropped. All-day events are kept when their
                        // start, passed through FromUnshiftedDateTime, is no later than
                        // from.AsStartDate(dayStartShift).
                        if
                        (
                            (!allDayEvent && appointmentStartTime <= to && appointmentEndTime >= from && appointmentStartTime < appointmentEndTime) || // "regular meetings"
                            (allDayEvent && DateTimeHelper.FromUnshiftedDateTime(appointmentStartTime) <= from.AsStartDate(dayStartShift)) // "all day events get special treatment"
                        )
                        {
                            var subject = appointmentItemObj.GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, appointmentItemObj, Array.Empty<object>()).ToString();
                            var location = appointmentItemObj.GetType().InvokeMember("Location", BindingFlags.GetProperty, null, appointmentItemObj, Array.Empty<object>()).ToString();
                            var body = appointmentItemObj.GetType().InvokeMember("Body", BindingFlags.GetProperty, null, appointmentItemObj, Array.Empty<object>()).ToString();
                            var globalAppointmentId = appointmentItemObj.GetType().InvokeMember("GlobalAppointmentID", BindingFlags.GetProperty, null, appointmentItemObj, Array.Empty<object>()).ToString();
                            var categories = appointmentItemObj.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, appointmentItemObj, Array.Empty<object>()).ToString();

                            Activity activity = getNewActivity();
                            activity.SourceId = globalAppointmentId;
                            // Location is appended in parentheses only when non-empty: subject
                            // "Standup" with location "Room 2" gives "Standup (Room 2)", and with
                            // an empty location just "Standup".
                            activity.DisplayName = $@"{subject}" + (!string.IsNullOrEmpty(location) ? $@" ({location})" : "");

                            if (useCategories)
                            {
                                // GetGroup uses only the first listed category and falls back to
                                // this calendar's default group.
                                activity.Group = groups.GetGroup(categories);
                            }
                            else
                            {
                                string key = subject;
                                // "Standup" and "standup" share one group, whose DisplayName keeps
                                // the casing of the first subject seen.
                                if (!nonOutlookGroupsDictionary.ContainsKey(key.ToLower()))
                                {
                                    Group newGroup = getNewGroup();
                                    newGroup.DisplayName = key;
                                    newGroup.DisplayKey = newGroup.DisplayName;
                                    newGroup.Color = RandomColorGenerator.GetRandomColor(key);
                                    newGroup.SourceId = key;

                                    nonOutlookGroupsDictionary.Add(key.ToLower(), newGroup);
                                }

                                activity.Group = nonOutlookGroupsDictionary[key.ToLower()];
                            }

                            // Body and labelled id go on separate lines; with only one of them, that
                            // one is stored alone, and with neither, an empty string.
                            activity.AdditionalData = string.IsNullOrEmpty(body) && string.IsNullOrEmpty(globalAppointmentId) ? "" : string.IsNullOrEmpty(body) ? globalAppointmentId : (string.IsNullOrEmpty(globalAppointmentId) ? body : body + System.Environment.NewLine + $@"GlobalAppointmentID: {globalAppointmentId}");

                            // An all-day event covers the whole from–to window and is marked
                            // inactive.
                            if (allDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Regular appointments are clipped to the window: with a
                                // 9:00–17:00 window, a meeting from 8:00 to 10:00 becomes
                                // 9:00–10:00.
                                activity.StartTime = from > appointmentStartTime ? from : appointmentStartTime;
                                activity.EndTime = to < appointmentEndTime ? to : appointmentEndTime;
                            }

                            events.Add(activity);
                        }

                        // Each item is released before the next one is fetched, whether or not it
                        // was kept.
                        Marshal.ReleaseComObject(appointmentItemObj);
                        appointmentItemObj = filteredItemsObj.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, filteredItemsObj, null);
                    }

                    // Per-calendar objects are released before the next calendar is opened.
                    Marshal.ReleaseComObject(filteredItemsObj);
                    Marshal.ReleaseComObject(itemsObj);
                    Marshal.ReleaseComObject(outlookCalendarFolder);
                }

                Marshal.ReleaseComObject(namespaceObj);

                // Activities come out grouped by calendar in list order, and within a calendar in
                // Start order.
                return events.ToArray();
            }
            finally
            {
                // Runs on both success and exception, so the application object is released once
                // it was obtained.
                if (objOutlook != null)
                {
                    Marshal.ReleaseComObject(objOutlook);
                }
            }
        }

        /// <summary>
        /// Gets all Outllook calendar folders.
        /// </summary>
        /// <returns></returns>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookObj = null;

            try
            {
                // Always creates an instance from the ProgID rather than trying to attach to a
                // running one first.
                outlookObj = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                object namespaceObj = outlookObj.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlookObj, new object[1] { "MAPI" });
                // Top-level folders of the namespace; the recursion starts here at depth 0.
                object folderObjs = namespaceObj.GetType().InvokeMember("Folders", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, namespaceObj, Array.Empty<object>());

                var calendars = new List<OutlookCalendarFolder>();
                // An empty parent name makes top-level folders appear under their bare names.
                GetCalendarFolders(calendars, "", folderObjs, 0);

                Marshal.ReleaseComObject(namespaceObj);
                Marshal.ReleaseComObject(folderObjs);

                return calendars;
            }
            finally
            {
                if (outlookObj != null)
                {
                    Marshal.ReleaseComObject(outlookObj);
                }
            }
        }

        #region Helper methods

        /// <summary>
        /// A recursive function to get all Outlook calendar folders.
        /// </summary>
        /// <param name="calendars"></param>
        /// <param name="parentName"></param>
        /// <param name="folderObjs"></param>
        /// <param name="folderDepth"></param>
        private static void GetCalendarFolders(List<OutlookCalendarFolder> calendars, string parentName, object folderObjs, int folderDepth)
        {
            // Walks the folder collection with GetFirst and GetNext; an empty collection returns
            // null at once.
            object currentFolderObj = folderObjs.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, folderObjs, null);

            while (currentFolderObj != null)
            {
                // A failure on one folder is logged, and the finally block still moves on to the
                // next sibling.
                try
                {
                    var defaultItemType = currentFolderObj.GetType().InvokeMember("DefaultItemType", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, currentFolderObj, Array.Empty<object>());
                    var name = currentFolderObj.GetType().InvokeMember("Name", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, currentFolderObj, Array.Empty<object>());
                    var id = currentFolderObj.GetType().InvokeMember("EntryID", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, currentFolderObj, Array.Empty<object>());

                    // Only folders whose default item type is appointment are listed.
                    if ((int)defaultItemType == 1) // OlDefaultItemType.olAppointmentItem
                    {
                        // Name is the backslash-joined path: folder "Calendar" under "Mailbox"
                        // gives "Mailbox\Calendar", and a top-level folder keeps its bare name. Id
                        // is the EntryID that GetEvents passes to GetFolderFromID.
                        calendars.Add(new OutlookCalendarFolder() { Name = (string.IsNullOrEmpty(parentName) ? name.ToString() : parentName + "\\" + (name == null ? null : name.ToString())), Id = id.ToString() });
                    }

                    var subFolders = currentFolderObj.GetType().InvokeMember("Folders", BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, currentFolderObj, Array.Empty<object>());
                    // Calendar folders are searched at any depth, other folders only at depths 0
                    // and 1: a top-level folder is depth 0, its children depth 1, and their
                    // children at depth 2 are listed but entered only if they hold appointments.
                    if ((int)defaultItemType == 1 || folderDepth <= 1)
                    {
                        GetCalendarFolders(calendars, (string.IsNullOrEmpty(parentName) ? name.ToString() : parentName + "\\" + (name == null ? null : name.ToString())), subFolders, folderDepth + 1);
                    }

                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(currentFolderObj);
                    // Advancing inside finally keeps the loop moving even when a folder throws;
                    // otherwise the same folder would be retried forever.
                    currentFolderObj = folderObjs.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, folderObjs, null);
                }
            }
        }
        #endregion
    }
}
