using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Reads the signed-in user's calendars from Microsoft Graph, with the access token as bearer.
    /// </summary>
    public class DataAccessApi
    {
        private static readonly HttpClient HttpClient = new();

        internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Graph's base address; the environment variable points it elsewhere.
        /// </summary>
        private static Uri BaseAddress => new(Environment.GetEnvironmentVariable("GRAPH_API_URL") ?? "https://graph.microsoft.com/v1.0/");

        public async Task<Models.Office365Calendar[]> GetCalendars(string accessToken)
        {
            return await GetPages(accessToken, "me/calendars")
                .Select(c => c.Deserialize<Models.Office365Calendar>(JsonOptions))
                .ToArrayAsync();
        }

        /// <summary>
        /// The calendar's events in [from, to] (local times), recurring events as their occurrences.
        /// </summary>
        public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            return GetPages(accessToken, $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                                         $"?startDateTime={Uri.EscapeDataString(ToIso8601(from))}&endDateTime={Uri.EscapeDataString(ToIso8601(to))}")
                .Select(e => e.Deserialize<CalendarItem>(JsonOptions));
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            var timeZone = await GetJson(accessToken, "me/mailboxSettings/timeZone");
            return new Office365TimeZone { TimeZone = timeZone.GetProperty("value").GetString() };
        }

        internal static async Task<JsonElement> GetJson(string accessToken, string relativeUri)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseAddress, relativeUri));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)).RootElement;
        }

        /// <summary>
        /// Every item of a collection, following the next-page links.
        /// </summary>
        internal static async IAsyncEnumerable<JsonElement> GetPages(string accessToken, string relativeUri)
        {
            for (var page = await GetJson(accessToken, relativeUri).ConfigureAwait(false);;
                 page = await GetJson(accessToken, page.GetProperty("@odata.nextLink").GetString()).ConfigureAwait(false))
            {
                foreach (var item in page.GetProperty("value").EnumerateArray())
                {
                    yield return item;
                }

                if (!page.TryGetProperty("@odata.nextLink", out _))
                {
                    yield break;
                }
            }
        }

        private static string ToIso8601(DateTime time) => new DateTimeOffset(time).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end in the given zone, clipped to [from, to]; null when the item lies
        /// outside.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo localTimeZone, DateTime from, DateTime to)
        {
            var start = item.Start.ToTimeZone(localTimeZone);
            var end = item.End.ToTimeZone(localTimeZone);
            if (end <= from || start >= to)
            {
                return null;
            }

            return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
        }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>
        /// The colour a calendar without its own colour is shown in.
        /// </summary>
        public static int Get() => ColorHelper.RgbValuesToColor(0x00, 0x78, 0xD4);
    }

    public static class ColorExtensions
    {
        public static int ToArgb(this string hexColor) => ColorHelper.ToRgb(hexColor);
    }
}
