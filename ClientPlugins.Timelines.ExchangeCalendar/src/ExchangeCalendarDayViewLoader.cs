/*
 * Day-view loader for the calendar timeline that completes without loading any data. Each
 * requested timeline is mapped to a null result, and the callback receives a null exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory                        _timelineEntityFactory;
    private readonly Office365Credentials                          _credentials;
    private readonly Office365CalendarService                      _office365CalendarService;
    private readonly IPE                                           _iIpe;
    private readonly GlobalAppSettings                             _globalAppSettings;
    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, 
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
    /// Returns at once, and onLoadComplete runs later on a work item queued through ThreadHelper,
    /// so callers cannot expect it on the calling thread.
    /// </summary>
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // Keys come from the input dictionary, so the result holds exactly one null entry per
        // timeline and is empty when no timelines are passed.
        ThreadHelper.QueueUserWorkItem(() => onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), null));
    }
}
