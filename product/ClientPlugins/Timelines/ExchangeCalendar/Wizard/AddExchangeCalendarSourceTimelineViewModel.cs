/*
 * Drives the wizard page that adds or edits an Exchange calendar timeline. The bound properties
 * raise a change notification only when their value actually changes. Opening the page for an
 * existing timeline copies that timeline's settings into these properties and runs a connection
 * test at once, and the same test is also exposed as a command. Leaving the page goes through
 * CanMoveToNextPage, which repairs an invalid update interval and then requires TrySaveTimeline to
 * succeed. This page is always the last one.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        private bool _showToolTips = true;
        private DelegateCommand _testConnectionCommand;
        /// <summary>
        /// The update interval in seconds is kept as text and is checked only in CanMoveToNextPage,
        /// where any value that is not an int is reset to 300.
        /// </summary>
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;

        public DelegateCommand TestConnectionCommand
        {
            get { return _testConnectionCommand; }
            set { _testConnectionCommand = value; }
        }

        public string UpdateInterval
        {
            get { return this._updateInterval; }
            set
            {
                if (this._updateInterval == value)
                    return;
                this._updateInterval = value;
                this.OnPropertyChanged(nameof (UpdateInterval));
            }
        }

        public string Title
        {
            get { return this._title; }
            set
            {
                if (this._title == value)
                    return;
                this._title = value;
                this.OnPropertyChanged(nameof (Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return this._connectionStatusVisible; }
            set
            {
                if (this._connectionStatusVisible == value)
                    return;
                this._connectionStatusVisible = value;
                this.OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public bool IsAuthSuccess
        {
            get { return _isAuthSuccess; }
            set
            {
                if (this._isAuthSuccess == value)
                    return;
                this._isAuthSuccess = value;
                this.OnPropertyChanged(nameof (IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get { return this._error; }
            set
            {
                if (this._error == value)
                    return;
                this._error = value;
                this.OnPropertyChanged(nameof (Error));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(
          ITimelineFactory timelineFactory,
          ITimelineEntityFactory timelineEntityFactory,
          Office365Credentials credentials,
          Office365Authentication authentication,
          Office365CalendarService office365CalenderService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _authentication = authentication;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
            // Name and Title both start from the same translated caption, and OnViewLoaded
            // replaces Title for an edited timeline.
            this.Name = Translation.Current["Timelines/ExchangeCalendar/AddExchangeCalendarSourceTimelineDialogTitle"];
            this.Title = Translation.Current["Timelines/ExchangeCalendar/AddExchangeCalendarSourceTimelineDialogTitle"];
            // The default interval is 300 seconds (five minutes), the same value CanMoveToNextPage
            // falls back to.
            this.UpdateInterval = "300";
            this.HelpTopic = WebTopics.HelpAddExchangeTimeline;
            this.IsAuthSuccess = false;
            this.TestConnectionCommand = new DelegateCommand(TestConnection) {
              CanExecute = true
            };
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // With no edited timeline, the constructor defaults stay in place and no automatic
            // test runs.
            if (this.State.EditedTimeline != null)
            {
                this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? Translation.Current["Timelines/ExchangeCalendar/AddExchangeCalendarSourceTimelineNewName"] : this.State.EditedTimeline.DisplayName;
                // A 5-minute TimeSpan gives TotalSeconds 300 and the text "300". A fractional
                // value produces text with a decimal separator, which int.TryParse rejects, so
                // CanMoveToNextPage later resets it to 300.
                this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                // The cast expects an ExchangeCalendarTimeline, and any other timeline type throws
                // InvalidCastException here.
                ExchangeCalendarTimeline editedTimeline = (ExchangeCalendarTimeline) this.State.EditedTimeline;
                // Without an access token, the shared credentials are left untouched before the
                // test runs.
                if (editedTimeline.AccessToken != null)
                {
                    this._credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
                }
                // Tool tips are switched off for the automatic test alone, so that opening an
                // existing timeline stays quiet; TestConnection reads the flag before its first
                // await, so a test the user starts later shows them again.
                this._showToolTips = false;
                // This call is not awaited: an async void method returns to the caller at its
                // first incomplete await.
                this.TestConnection();
                this._showToolTips = true;
            }
        }

        /// <summary>
        /// Reports its outcome only through Error, ConnectionStatusVisible and IsAuthSuccess. Every
        /// exception is caught and logged, because an async void method has no task that could
        /// carry a failure.
        /// </summary>
        private async void TestConnection()
        {
            this.Error = null;
            this.ConnectionStatusVisible = false;
            try
            {
                // Token refresh comes first so the calendar probe below runs with current
                // credentials; _showToolTips is false only for the automatic test of an opened timeline.
                await this._authentication.RefreshTokenSilentlyAsync(this._showToolTips).ConfigureAwait(false);
                // Both bounds are today's date at midnight. The returned items are discarded; only
                // whether the call succeeds matters.
                await this._office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date).ConfigureAwait(false);
                // IsAuthSuccess becomes true only when both the token refresh and the fetch finish
                // without throwing.
                this.IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                this.Error = ex;
                this.ConnectionStatusVisible = true;
                this.IsAuthSuccess = false;
                ApplicationLog.WriteError(ex);
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Dispatcher.Invoke blocks a thread-pool thread until the check has run on the UI
            // thread, so the property changes and the save happen there, while the caller still
            // gets an awaitable task.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() => CanMoveToNextPage(0)));
        }

        private int GetColor()
        {
            return this.State.EditedTimeline != null ? ((ExchangeCalendarTimeline) this.State.EditedTimeline).Color : ColorHelper.RgbValuesToColor(175, 157, 141);
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        private bool CanMoveToNextPage(int _)
        {
            // An empty or non-integer interval such as "abc" or "5.5" is reset to "300" before
            // saving, while a negative value such as "-1" parses and is kept.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
            {
                UpdateInterval = "300";
            }

            // When saving fails, the status area is shown and the wizard stays on this page.
            if (!TrySaveTimeline())
            {
                ConnectionStatusVisible = true;
                return false;
            }

            return true;
        }
    }
}
