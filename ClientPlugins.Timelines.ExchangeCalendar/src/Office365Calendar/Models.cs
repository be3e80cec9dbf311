using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365Calendar
    {
        public string Id { get; set; }

        public string Name { get; set; }

        private string _color;

        /// <summary>
        /// "#rrggbb", or null when the calendar has no colour of its own (Graph sends it empty).
        /// </summary>
        [JsonPropertyName("hexColor")]
        public string Color
        {
            get => _color;
            set => _color = string.IsNullOrEmpty(value) ? null : value;
        }

        [JsonPropertyName("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public Location Location { get; set; }

        public List<string> Categories { get; set; }

        public bool IsAllDay { get; set; }

        public DateTimeTimeZone Start { get; set; }

        public DateTimeTimeZone End { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A wall-clock time in a named zone, as Graph writes event times.
    /// </summary>
    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }

        public string TimeZone { get; set; }

        /// <summary>
        /// DateTime is reset to Unspecified because ConvertTime throws for a Local or Utc Kind that
        /// disagrees with the source zone. FindSystemTimeZoneById throws for an unknown zone id.
        /// Example: 09:00 in a zone at UTC+1, converted to UTC, gives 08:00.
        /// </summary>
        public DateTime ToTimeZone(TimeZoneInfo timeZone) =>
            TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(DateTime, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(TimeZone), timeZone);
    }

    public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);

    public class CalendarWithItems
    {
        public CalendarWithItems(Office365Calendar calendar, CalendarItem[] items)
        {
            Calendar = calendar;
            Items = items;
        }

        public Office365Calendar Calendar { get; }

        public CalendarItem[] Items { get; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }
}
