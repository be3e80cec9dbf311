using System;
using System.Collections.Generic;
using System.Text.Json;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The user's calendar events, read with the credentials' current access token.
/// </summary>
public class Office365EventsFetcher
{
    private readonly Office365Credentials _credentials;
    private readonly Func<Group> _groupFactory;
    private readonly Func<Activity> _activityFactory;

    public Office365EventsFetcher(Office365Credentials credentials, Func<Group> groupFactory, Func<Activity> activityFactory)
    {
        _credentials = credentials;
        _groupFactory = groupFactory;
        _activityFactory = activityFactory;
    }

    /// <summary>
    /// Every event, all pages, as an activity in the main group, in local time; all-day events
    /// keep their dates as local midnights and are inactive, as the importer makes them.
    /// </summary>
    public IEnumerable<Activity> Activities
    {
        get
        {
            var group = _groupFactory().SetupMainGroup();
            foreach (var element in DataAccessApi.GetPages(_credentials.AccessToken, "me/events").ToBlockingEnumerable())
            {
                var calItem = element.Deserialize<CalendarItem>(DataAccessApi.JsonOptions);
                var activity = calItem.ToActivity(_activityFactory, group);
                activity.StartTime = calItem.IsAllDay ? calItem.Start.DateTime : calItem.Start.ToTimeZone(TimeZoneInfo.Local);
                activity.EndTime = calItem.IsAllDay ? calItem.End.DateTime : calItem.End.ToTimeZone(TimeZoneInfo.Local);
                activity.IsActive = !calItem.IsAllDay;
                yield return activity;
            }
        }
    }
}
