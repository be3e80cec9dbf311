/*
 * Runs a one-page wizard step that signs in to Office 365, lists the account's calendars and saves
 * an Exchange calendar timeline into the wizard state. When an existing timeline is being edited,
 * loading the view restores its title, interval and stored credentials and starts authentication
 * at once. For a new timeline, authentication starts only when the test-connection command runs.
 * AuthenticateAsync refreshes the token and then fills the calendar list, pre-checking calendars
 * the timeline already had. On finish, CanMoveToNextPage normalizes the interval on the UI thread,
 * and AddTimeline writes the title, interval, color, credentials and checked calendars onto a new
 * or edited timeline.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly Office365Authentication _office365Authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalendarService;
        /// <summary>
        /// Set only when an existing timeline is loaded. Its negation is passed to
        /// RefreshTokenSilentlyAsync, so that first attempt passes false and every later attempt
        /// passes true.
        /// </summary>
        private bool _isFirstLoad;
        private DelegateCommand _testConnectionCommand;
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;
        private bool _noCalendarsSelectedMessageVisible;
        private string _connectionErrorHelpTopic;
        private bool _calendarListVisible;
        private Office365CalendarViewModelItem[] _calendarList;
        /// <summary>
        /// Non-null only while an authentication attempt is running. OnCancel checks this to decide
        /// whether there is anything to cancel.
        /// </summary>
        private CancellationTokenSource _authCancelTokenSource;

        public DelegateCommand TestConnectionCommand
        {
            get => _testConnectionCommand;
            set => _testConnectionCommand = value;
        }

        /// <summary>
        /// Holds the refresh interval as bindable text in seconds, for example "900" for 15
        /// minutes. AddTimeline parses it with int.Parse, so CanMoveToNextPage replaces any
        /// non-integer text before that call.
        /// </summary>
        public string UpdateInterval
        {
            get => _updateInterval;
            set
            {
                // Like every setter here, this skips PropertyChanged when the value is unchanged.
                if (_updateInterval == value)
                    return;
                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title == value)
                    return;
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => _connectionStatusVisible;
            set
            {
                if (_connectionStatusVisible == value)
                    return;
                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => _isAuthSuccess;
            set
            {
                if (_isAuthSuccess == value)
                    return;
                _isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => _error;
            set
            {
                if (_error == value)
                    return;
                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => _noCalendarsSelectedMessageVisible;
            set
            {
                if (_noCalendarsSelectedMessageVisible == value)
                    return;
                _noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => _connectionErrorHelpTopic;
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;
                _connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => _calendarListVisible;
            set
            {
                if (_calendarListVisible == value)
                    return;
                _calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// Replaced as a whole array by RefreshCalendarList. Each item's IsChecked drives which
        /// calendar ids AddTimeline saves.
        /// </summary>
        public Office365CalendarViewModelItem[] CalendarList
        {
            get => _calendarList;
            set
            {
                if (_calendarList == value)
                    return;
                _calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalendarService)
        {
            _timelineFactory = timelineFactory;
            _credentials = credentials;
            _office365Authentication = authentication;
            _office365CalendarService = office365CalendarService;
            // Name and Title start with the same text. OnViewLoaded overwrites Title when an
            // existing timeline is edited.
            Name = Translation.Current["AddExchangeCalendarSourceTimelineViewModel.TabName"];
            Title = Translation.Current["AddExchangeCalendarSourceTimelineViewModel.TabName"];
            UpdateInterval = "900";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(AuthenticateAsync)
            {
                CanExecute = true
            };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Only editing starts authentication automatically; a new timeline waits for the user
            // to test the connection.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["DefaultCalendarName"]
                    : State.EditedTimeline.DisplayName;
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // For example, a 30-minute interval becomes "1800". Invariant culture keeps the
                // text free of locale separators.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                // Loads the stored token into the shared credentials so the refresh below can
                // reuse it.
                if (timeline.AccessToken != null)
                    _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                // The flag must be set before the call, because AuthenticateAsync reads it
                // synchronously before its first await. The command stays disabled until an
                // attempt fails.
                _isFirstLoad = true;
                AuthenticateAsync();
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await it, and every exception is caught here.
        /// Because of ConfigureAwait(false), the code after each await may run off the UI thread.
        /// For that reason, re-enabling the command is dispatched explicitly.
        /// </summary>
        private async void AuthenticateAsync()
        {
            try
            {
                Error = null;
                ConnectionStatusVisible = false;
                NoCalendarsSelectedMessageVisible = false;
                IsRefreshing = true;
                ShowCancelButton = true;
                // A fresh source is created for each attempt and kept in the field so OnCancel can
                // cancel it.
                _authCancelTokenSource = new CancellationTokenSource();
                await _office365Authentication.RefreshTokenSilentlyAsync(!_isFirstLoad, _authCancelTokenSource.Token).ConfigureAwait(false);
                // The calendar list is fetched only after the token refresh succeeds.
                await RefreshCalendarList().ConfigureAwait(false);
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                // On failure the calendar list is hidden, the error status is shown and the test
                // command is enabled again, so the user can retry.
                Error = ex;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                CalendarListVisible = false;
                Application.Current.Dispatcher.Invoke(() => CanTestConnection());
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a later cancel does nothing once the attempt has ended.
                _authCancelTokenSource = null;
                // A retry with the test command signs in interactively.
                _isFirstLoad = false;
            }
        }

        /// <summary>
        /// The timeline is null for a new timeline, and then nothing is pre-checked. For example,
        /// saved ids {a, c} with fetched calendars a, b, c leaves a and c checked.
        /// </summary>
        private async Task RefreshCalendarList()
        {
            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            CalendarList = await _office365CalendarService.GetCalendarViewModelItems();
            if (timeline != null && timeline.SelectedCalendars != null)
                CalendarList.Each(c =>
                {
                    if (timeline.SelectedCalendars.Contains(c.Id))
                        c.IsChecked = true;
                });
            CalendarListVisible = true;
        }

        private int GetTimelineColor()
        {
            // An edited timeline keeps its own color. A new one gets an RGB color built from
            // constants 12, 13 and 14.
            if (State.EditedTimeline != null)
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            return ColorHelper.RgbValuesToColor((byte)Constants.GetInt(12), (byte)Constants.GetInt(13), (byte)Constants.GetInt(14));
        }

        private bool AddTimeline()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                // A new timeline comes from the factory and gets its source type set here. An
                // edited one is modified in place.
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "ExchangeCalendar");
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["DefaultCalendarName"] : Title;
                // Empty text falls back to 900 seconds. Other text is parsed directly; non-integer
                // text has already been replaced by CanMoveToNextPage.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 900 : int.Parse(UpdateInterval));
                timeline.Color = GetTimelineColor();
                timeline.Properties.TryRemove("AccountKey", out _);
                timeline.Properties.TryRemove("AccessToken", out _);

                // Copies the shared credentials as they stand after authentication. The token
                // cache bytes are widened one by one to ints, so byte 255 becomes 255.
                timeline.AccessToken = _credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
                timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
                if (_credentials.SerializedTokenCache != null)
                    timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(t => (int)t).ToArray();

                timeline.SourceAddress = "";
                // The calendar check runs after the other fields are written. An edited timeline
                // therefore already carries the new values even when this returns false.
                var selectedCalendars = CalendarList.Where(c => c.IsChecked).ToArray();
                if (!selectedCalendars.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["Error.NoCalendarSelectedTitle"],
                        Translation.Current["Error.NoCalendarSelected"],
                        MessageButtons.Ok);
                    // This flag lets CanMoveToNextPage keep the connection status hidden when the
                    // only problem is the empty selection.
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }
                NoCalendarsSelectedMessageVisible = false;
                timeline.SelectedCalendars = selectedCalendars.Select(c => c.Id).ToArray();
                // The same null check as above decides between adding and updating, so a new
                // timeline is added exactly once per successful save.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while building the timeline is shown as a failed connection with
                // its error.
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }
        }

        /// <summary>
        /// This is the only page, so there is no next page and the finish step saves the timeline.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while authentication is in progress. It cancels the token, disposes the source
        /// and closes the wizard with Cancel.
        /// </summary>
        protected override void OnCancel()
        {
            if (_authCancelTokenSource != null)
            {
                _authCancelTokenSource.Cancel();
                _authCancelTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        private bool CanTestConnection()
        {
            // The assignment expression enables the command and returns true.
            return TestConnectionCommand.CanExecute = true;
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Runs on a thread-pool task that invokes the body synchronously on the UI dispatcher.
            // The bound properties and the message box are therefore touched on the UI thread.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // Text such as "15m" fails TryParse and is reset to "900", which keeps the
                // int.Parse in AddTimeline from throwing.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    UpdateInterval = "900";

                if (AddTimeline())
                    return true;
                // Shows the connection status for every failure except an empty calendar
                // selection, which already has its own message.
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                return false;
            }));
        }
    }
}
