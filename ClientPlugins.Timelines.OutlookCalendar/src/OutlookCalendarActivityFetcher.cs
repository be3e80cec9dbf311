/*
 * Yields Outlook calendar activities for a timeline over a range of day numbers, newest first.
 * Each day is turned into a start and end time using the day start shift from a settings snapshot.
 * The importer is then queried for that window, with factories that create groups and activities
 * bound to the timeline. Each day's results are sorted by end time, latest first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // This is read once, when enumeration first runs, so every day in the range uses the
            // same shift.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // Counting down from endDate makes the output run from the latest day back; if
            // startDate exceeds endDate nothing is yielded.
            for (var day = endDate; day >= startDate; day--)
            {
                var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(day, dayStartShift), dayStartShift);

                // Sorting each day by end time, together with the descending day loop, keeps the
                // whole sequence newest first.
                foreach (var activity in events.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
