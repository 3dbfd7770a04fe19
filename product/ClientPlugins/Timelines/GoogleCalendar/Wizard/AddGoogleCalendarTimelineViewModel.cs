/*
 * Drives a one-page wizard that links a Google Calendar timeline to a Google account and picks
 * which of its calendars the timeline shows. For a new timeline, the authorize command gets a
 * credential through GoogleCalendarService under a key generated per view model, then loads the
 * calendar list under that same key. For an existing timeline, the list is loaded when the view
 * loads, under the timeline's stored key. CanMoveToNextPage then builds or updates the timeline
 * from the title and the ticked calendars and hands it to the wizard state. The credential, the
 * pending cancellation source and the key are shared between these steps, and cancelling acts only
 * while authorization is running.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;

        public DelegateCommand AuthorizeCommand { get; private set; }

        private string title;

        public string Title
        {
            get => this.title;
            set
            {
                if (this.title == value)
                    return;
                this.title = value;
                this.OnPropertyChanged(nameof (Title));
            }
        }

        private bool connectionStatusVisible;

        public bool ConnectionStatusVisible
        {
            get => this.connectionStatusVisible;
            set
            {
                if (this.connectionStatusVisible == value)
                    return;
                this.connectionStatusVisible = value;
                this.OnPropertyChanged(nameof (ConnectionStatusVisible));
                // ConnectionSuccessful has no field of its own, so its change is announced
                // whenever the status panel is shown or hidden, letting the view re-read it at
                // that moment.
                this.OnPropertyChanged("ConnectionSuccessful");
            }
        }

        private Exception error;

        public Exception Error
        {
            get => this.error;
            set
            {
                if (this.error == value)
                    return;
                this.error = value;
                this.OnPropertyChanged(nameof (Error));
                // Each new exception is also shown to the user through the window host; assigning
                // the same exception again does nothing because of the check above.
                ViewHelper.ShowError(this.WindowHost, this.Error);
            }
        }

        private GoogleCalendarListItem[] calendarList;

        public GoogleCalendarListItem[] CalendarList
        {
            get => this.calendarList;
            set
            {
                if (this.calendarList == value)
                    return;
                this.calendarList = value;
                this.OnPropertyChanged(nameof (CalendarList));
            }
        }

        private bool calendarListVisible;

        public bool CalendarListVisible
        {
            get => this.calendarListVisible;
            set
            {
                if (this.calendarListVisible == value)
                    return;
                this.calendarListVisible = value;
                this.OnPropertyChanged(nameof (CalendarListVisible));
            }
        }

        public bool ConnectionSuccessful
        {
            get
            {
                // A new timeline counts as connected only once a credential exists, while an
                // existing timeline needs none here; in both cases any recorded Error makes this
                // false.
                if (this.State.EditedTimeline == null && this.credential == null)
                    return false;
                return this.Error == null;
            }
        }

        /// <summary>
        /// Generated once per view model; a new timeline uses it to request its credential, to load
        /// its calendar list and as its saved TimelineKey, so all three refer to the same key.
        /// </summary>
        private readonly string TimelineKey = Guid.NewGuid().ToString();

        private UserCredential credential;
        /// <summary>
        /// Non-null only while OnAuthorize waits for a credential; OnCancel relies on that to know
        /// whether a sign-in can be cancelled.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            this.Name = Translation.Current["AddGoogleCalendarTimelineComment_Header"];
            this.Title = Translation.Current["AddGoogleCalendarTimelineComment_Header"];
            this.HelpTopic = WebTopics.HelpAddGoogleTimeline;
            this.AuthorizeCommand = new DelegateCommand(this.OnAuthorize);
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            bool isNew = this.State.EditedTimeline == null;
            if (!isNew)
            {
                this.Title = !string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? this.State.EditedTimeline.DisplayName : Translation.Current["TimelineTitle_NewTimeline"];

                // Offline or with an expired credential the list fails; the error is shown
                // instead of escaping this async void handler.
                try
                {
                    await ShowCalendarList();
                }
                catch (Exception ex)
                {
                    this.Error = ex;
                }
            }

            // Authorization is offered only for a new timeline; an existing one loads its list
            // with its stored key instead.
            this.AuthorizeCommand.CanExecute = isNew;
        }

        /// <summary>
        /// Runs the sign-in with a fresh cancellation source and a busy indicator. A cancel is
        /// swallowed silently, and because credential is assigned only after the await completes, a
        /// cancelled attempt leaves it at its previous value. Any other failure clears the
        /// credential and reports the error.
        /// </summary>
        private async void OnAuthorize()
        {
            try
            {
                this.IsRefreshing = true;
                this.ShowCancelButton = true;
                this.cancellationTokenSource = new CancellationTokenSource();
                await this.GetCredential(this.cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                this.credential = null;
                this.Error = ex;
            }
            finally
            {
                this.ShowCancelButton = false;
                this.IsRefreshing = false;
                // Cleared here so that a later cancel no longer finds a sign-in to abort.
                this.cancellationTokenSource = null;
            }
            // The list is loaded only with a credential, since loading it without one would open
            // a sign-in prompt that cannot be cancelled; its own failure replaces Error with the
            // newer exception.
            if (this.credential != null)
            {
                try
                {
                    await this.ShowCalendarList();
                }
                catch (Exception ex)
                {
                    this.Error = ex;
                }
            }
            // Raised explicitly because the setter below returns early when the panel is already
            // visible, as after a second authorization.
            this.OnPropertyChanged(nameof (ConnectionStatusVisible));
            this.ConnectionStatusVisible = true;
        }

        private async Task ShowCalendarList()
        {
            GoogleCalendarListItem[] items;
            var editedTimeline = this.State.EditedTimeline as GoogleCalendarTimeline;

            // No edited timeline means a new one, so the per-view-model key is used.
            if (editedTimeline == null)
                items = await this.googleCalendarService.GetCalendarList(this.TimelineKey);
            else
            {
                items = await this.googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);
            }

            this.CalendarList = items;

            // Pre-ticks the calendars the existing timeline already shows. With CalendarsToShow of
            // a and c and a list of a, b and c, items a and c get IsChecked set, and b keeps
            // whatever value the service returned.
            if (editedTimeline != null && editedTimeline.CalendarsToShow != null)
            {
                string[] visibleCalendars = editedTimeline.CalendarsToShow;
                EnumerableHelper.Each(this.CalendarList, it =>
                                                         {
                                                             if (visibleCalendars.Contains(it.Id))
                                                                 it.IsChecked = true;
                                                         });

            }


            this.CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // Run touches bound properties and the wizard state, so it must run on the UI thread.
            // A pool thread is started that blocks in Dispatcher.Invoke until Run finishes, and
            // awaiting that task leaves the calling thread free for the dispatcher to use.
            return await Task.Factory.StartNew(this.RunOnDispatcher);
        }

        private async Task<bool> GetCredential(CancellationToken cancellationToken)
        {
            this.credential = await this.googleCalendarService.GetCredentialsAsync(this.TimelineKey, cancellationToken);
            return this.credential != null;
        }

        private bool RunOnDispatcher()
        {
            return Application.Current.Dispatcher.Invoke(this.Run);
        }

        private bool Run()
        {
            // Hides the status panel first; it is shown again below only when no calendar is
            // ticked.
            this.ConnectionStatusVisible = false;
            var isNew = this.State.EditedTimeline == null;

            // A new timeline without a credential cannot proceed, and false is returned without
            // setting an error.
            if (isNew && this.credential == null)
                return false;

            GoogleCalendarTimeline calendarTimeline;

            if (!isNew)
            {
                calendarTimeline = (GoogleCalendarTimeline) this.State.EditedTimeline;
            }
            else
            {
                // The timeline type name is passed for both factory arguments. The source address
                // is left empty, and the generated key is stored so the timeline matches the
                // credential requested during authorization.
                calendarTimeline = (GoogleCalendarTimeline)this.timelineFactory.Create(GoogleCalendarLoaderPlugin.TimelineTypeName, GoogleCalendarLoaderPlugin.TimelineTypeName);
                calendarTimeline.SourceAddress = "";
                calendarTimeline.SourceTypeName = GoogleCalendarLoaderPlugin.SourceTypeName;
                calendarTimeline.TimelineKey = TimelineKey;
            }

            calendarTimeline.DisplayName = !string.IsNullOrEmpty(this.Title) ? this.Title : Translation.Current["AddGoogleCalendarTimelineComment_Header"];
            // When editing, this overwrites the existing title and interval with the page's
            // values, and the interval is fixed at five minutes.
            calendarTimeline.UpdateInterval = TimeSpan.FromMinutes(5.0);
            // A list that failed to load is null and counts as nothing ticked.
            var checkedItems = (this.CalendarList ?? Array.Empty<GoogleCalendarListItem>()).Where(it => it.IsChecked).ToArray();

            // An empty selection is rejected: the error is shown, the status panel reappears and
            // the timeline is neither added nor updated. For an existing timeline, the display
            // name and interval above have already been written to the same object by this point.
            if (!checkedItems.Any())
            {
                this.Error = new ArgumentException("Select atleast one calendar.");
                this.ConnectionStatusVisible = true;
                return false;
            }
            calendarTimeline.CalendarsToShow = checkedItems.Select(it => it.Id).ToArray();

            // An existing timeline is updated in place; a new one is added to the wizard state.
            if (this.State.EditedTimeline != null)
                this.State.UpdateTimeline(calendarTimeline);
            else
                this.State.AddTimeline(calendarTimeline);
            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // This page has no successor, and IsLastPage reports it as the last one.
            return null;
        }

        public override bool IsLastPage
        {
            get
            {
                return true;
            }
        }

        protected override void OnCancel()
        {
            var source = this.cancellationTokenSource;

            // Acts only during a running sign-in: it cancels the pending credential request, which
            // OnAuthorize swallows, and asks for the window to close with Cancel. Outside
            // authorization, this override does nothing.
            if (source != null)
            {
                this.cancellationTokenSource.Cancel();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
