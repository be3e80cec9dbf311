/*
 * Lists a Google Calendar timeline's activities one day at a time, newest day first, with each
 * day's events sorted by end time descending. Events come from GoogleCalendarImporter, which
 * receives factories that create Group and Activity entities bound to the timeline, so the
 * importer builds the entities itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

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
        // Enumerate is an iterator, so the snapshot is read when enumeration starts, not when the
        // method is called.
        var snapshot = globalAppSettings.GetSnapshot();
        var dayStartShift = snapshot.GetDayStartShift();
        
        // Walks dates backwards: startDate 5 and endDate 7 query days 7, 6 and 5. If startDate
        // exceeds endDate, nothing is yielded.
        for (var date = endDate; date >= startDate; date--)
        {
            // A timeline of any other type makes this cast throw.
            var localTimeline = (GoogleCalendarTimeline) timeline;
            foreach (var activity in googleCalendarImporter.GetEvents(localTimeline.TimelineKey, () => timelineEntityFactory.Create<Group>(timeline),
                         () => timelineEntityFactory.Create<Activity>(timeline), localTimeline.CalendarsToShow, date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift))
                     .OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
