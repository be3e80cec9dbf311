/*
 * Wizard page model for choosing Outlook calendar folders and creating or editing a calendar
 * timeline from them. When the view loads, OnViewLoaded reads every calendar folder into
 * OutlookCalendars and, when editing, checks the folders and restores the settings already stored
 * on the edited timeline. The page is the last one, so CanMoveToNextPage does the finishing work.
 * On the UI dispatcher, HasCheckedCalendars fixes the interval text, and HasCheckedCalendarsInner
 * turns the checked folders into OutlookCalendar entries. CreateTimeline then fills a new or
 * existing timeline and imports its events, and the result is added to or updated in the wizard
 * State.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory timelineFactory;
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;
    /// <summary>
    /// Interval in whole seconds, kept as text for binding; CreateTimeline converts it with
    /// TimeSpan.FromSeconds, so "30" becomes 30 seconds.
    /// </summary>
    private string updateInterval;
    private string title;
    /// <summary>
    /// Stays null until OnViewLoaded has read the calendar folders.
    /// </summary>
    private List<OutlookCalendarModelItem> outlookCalendars;
    private bool connectionStatusVisible;
    /// <summary>
    /// Holds the exception thrown while building the timeline, so the view can show it next to the
    /// connection status.
    /// </summary>
    private Exception error;
    private bool useCategories;

    public AddOutlookCalendarSourceTimelineViewModel(
        ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineFactory = timelineFactory;
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
        this.Name = Translation.Current["OutlookCalendar_CommonTimelineName"];
        this.Title = Translation.Current["OutlookCalendar_CommonTimelineName"];
        // Default of 30 seconds, also used whenever the entered text is not an integer.
        this.UpdateInterval = "30";
        this.HelpTopic = WebTopics.HelpAddOutlookTimeline;
        this.UseCategories = true;
    }

    public string UpdateInterval
    {
        get => this.updateInterval;

        set
        {
            // Each setter raises PropertyChanged only when the value really differs, so
            // re-assigning the same value causes no extra binding updates.
            if (this.updateInterval == value)
            {
                return;
            }

            this.updateInterval = value;
            this.OnPropertyChanged(nameof(this.UpdateInterval));
        }
    }

    public string Title
    {
        get => this.title;

        set
        {
            if (this.title == value)
            {
                return;
            }

            this.title = value;
            this.OnPropertyChanged(nameof(this.Title));
        }
    }

    public List<OutlookCalendarModelItem> OutlookCalendars
    {
        get => this.outlookCalendars;

        set
        {
            // Reference comparison: changing IsChecked on an item inside the list raises nothing
            // here.
            if (this.outlookCalendars == value)
            {
                return;
            }

            this.outlookCalendars = value;
            this.OnPropertyChanged(nameof(this.OutlookCalendars));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => this.connectionStatusVisible;

        set
        {
            if (this.connectionStatusVisible == value)
            {
                return;
            }

            this.connectionStatusVisible = value;
            this.OnPropertyChanged(nameof(this.ConnectionStatusVisible));
        }
    }

    public Exception Error
    {
        get => this.error;

        set
        {
            if (this.error == value)
            {
                return;
            }

            this.error = value;
            this.OnPropertyChanged(nameof(this.Error));
        }
    }

    /// <summary>
    /// Computed and never notified by a setter, so OnViewLoaded raises its change by hand once the
    /// list is filled.
    /// </summary>
    public bool MultipleCalendars
        => this.OutlookCalendars != null && this.OutlookCalendars.Count > 1;

    public bool UseCategories
    {
        get => this.useCategories;
        set
        {
            if (this.useCategories == value)
            {
                return;
            }

            this.useCategories = value;
            this.OnPropertyChanged(nameof(this.UseCategories));
        }
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        try
        {
            // If reading the folders throws, the error is shown and the wizard closes with Cancel;
            // the remaining setup is skipped, leaving OutlookCalendars unset.
            this.OutlookCalendars = OutlookCalendarImporter
                .GetAllCalendarFolders()
                .Select(folder => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = folder
                })
                .ToList();
        }
        catch (Exception exception)
        {
            ViewHelper.ShowError(this.WindowHost, exception);
            this.OnCloseRequested(MessageButtons.Cancel);
            return;
        }

        // With only one folder available, it is checked in advance so the user can finish at once.
        if (this.OutlookCalendars.Count == 1)
        {
            this.OutlookCalendars[0].IsChecked = true;
        }

        if (this.State.EditedTimeline != null)
        {
            // Editing: a folder is checked when its Id equals the OutlookCalendarId of a calendar
            // stored on the edited timeline; this cast requires the edited timeline to be an
            // OutlookCalendarTimeline.
            this.OutlookCalendars
                .Where(outlookCalendarFolder => ((OutlookCalendarTimeline)this.State.EditedTimeline)
                    .OutlookCalendars
                    .Any(outlookCalendar => outlookCalendar.OutlookCalendarId == outlookCalendarFolder.OutlookCalendarFolder.Id))
                .Each(outlookCalendarFolder => outlookCalendarFolder.IsChecked = true);

            this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName)
                ? Translation.Current["OutlookCalendar_CommonTimelineName"]
                : this.State.EditedTimeline.DisplayName;

            // A whole number of seconds, for example 1800 for a 30 minute interval, gives integer
            // text that the later int parsing accepts.
            this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            this.UseCategories = ((OutlookCalendarTimeline)this.State.EditedTimeline).UseCategories;
        }

        // Raised after the list and any pre-checks are set, so views bound to MultipleCalendars
        // see the final count.
        this.OnPropertyChanged(nameof(this.MultipleCalendars));
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // The work reads and writes bound properties, so Dispatcher.Invoke runs it on the UI
        // thread while a pool thread waits; the task's result is HasCheckedCalendars' answer.
        return Task.Run(() => Application.Current.Dispatcher.Invoke(this.HasCheckedCalendars));
    }

    /// <summary>
    /// Retrieves the color of the specified calendar ID from the currently edited timeline.
    /// If the calendar is not found or no timeline is being edited, returns white.
    /// </summary>
    /// <param name="calendarId">The ID of the calendar whose color is to be retrieved.</param>
    /// <returns>The color of the calendar if found, or white otherwise.</returns>
    private int GetColor(string calendarId)
    {
        // Colours of calendars already stored on the edited timeline are kept; newly checked
        // calendars get white. SingleOrDefault throws if two stored entries share an id, and
        // HasCheckedCalendarsInner's catch turns that into Error.
        if (this.State.EditedTimeline != null)
        {
            var calendar = ((OutlookCalendarTimeline)this.State.EditedTimeline)
                .OutlookCalendars
                .SingleOrDefault(calendar => calendar.OutlookCalendarId == calendarId);

            if (calendar != null)
            {
                return calendar.Color;
            }
        }

        return ColorHelper.RgbValuesToColor(255, 255, 255);
    }

    /// <summary>
    /// Resets an invalid update interval, then adds or updates the timeline with the
    /// checked calendars. Shows the connection status when this does not succeed.
    /// </summary>
    /// <returns>True if the timeline was added or updated, false otherwise.</returns>
    private bool HasCheckedCalendars()
    {
        // For example "" or "abc" is replaced by "30" before CreateTimeline calls int.Parse on it.
        if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out _))
        {
            this.UpdateInterval = "30";
        }

        if (this.HasCheckedCalendarsInner())
        {
            return true;
        }
        else
        {
            // Also reached when nothing is checked, not only after an exception; in that case
            // Error keeps its previous value.
            this.ConnectionStatusVisible = true;
            return false;
        }
    }

    private bool HasCheckedCalendarsInner()
    {
        try
        {
            // ToList runs GetColor once for each checked folder, keeping the folder's name and id.
            var checkedCalendars = this.OutlookCalendars
                .Where(calendar => calendar.IsChecked)
                .Select(calendar => new OutlookCalendar
                {
                    Name = calendar.OutlookCalendarFolder.Name,
                    OutlookCalendarId = calendar.OutlookCalendarFolder.Id,
                    Color = this.GetColor(calendar.OutlookCalendarFolder.Id)
                })
                .ToList();

            // No checked folder means no timeline is built and the page cannot finish.
            if (checkedCalendars.Count() == 0)
            {
                return false;
            }

            // CreateTimeline also imports events, so failures while reading calendar data land in
            // the catch below as well.
            var timeline = this.CreateTimeline(checkedCalendars);

            // A new timeline is added; an edited one, which CreateTimeline changed in place, is
            // passed back as an update.
            if (this.State.EditedTimeline == null)
            {
                this.State.AddTimeline(timeline);
            }
            else
            {
                this.State.UpdateTimeline(timeline);
            }

            return true;
        }
        catch (Exception exception)
        {
            this.Error = exception;
            return false;
        }
    }

    private OutlookCalendarTimeline CreateTimeline(List<OutlookCalendar> calendars)
    {
        OutlookCalendarTimeline timeline;

        if (this.State.EditedTimeline == null)
        {
            // New timelines come from the factory with the plugin's timeline type and source id;
            // SourceTypeName is only set here, so an edited timeline keeps its own.
            timeline = (OutlookCalendarTimeline)this.timelineFactory.Create(
                OutlookCalendarPlugin.TimelineTypeName,
                OutlookCalendarTimeline.OutlookCalendarSourceId);
            timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
        }
        else
        {
            timeline = (OutlookCalendarTimeline)this.State.EditedTimeline;
        }

        // An empty title falls back to the default translated name, matching the fallback used
        // when loading.
        timeline.DisplayName = !string.IsNullOrEmpty(this.Title)
            ? this.Title
            : Translation.Current["OutlookCalendar_CommonTimelineName"];

        // Through HasCheckedCalendars the text is already an integer, so int.Parse gets a valid
        // number here.
        timeline.UpdateInterval = TimeSpan.FromSeconds(
            string.IsNullOrEmpty(this.UpdateInterval) ? 30 : int.Parse(this.UpdateInterval));

        timeline.UseCategories = this.UseCategories;
        timeline.OutlookCalendars = calendars;
        timeline.SourceAddress = "";

        // Events for the chosen calendars are imported into the timeline through factories that
        // create Group and Activity entities owned by it. Both date arguments evaluate to today's
        // date, and the day-start shift comes from a snapshot of the global settings.
        OutlookCalendarImporter.GetEvents(
            calendars,
            this.UseCategories,
            () => this.timelineEntityFactory.Create<Group>(timeline),
            () => this.timelineEntityFactory.Create<Activity>(timeline),
            Clock.Now().Date,
            Clock.Now().AddDays(0).Date,
            this.globalAppSettings.GetSnapshot().GetDayStartShift());

        return timeline;
    }

    /// <summary>
    /// No following page exists, so finishing happens in CanMoveToNextPage.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;
}
