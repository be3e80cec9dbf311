/*
 * Wizard page view model that connects a Google Calendar account and lets the user pick which
 * calendars a new or existing timeline shows. For a new timeline, the authorize command requests
 * OAuth credentials under a per-instance GUID key and then loads the calendar list under that same
 * key. For an existing timeline, the list is loaded when the view loads, using the timeline's
 * stored key, and its saved calendars are pre-checked. When the wizard asks to move on,
 * UpdateStatus runs on the UI dispatcher, builds or updates the timeline from the title and the
 * checked calendars, and writes it into the wizard state.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Generated once per view model, so the credential request, the calendar list request and
        /// the new timeline's TimelineKey all use the same key.
        /// </summary>
        private readonly string timelineLocalId = Guid.NewGuid().ToString();
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;

        private DelegateCommand authorizeCommand;

        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;

        /// <summary>
        /// Set only by RequestCredentials and cleared when authorization throws; for a new
        /// timeline, null means not yet authorized in ConnectionSuccessful and UpdateStatus.
        /// </summary>
        private Google.Apis.Auth.OAuth2.UserCredential credential;

        /// <summary>
        /// Non-null only while OnAuthorize is awaiting credentials; OnCancel uses this to decide
        /// whether there is a request to cancel.
        /// </summary>
        private CancellationTokenSource refreshCancellationTokenSource;

        public DelegateCommand AuthorizeCommand
        {
            get => authorizeCommand;
            private set => authorizeCommand = value;
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                    return;
                connectionStatusVisible = value;

                // The setter raises change notifications for GoogleImage and
                // GoogleImageAlternateText, not for ConnectionStatusVisible itself.
                OnPropertyChanged("GoogleImage");
                OnPropertyChanged("GoogleImageAlternateText");
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;
                error = value;
                OnPropertyChanged("ErrorMessage");
                // Every distinct new value, including null, is passed to ViewHelper.ShowError.
                ViewHelper.ShowError(WindowHost, error);
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                    return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        /// <summary>
        /// With a new timeline and no credential the result is false; otherwise it is true only
        /// while Error is null. For example, an edited timeline whose calendar load threw gives
        /// false.
        /// </summary>
        public bool ConnectionSuccessful =>
            State.EditedTimeline == null && credential == null ? false : Error == null;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current["Google Calendar"];
            Title = Translation.Current["Google Calendar"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(OnAuthorize);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        /// <summary>
        /// This is async void, so LoadCalendars failures are caught and stored in Error.
        /// Authorization is enabled only for new timelines, because an edited timeline loads
        /// calendars with its own TimelineKey.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Google Calendar"] : State.EditedTimeline.DisplayName;
                try
                {
                    await LoadCalendars();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        /// <summary>
        /// Calendar loading runs even after a cancelled or failed authorization. The status shown
        /// afterwards then reflects whatever Error holds at that point.
        /// </summary>
        async void OnAuthorize()
        {
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;

                refreshCancellationTokenSource = new CancellationTokenSource();

                await RequestCredentials(refreshCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Clearing the credential makes a new timeline count as unauthorized, so
                // UpdateStatus refuses to create it.
                credential = null;
                this.Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Resetting to null means a later OnCancel does not cancel, dispose or close
                // anything.
                refreshCancellationTokenSource = null;
            }

            try
            {
                await LoadCalendars();
            }
            catch (Exception ex)
            {
                Error = ex;
            }

            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        private async Task<bool> RequestCredentials(CancellationToken cancellationToken)
        {
            credential = await googleCalendarService.GetCredentialsAsync(timelineLocalId, cancellationToken);
            return credential != null;
        }

        /// <summary>
        /// CanMoveToNextPage calls this from a thread-pool task, and Invoke runs UpdateStatus on
        /// the UI thread, where the bound properties and the wizard state are changed.
        /// </summary>
        private bool UpdateStatusOnDispatcher()
        {
            return System.Windows.Application.Current.Dispatcher.Invoke<bool>(UpdateStatus);
        }

        /// <summary>
        /// Returns false to keep the wizard from finishing. That happens when a new timeline has no
        /// credential, or when no calendar is checked.
        /// </summary>
        bool UpdateStatus()
        {
            // Hidden first so that it is shown again only when validation fails below.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline editorTimeline;
            if (State.EditedTimeline == null)
            {
                if (credential == null)
                    return false;

                // A new timeline takes its key from timelineLocalId, which links it to the
                // credentials obtained during authorization.
                editorTimeline = (GoogleCalendarTimeline)timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "Google Calendar");

                editorTimeline.SourceAddress = "";
                editorTimeline.TimelineKey = timelineLocalId;
                editorTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
            }
            else
                editorTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

            editorTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Google Calendar"];

            // Every timeline saved here gets a fixed ten-minute update interval, overwriting any
            // value an edited timeline had.
            editorTimeline.UpdateInterval = TimeSpan.FromMinutes(10);

            // A calendar list that was never loaded has nothing checked.
            var selectedCalendars = (CalendarList ?? []).Where(c => c.IsChecked).ToArray();
            if (!selectedCalendars.Any())
            {
                // Setting Error also shows the message through ViewHelper.ShowError.
                Error = new ArgumentException("You must select at least one calendar.");
                ConnectionStatusVisible = true;
                return false;
            }

            editorTimeline.CalendarsToShow = selectedCalendars.Select(c => c.Id).ToArray();

            // The same null check as above decides whether the timeline is added or replaced in
            // the wizard state.
            if (State.EditedTimeline == null)
                State.AddTimeline(editorTimeline);
            else
                State.UpdateTimeline(editorTimeline);

            return true;
        }

        /// <summary>
        /// This is a single-page wizard: no next page, and it is always the last one.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while authorization is in progress: it cancels the credential request,
        /// disposes the source and closes the window with Cancel. At any other time it does
        /// nothing.
        /// </summary>
        protected override void OnCancel()
        {
            if (refreshCancellationTokenSource != null)
            {
                refreshCancellationTokenSource.Cancel();
                refreshCancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            return await Task.Factory.StartNew<bool>(UpdateStatusOnDispatcher);
        }

        /// <summary>
        /// Uses timelineLocalId for a new timeline and the stored TimelineKey for an edited one, so
        /// the list comes from whichever credentials that timeline uses.
        /// </summary>
        async Task LoadCalendars()
        {
            var currentTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
            if (currentTimeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(timelineLocalId);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(currentTimeline.TimelineKey);
                if (currentTimeline.CalendarsToShow != null)
                {
                    // Only matching entries are set to checked. Since the list was just fetched,
                    // every other entry keeps whatever IsChecked value the service returned.
                    CalendarList.Each(c =>
                    {
                        if (currentTimeline.CalendarsToShow.Contains(c.Id))
                            c.IsChecked = true;
                    });
                }
            }

            // The list becomes visible only after a load succeeds; if GetCalendarList throws, this
            // line is skipped.
            CalendarListVisible = true;
        }
    }
}
