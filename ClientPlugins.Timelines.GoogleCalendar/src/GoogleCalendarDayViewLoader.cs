/*
 * Loads Google Calendar events for the day view off the calling path and reports each timeline
 * separately through the completion callback. Each result pairs the importer's events with an
 * empty folder list. A failing timeline is reported with a null result and its exception, while
 * the rest still load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(
        Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, object> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // BeginLoad returns right after queueing, so callers see results only through
        // onLoadComplete.
        ThreadHelper.QueueUserWorkItem(GetDayViewLoadResultsInParallel);
        return;

        void GetDayViewLoadResultsInParallel()
        {
            try
            {
                // Timelines are loaded one after another, and each one produces its own
                // onLoadComplete call with a one-entry dictionary.
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // ToDictionary runs the value lambda immediately, so an exception from the
                        // cast or from GetEvents is raised here and caught below.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(
                            _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline) a).TimelineKey,
                                () => _timelineEntityFactory.Create<Group>(timeline),
                                () => _timelineEntityFactory.Create<Activity>(timeline),
                                ((GoogleCalendarTimeline) a).CalendarsToShow, fromLocalTime, toLocalTime),
                            new Folder[0], null)), null);
                    }
                    catch (Exception ex)
                    {
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult) null), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached if enumerating the keys fails or if onLoadComplete throws from the inner
                // catch. Every timeline is then reported with a null result and the same
                // exception, including timelines already reported.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null), ex);
            }
        }
    }
}
