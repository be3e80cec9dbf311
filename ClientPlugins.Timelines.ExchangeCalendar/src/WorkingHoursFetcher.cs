/*
 * Reads the mailbox working hours from Graph once, on first need, and keeps them for every later
 * call. Find builds up a sorted set of working dates, so duplicates collapse and output comes in
 * date order. GetTimesNotFoundInActivities then yields one working-hours activity for each
 * recorded date that no given activity covers. Find must therefore run before it, or it yields
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The user's working hours (mailbox settings): records the working days that times fall on and
/// gives an entry for each such day's working hours that no activity covers.
/// </summary>
public class WorkingHoursFetcher
{
    private readonly Office365Credentials _credentials;
    private readonly Func<Group> _groupFactory;
    private readonly Func<Activity> _activityFactory;
    private readonly SortedSet<DateOnly> _workingDays = new();
    private (DayOfWeek[] Days, TimeOnly Start, TimeOnly End, TimeZoneInfo TimeZone)? _workingHours;

    public WorkingHoursFetcher(Office365Credentials credentials, Func<Group> groupFactory, Func<Activity> activityFactory)
    {
        _credentials = credentials;
        _groupFactory = groupFactory;
        _activityFactory = activityFactory;
    }

    /// <summary>
    /// Records the day of the time, by its own clock, when it is a working day.
    /// </summary>
    public void Find(DateTimeOffset time)
    {
        // The offset's own clock picks the date, not the machine's: 23:30 at +02:00 counts on that
        // day even where the machine's day has already moved on.
        var day = DateOnly.FromDateTime(time.DateTime);
        if (GetWorkingHours().Days.Contains(day.DayOfWeek))
        {
            _workingDays.Add(day);
        }
    }

    /// <summary>
    /// For each recorded working day, one activity spanning its working hours, unless an activity
    /// already covers them.
    /// </summary>
    public IEnumerable<Activity> GetTimesNotFoundInActivities(IEnumerable<Activity> activities)
    {
        // With no recorded day this stops here, before the mailbox settings are requested.
        if (_workingDays.Count == 0)
        {
            yield break;
        }

        var workingHours = GetWorkingHours();
        var group = _groupFactory();
        group.DisplayName = "Working hours";
        group.DisplayKey = group.DisplayName;
        group.SourceId = "WorkingHours";
        foreach (var day in _workingDays)
        {
            var start = At(day, workingHours.Start, workingHours.TimeZone);
            var end = At(day, workingHours.End, workingHours.TimeZone);
            // Only an activity spanning the whole working period suppresses the day; a partial
            // overlap still yields the full span.
            if (activities.Any(a => a.StartTime <= start && a.EndTime >= end))
            {
                continue;
            }

            var activity = _activityFactory();
            // The date in the source id keeps each day's entry distinct.
            activity.SourceId = "WorkingHours::" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            activity.DisplayName = group.DisplayName;
            activity.Group = group;
            activity.StartTime = start;
            activity.EndTime = end;
            yield return activity;
        }
    }

    private static DateTimeOffset At(DateOnly day, TimeOnly time, TimeZoneInfo timeZone)
    {
        var wallClock = day.ToDateTime(time);
        // The offset is the zone's offset at that wall-clock time, so 09:00 in a zone at +01:00
        // becomes 09:00+01:00.
        return new DateTimeOffset(wallClock, timeZone.GetUtcOffset(wallClock));
    }

    private (DayOfWeek[] Days, TimeOnly Start, TimeOnly End, TimeZoneInfo TimeZone) GetWorkingHours()
    {
        if (_workingHours == null)
        {
            // This blocks until the request finishes. A failed request or a missing property
            // throws and leaves the cache empty, so the next call tries again.
            var workingHours = DataAccessApi.GetJson(_credentials.AccessToken, "me/mailboxSettings").GetAwaiter().GetResult().GetProperty("workingHours");
            // Day names are parsed ignoring case, so "monday" gives DayOfWeek.Monday.
            _workingHours = (
                workingHours.GetProperty("daysOfWeek").EnumerateArray().Select(d => Enum.Parse<DayOfWeek>(d.GetString(), true)).ToArray(),
                TimeOnly.Parse(workingHours.GetProperty("startTime").GetString(), CultureInfo.InvariantCulture),
                TimeOnly.Parse(workingHours.GetProperty("endTime").GetString(), CultureInfo.InvariantCulture),
                TimeZoneInfo.FindSystemTimeZoneById(workingHours.GetProperty("timeZone").GetProperty("name").GetString()));
        }

        return _workingHours.Value;
    }
}
