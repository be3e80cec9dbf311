/*
 * Yields calendar activities for a timeline, built from Office 365 events and working-hours
 * entries through the timeline's entity factory. Events come first, sorted by end time, and each
 * one's start and end go to the working-hours fetcher. The working-hours items returned for that
 * list follow. Nothing is fetched until a caller iterates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory                        _timelineEntityFactory;
    private readonly Office365Credentials                          _credentials;
    private readonly Office365CalendarService                      _office365CalendarService;
    private readonly IPE                                           _iIpe;
    private readonly GlobalAppSettings                             _globalAppSettings;
    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, 
        Office365Credentials credentials, 
        Office365CalendarService office365CalendarService, 
        IPE iIpe, 
        GlobalAppSettings globalAppSettings
        )
    {
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _office365CalendarService = office365CalendarService;
        _iIpe = iIpe;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// This is an iterator method, so the body runs only as the caller enumerates, and each new
    /// enumeration builds new fetchers and fetches again.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
                         DefaultNodeBehavior defaultNodeBehavior)
    {
        // The fetchers get factories rather than instances, so each group or activity they create
        // is a new entity bound to this timeline.
        var groupFactory = () => _timelineEntityFactory.Create<Group>(timeline);
        var activityFactory = () => _timelineEntityFactory.Create<Activity>(timeline);

        var eventsFetcher = new Office365EventsFetcher(_credentials, groupFactory, activityFactory);

        var workingHoursFetcher = new WorkingHoursFetcher(_credentials, groupFactory, activityFactory);
        // ToList materializes the sorted events once, so the same list is walked below and then
        // passed to GetTimesNotFoundInActivities without a second fetch.
        var result = (from a in eventsFetcher.Activities orderby a.EndTime select a).ToList();
        var shift = DayStartShift.GetInstance(_globalAppSettings).DayStartShift(TimeSpan.FromDays(1));
        foreach (var data in result)
        {
            // Both endpoints are converted with ToOffset using the day-start shift before Find
            // sees them.
            workingHoursFetcher.Find(data.StartTime.ToOffset(shift));
            workingHoursFetcher.Find(data.EndTime.ToOffset(shift));

            yield return data;
        }

        // Runs only after every event has been yielded and passed through Find, and receives the
        // complete sorted list.
        foreach (var item in workingHoursFetcher.GetTimesNotFoundInActivities(result))
        {
            yield return item;
        }
    }
}
