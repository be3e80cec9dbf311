// Stand-in for the host's day start shift: a day may start later than midnight (the setting
// DayStartShift, e.g. "04:00"). Days are numbered as DateOnly.DayNumber.
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class WindowsDayStartShiftHelper
    {
        private const string DayStartShiftKey = "DayStartShift";

        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<string>(DayStartShiftKey) is { } text ? TimeSpan.Parse(text, System.Globalization.CultureInfo.InvariantCulture) : TimeSpan.Zero;

        /// <summary>The local time the day starts.</summary>
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local) + dayStartShift;

        /// <summary>The time the next day starts.</summary>
        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => AsStartDateTime(day + 1, dayStartShift);

        /// <summary>The day a time falls on.</summary>
        public static int AsStartDate(this DateTime time, TimeSpan dayStartShift) => FromUnshiftedDateTime(time - dayStartShift);

        /// <summary>The calendar day of a time, not shifted.</summary>
        public static int FromUnshiftedDateTime(this DateTime time) => DateOnly.FromDateTime(time).DayNumber;

        /// <summary>The time moved back by the shift, so a shifted day's start becomes its midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    using Finkit.ManicTime.Shared.DayStartShifting;

    public static class DayStartShift
    {
        public static IDayStartShift GetInstance(GlobalAppSettings settings) => new ConfiguredDayStartShift(settings.GetSnapshot().GetDayStartShift());
    }

    public interface IDayStartShift
    {
        TimeSpan DayStartShift(TimeSpan dayLength);
    }

    internal class ConfiguredDayStartShift(TimeSpan shift) : IDayStartShift
    {
        /// <summary>
        /// The UTC offset at which a day of this length starts at the configured time of this
        /// machine's (standard) local time: its offset less the shift, kept above half a day back.
        /// </summary>
        public TimeSpan DayStartShift(TimeSpan dayLength)
        {
            var offset = TimeZoneInfo.Local.BaseUtcOffset - shift;
            while (offset <= -dayLength / 2)
            {
                offset += dayLength;
            }
            return offset;
        }
    }
}
