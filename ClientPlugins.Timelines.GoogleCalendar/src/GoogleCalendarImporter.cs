/*
 * Converts the calendars and events returned by GoogleCalendarService into ManicTime activities
 * for one timeline. Each calendar becomes a Group made by the caller's factory, and each of its
 * timed events in the requested range becomes an Activity in that group. The fetch is waited on
 * synchronously, and the result is one flat array with times clipped to the from/to window.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }
        
        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity,
            string[] calendarIds, DateTime from, DateTime to)
        {
            // Waits on the task's Result, so GetEvents blocks until the fetch finishes, and a
            // failed fetch throws here instead of returning an empty array.
            return _googleCalendarService
                .GetCalendarEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(g =>
                {
                    var group = createGroup();
                    group.Color = g.Color;
                    group.SourceId = g.Id;
                    group.DisplayName = g.Title;
                    group.DisplayKey = group.DisplayName;
                    
                    // A new settings snapshot is read for each calendar, and its day-start shift
                    // is used to turn from and to into start dates for the range filter below.
                    var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

                    // Drops all-day events and any event whose start is not before its end. An
                    // event is kept only if its start falls between the shifted start dates of
                    // from and to, bounds included.
                    return g.CalendarEvents
                        .Where(s => !s.IsAllDay && s.StartTime < s.EndTime)
                        .Where(s => s.StartTime.DateTime.FromUnshiftedDateTime() >= from.AsStartDate(dayStartShift)
                                    && s.StartTime.DateTime.FromUnshiftedDateTime() <= to.AsStartDate(dayStartShift))
                        .Select(a =>
                        {
                            var activity = createActivity();
                            // The group id prefix keeps ids unique across calendars: group 5 with
                            // event abc gives "5::abc".
                            activity.SourceId = $"{group.GroupId}::{a.Id}";
                            activity.DisplayName = a.Summary + (string.IsNullOrEmpty(a.Location) ? "" : $" ({a.Location})");
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(a.Description);
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(a.Description);
                            activity.Group = group;

                            if (!a.IsAllDay)
                            {
                                // Clips the event to the window. With to = 17:00, an event from
                                // 09:00 to 18:00 ends at 17:00.
                                activity.StartTime = a.StartTime.DateTime < from ? from : a.StartTime.DateTime;
                                activity.EndTime = a.EndTime.DateTime > to ? to : a.EndTime.DateTime;
                            }
                            else
                            {
                                activity.StartTime = from;
                                activity.IsActive = true;
                                activity.EndTime = to;
                            }

                            return activity;
                        });
                })
                .ToArray();
        }
    }
}
