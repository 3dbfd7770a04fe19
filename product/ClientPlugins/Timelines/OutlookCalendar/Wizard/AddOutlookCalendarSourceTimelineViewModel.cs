/*
 * Backs a one-page wizard step that creates or edits an Outlook calendar timeline. On load it
 * lists Outlook calendar folders from OutlookCalendarImporter. For an edited timeline it prechecks
 * that timeline's calendars and copies its title, interval and category flag. When the user moves
 * on, CanMoveToNextPage runs IsValid on the UI dispatcher. IsValid writes the checked calendars
 * and settings into a new or the edited timeline, runs a trial event import, and adds or updates
 * the timeline in the shared wizard State. An import exception is kept in Error, and any failure
 * makes the connection status visible.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Seconds, held as text for the bound input box; it is parsed only in CanMoveToNextPage
        /// and IsValid.
        /// </summary>
        private string updateInterval;
        private string title;

        private List<OutlookCalendarModelItem> outlookCalendars;
        private bool connectionStatusVisible;

        private Exception error;

        private bool useCategories;

        public string UpdateInterval
        {
            get { return this.updateInterval; }
            set
            {
                if (this.updateInterval == value)
                    return;

                this.updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        public string Title
        {
            get { return this.title; }
            set
            {
                if (this.title == value)
                    return;

                this.title = value;
                OnPropertyChanged("Title");
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get { return this.outlookCalendars; }
            set
            {
                if (this.outlookCalendars == value)
                    return;

                this.outlookCalendars = value;
                OnPropertyChanged("OutlookCalendars");
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return this.connectionStatusVisible; }
            set
            {
                if (this.connectionStatusVisible == value)
                    return;

                this.connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public Exception Error
        {
            get { return this.error; }
            set
            {
                if (this.error == value)
                    return;

                this.error = value;
                OnPropertyChanged("Error");
            }
        }

        /// <summary>
        /// Derived from OutlookCalendars; true only when two or more folders are listed.
        /// </summary>
        public bool MultipleCalendars
        {
            get { return OutlookCalendars != null && OutlookCalendars.Count > 1; }
        }

        public bool UseCategories
        {
            get { return this.useCategories; }
            set
            {
                if (this.useCategories == value)
                    return;

                this.useCategories = value;
                OnPropertyChanged("UseCategories");
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;

            Name = Translation.Current["OUTLOOK_CALENDAR.NAME"];
            Title = Translation.Current["OUTLOOK_CALENDAR.NAME"];

            // Default of 300 seconds, which is five minutes.
            UpdateInterval = "300";

            HelpTopic = WebTopics.HelpAddOutlookTimeline;

            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // A fresh item list is built on every load, so checks made before a reload are
            // replaced by the rules below.
            this.OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders()
                .Select(a => new OutlookCalendarModelItem { OutlookCalendarFolder = a })
                .ToList();

            // A lone folder is checked automatically, so validation can pass without user action.
            if (this.OutlookCalendars.Count() == 1)
                this.OutlookCalendars[0].IsChecked = true;

            // The edited timeline is cast to OutlookCalendarTimeline; a timeline of another type
            // would make the cast throw.
            if (this.State.EditedTimeline != null)
            {
                this.OutlookCalendars
                    .Where(item => ((OutlookCalendarTimeline)this.State.EditedTimeline).OutlookCalendars.Any(a => a.OutlookCalendarId == item.OutlookCalendarFolder.Id))
                    .Each(a => a.IsChecked = true);

                this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? Translation.Current["OUTLOOK_CALENDAR.NAME"] : this.State.EditedTimeline.DisplayName;
                // TotalSeconds is a double, so 300 becomes "300". A fractional value such as 90.5
                // becomes "90.5", which later fails int.TryParse and is reset to "300".
                this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                this.UseCategories = ((OutlookCalendarTimeline)this.State.EditedTimeline).UseCategories;
            }

            // Raised even when Title is unchanged, so the view rereads it after load.
            base.OnPropertyChanged("Title");
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The body is marshalled to the UI dispatcher, so bound properties are set on the UI
            // thread; Task.Run only gives the caller a Task.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // Text such as "abc", "5.5" or a value too large for int falls back to "300", so
                // int.Parse in IsValid gets a parseable number.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var value))
                    UpdateInterval = "300";

                if (!IsValid())
                {
                    ConnectionStatusVisible = true;
                    return false;
                }

                return true;
            }));
        }

        /// <summary>
        /// A calendar already in the edited timeline keeps its stored color; any other gets the RGB
        /// default 179, 246, 185. Duplicate ids make SingleOrDefault throw, and IsValid's catch
        /// stores that exception in Error.
        /// </summary>
        private int GetCalendarColor(string calendarId)
        {
            if (this.State.EditedTimeline != null)
            {
                var calendar = ((OutlookCalendarTimeline)this.State.EditedTimeline).OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == calendarId);
                if (calendar != null)
                    return calendar.Color;
            }

            return ColorHelper.RgbValuesToColor(179, 246, 185);
        }

        /// <summary>
        /// Returns false with no Error when nothing is checked, and false with Error set when
        /// building or importing throws.
        /// </summary>
        private bool IsValid()
        {
            try
            {
                var selectedCalendars = OutlookCalendars
                    .Where(a => a.IsChecked)
                    .Select(a => new OutlookCalendar { Name = a.OutlookCalendarFolder.Name, OutlookCalendarId = a.OutlookCalendarFolder.Id, Color = GetCalendarColor(a.OutlookCalendarFolder.Id) })
                    .ToList();

                // No calendars checked means nothing to import. The caller still shows the
                // connection status.
                if (selectedCalendars.Count() == 0)
                    return false;

                OutlookCalendarTimeline timeline;
                if (this.State.EditedTimeline == null)
                {
                    // A new timeline is created only when no timeline is being edited; the type
                    // name is passed for both factory arguments.
                    timeline = (OutlookCalendarTimeline)this.timelineFactory.Create(OutlookCalendarLoaderPlugin.TimelineTypeName, OutlookCalendarLoaderPlugin.TimelineTypeName);
                    timeline.SourceTypeName = OutlookCalendarLoaderPlugin.SourceTypeName;
                }
                else
                {
                    // The edited timeline is changed in place, so the assignments below alter it
                    // even if the trial import then throws.
                    timeline = (OutlookCalendarTimeline)this.State.EditedTimeline;
                }

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["OUTLOOK_CALENDAR.NAME"];
                // An empty interval maps to 300 seconds; for example, "600" becomes ten minutes.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 300 : int.Parse(UpdateInterval));
                timeline.OutlookCalendars = selectedCalendars;
                timeline.UseCategories = UseCategories;
                timeline.SourceAddress = "";

                // Trial import over today's and yesterday's dates with the configured day-start
                // shift. Its result is unused, so the call serves to raise Outlook access errors
                // before the timeline is saved.
                OutlookCalendarImporter.GetEvents(selectedCalendars, this.UseCategories,
                    () => this.timelineEntityFactory.Create<Group>(timeline),
                    () => this.timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date, Clock.Now().AddDays(-1).Date, globalAppSettings.GetSnapshot().GetDayStartShift());

                // Whether the timeline is added or updated follows the same EditedTimeline check
                // used to create it above.
                if (this.State.EditedTimeline == null)
                    this.State.AddTimeline(timeline);
                else
                    this.State.UpdateTimeline(timeline);

                return true;
            }
            catch (Exception ex)
            {
                // The exception is exposed through the bound Error property instead of propagating
                // out of the dispatcher call.
                Error = ex;
            }

            return false;
        }

        /// <summary>
        /// There is no following page; IsLastPage is always true, so this step finishes the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }
    }
}
