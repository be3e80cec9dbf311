using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
        this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // Settings are read once per call, so every day in the range uses the same day start shift
        // even if settings change while the sequence is being enumerated.
        var snapshot = globalAppSettings.GetSnapshot();
        var dayStartShift = snapshot.GetDayStartShift();
        
        // Walks days from endDate down to startDate, so the newest day comes first; if startDate
        // is after endDate nothing is yielded.
        for (var date = endDate; date >= startDate; date--)
        {
            var localTimeline = (GoogleCalendarTimeline) timeline;
            // Each day is fetched separately between its shifted start and end, and its events are
            // sorted by end time, latest first.
            foreach (var activity in googleCalendarImporter.GetEvents(localTimeline.TimelineKey, () => timelineEntityFactory.Create<Group>(timeline),
                         () => timelineEntityFactory.Create<Activity>(timeline), localTimeline.CalendarsToShow, date.AsStartDateTime((TimeSpan) dayStartShift), date.AsEndDateTime((TimeSpan) dayStartShift))
                     .OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
