/*
 * Turns calendar events into timeline activities for one date range, read either from an Exchange
 * account with stored credentials or from Office 365 with an access token. GetEvents picks the
 * source, fetches one day past the range, and hands the items to the converter for that source.
 * Each converter builds groups through the supplied factory, drops all-day items that do not start
 * on the shifted first day, and sets times on the remaining items before returning them as an
 * array. ToActivity and the two group setup helpers fill in names, colours and source ids for the
 * Office 365 path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using CalendarItem = ManicTime.Office365Calendar.Models.CalendarItem;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            // Stored credentials win over an access token: when both Username and Password
            // properties exist, the legacy Exchange web service is used even if a token is also
            // set.
            if (timeline.Properties.TryGetValue("Username", out var username) && timeline.Properties.TryGetValue("Password", out var password))
            {
                // The stored password goes through the decrypt callback first; the request reaches
                // one day past to, and the converter filters that extra day back out.
                var calendar = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword((string)password), from.AddDays(0),
                    to.AddDays(1));

                return ConvertExchangeCalendarItemsToActivities(getNewActivity, getNewGroup, calendar.ToArray(), from, to, dayStartShift);
            }

            if (timeline.AccessToken != null)
            {
                // Blocks on the asynchronous enumeration through Result, so this call waits until
                // every selected calendar has been read.
                var allCalendarItems =
                    office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(0), to.AddDays(1), timeline).ToArrayAsync().Result;

                // The mailbox time zone setting is passed on to the converter, which resolves it
                // to a system time zone for GetTimes.
                var timezoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;

                // With no calendars selected, items go into the main group instead of groups named
                // after their calendars.
                return ConvertOfficeCalendarItemsToActivities(getNewActivity, getNewGroup, allCalendarItems, from, to, dayStartShift, timezoneSetting, timeline.SelectedCalendars.IsNullOrEmpty());
            }

            throw new Exception("Unknown authentication type");
        }

        private static Activity[] ConvertOfficeCalendarItemsToActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timeZone, bool isCalendarSelectionEmpty)
        {
            // Throws TimeZoneNotFoundException if the setting's id names no time zone known to
            // this machine.
            var localTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);

            var result = new List<Activity>();

            foreach (var calendar in calendarItems)
            {
                // Each calendar gets a fresh group object; with an empty selection every one is
                // set up as the same main group, otherwise the calendar's name and colour are
                // used.
                var group = isCalendarSelectionEmpty ? getNewGroup().SetupMainGroup() : getNewGroup().SetupGroup(calendar.Calendar.Name, calendar.Calendar.Color);

                foreach (var calItem in calendar.Items)
                {
                    // An all-day item is kept only if its start equals from after the day start
                    // shift, so all-day items are matched against the first day of the range only.
                    if (calItem.IsAllDay && from.GetShiftedTime(dayStartShift) != calItem.Start.DateTime)
                    {
                        continue;
                    }

                    var startEnd = CalendarItemService.GetTimes(calItem, localTimeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                    // Timed items for which GetTimes returns null are skipped; all-day items do
                    // not use its result.
                    if (!calItem.IsAllDay && startEnd == null) continue;

                    var activity = calItem.ToActivity(getNewActivity, group);

                    // All-day items cover the whole requested range and are marked inactive.
                    if (calItem.IsAllDay)
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        activity.StartTime = startEnd.StartTime;
                        activity.EndTime = startEnd.EndTime;
                    }

                    result.Add(activity);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Display name example: subject Sync, location Room 4 and categories Work and Team give
        /// "Sync (Room 4) [Work // Team]"; an empty location or category list adds nothing.
        /// </summary>
        internal static Activity ToActivity(this CalendarItem calItem, Func<Activity> getNewActivity, Group group)
        {
            var activity = getNewActivity();
            activity.SourceId = calItem.Id;
            activity.DisplayName = calItem.Subject + (!string.IsNullOrEmpty(calItem.Location?.DisplayName) ? $" ({calItem.Location.DisplayName})" : "")
                                       + (calItem.Categories != null && calItem.Categories.Count > 0 ? $" [{string.Join(" // ", calItem.Categories)}]" : "");
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calItem.Subject);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calItem.Subject);
            activity.Group = group;
            return activity;
        }

        /// <summary>
        /// Fixed name, key and source id, so every main group built here refers to the same group;
        /// the colour is mid grey.
        /// </summary>
        internal static Group SetupMainGroup(this Group group)
        {
            group.DisplayName = "ExchangeCalendar";
            group.DisplayKey = group.DisplayName;
            group.SourceId = "ExchangeCalendar";
            group.Color = ColorHelper.RgbValuesToColor(128, 128, 128);
            return group;
        }

        /// <summary>
        /// The calendar name doubles as display key and source id, so calendars with the same name
        /// share a source id; a missing colour falls back to the main group's grey.
        /// </summary>
        private static Group SetupGroup(this Group group, string name, string color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(128, 128, 128);
            group.SourceId = name;
            return group;
        }

        /// <summary>
        /// Legacy Exchange path: all items share one group, built inline with the same values
        /// SetupMainGroup sets.
        /// </summary>
        private static Activity[] ConvertExchangeCalendarItemsToActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var group = getNewGroup();
            group.DisplayName = "ExchangeCalendar";
            group.DisplayKey = group.DisplayName;
            group.SourceId = "ExchangeCalendar";
            group.Color = ColorHelper.RgbValuesToColor(128, 128, 128);

            var result = new List<Activity>();

            foreach (var item in calendarItems)
            {
                if (item.IsAllDayEvent)
                {
                    // The item start is converted to local time before being compared with the
                    // shifted from.
                    if (from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime()) continue;
                }
                // A timed item of the extra fetched day starts at or after "to" and lies outside the
                // range.
                else if (item.Start.ToLocalTime() >= to) continue;

                var activity = getNewActivity();
                activity.SourceId = item.ItemId.Id;
                activity.DisplayName = item.Subject + (!string.IsNullOrEmpty(item.Location) ? $" ({item.Location})" : "")
                                                    + (item.Categories != null && item.Categories.Length > 0 ? $" [{string.Join(" // ", item.Categories)}]" : "");
                activity.Group = group;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(item.Subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(item.Subject);

                if (item.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed items are clipped to the range: an item from 8:00 to 10:00 with from
                    // at 9:00 gets start 9:00 and end 10:00.
                    activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                    activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
                }

                result.Add(activity);
            }

            return result.ToArray();
        }
    }
}
