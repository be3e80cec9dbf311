using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Signs in to Google and reads calendars over the Calendar API with the token stored for a
    /// timeline key in the plugin's content folder.
    /// </summary>
    public class GoogleCalendarService
    {
        /// <summary>
        /// The Calendar API's base address; the environment variable points it elsewhere.
        /// </summary>
        private static Uri BaseAddress => new(Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API_URL") ?? "https://www.googleapis.com/calendar/v3/");

        private static readonly ClientSecrets Secrets = new()
        {
            ClientId = "000000000000-placeholder.apps.googleusercontent.com",
            ClientSecret = "placeholder"
        };

        private static readonly string[] Scopes = { "https://www.googleapis.com/auth/calendar.readonly" };

        /// <summary>
        /// One HttpClient is shared by all instances. Authorization is set on each request, never
        /// as a default header.
        /// </summary>
        private static readonly HttpClient HttpClient = new();

        private readonly FileDataStore _dataStore;
        private readonly GoogleAuthorizationCodeFlow _flow;

        public GoogleCalendarService(string contentDir)
        {
            // With true the folder is used as given, not placed under the user's application data
            // folder.
            _dataStore = new FileDataStore(contentDir, true);
            // The flow uses the same store as the sign-in broker, so the token the broker saves
            // under a key is the one LoadTokenAsync finds.
            _flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = Secrets,
                Scopes = Scopes,
                DataStore = _dataStore
            });
        }

        /// <summary>
        /// Signs in through the browser and keeps the token under the timeline key.
        /// </summary>
        public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // A token already stored under the key is reused. Only without one does the browser
            // sign-in open.
            return GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, Scopes, timelineKey, cancellationToken, _dataStore);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            return (await GetCalendars(timelineKey))
                .Select(c => new GoogleCalendarListItem { Id = c.GetProperty("id").GetString(), Name = c.GetProperty("summary").GetString() })
                .ToArray();
        }

        /// <summary>
        /// The chosen calendars with their events in [from, to], recurring events expanded.
        /// </summary>
        public async Task<GoogleCalendarWithEvents[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            var result = new List<GoogleCalendarWithEvents>();
            // Ids not in the calendar list give no entry. The result follows the calendar list's
            // order, not the order of calendarIds.
            foreach (var calendar in (await GetCalendars(timelineKey)).Where(c => calendarIds.Contains(c.GetProperty("id").GetString())))
            {
                var id = calendar.GetProperty("id").GetString();
                // singleEvents expands recurring events into instances, and the API accepts
                // orderBy=startTime only together with it. Calendar ids are escaped because
                // characters such as '@' or '#' would break the path.
                var events = await GetPages(timelineKey, $"calendars/{Uri.EscapeDataString(id)}/events?singleEvents=true&orderBy=startTime" +
                    $"&timeMin={Uri.EscapeDataString(ToRfc3339(from))}&timeMax={Uri.EscapeDataString(ToRfc3339(to))}");

                result.Add(new GoogleCalendarWithEvents
                {
                    Id = id,
                    Title = calendar.GetProperty("summary").GetString(),
                    Color = ToColor(calendar.TryGetProperty("backgroundColor", out var color) ? color.GetString() : null),
                    CalendarEvents = events.Select(ToEvent).ToArray()
                });
            }

            return result.ToArray();
        }

        private Task<JsonElement[]> GetCalendars(string timelineKey) => GetPages(timelineKey, "users/me/calendarList");

        /// <summary>
        /// Every item of a list, following the next-page tokens.
        /// </summary>
        private async Task<JsonElement[]> GetPages(string timelineKey, string relativeUri)
        {
            var items = new List<JsonElement>();
            string pageToken = null;
            do
            {
                // The token goes after "?" when the address has no query yet and after "&" when it
                // does. Events addresses already carry one.
                var page = await Get(timelineKey, relativeUri + (pageToken == null ? "" : (relativeUri.Contains('?') ? "&" : "?") + $"pageToken={Uri.EscapeDataString(pageToken)}"));
                items.AddRange(page.GetProperty("items").EnumerateArray());
                // Paging stops at the first page without nextPageToken.
                pageToken = page.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
            } while (pageToken != null);

            return items.ToArray();
        }

        private async Task<JsonElement> Get(string timelineKey, string relativeUri)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseAddress, relativeUri));
            // The token is fetched for every request, so a renewal in the middle of paging is
            // picked up.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessToken(timelineKey));
            using var response = await HttpClient.SendAsync(request);
            // A non-success status throws HttpRequestException; nothing here retries.
            response.EnsureSuccessStatusCode();
            // The document is not disposed. Its elements are returned and would become unreadable
            // once it was disposed.
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// The token stored for the key, renewed when it has expired.
        /// </summary>
        private async Task<string> GetAccessToken(string timelineKey)
        {
            // Nothing stored throws instead of opening the browser, so sign-in happens only
            // through GetCredentialsAsync.
            var token = await _flow.LoadTokenAsync(timelineKey, CancellationToken.None)
                        ?? throw new InvalidOperationException($"No Google sign-in is stored for timeline {timelineKey}.");
            // An expired token is refreshed here, and the flow writes the renewed token back to
            // the data store.
            return await new UserCredential(_flow, timelineKey, token).GetAccessTokenForRequestAsync();
        }

        /// <summary>
        /// An Unspecified DateTime is taken as local time. At UTC+02:00, 09:00 becomes
        /// "…T09:00:00+02:00".
        /// </summary>
        private static string ToRfc3339(DateTime time) => new DateTimeOffset(time).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

        /// <summary>
        /// Event times in local time; an all-day event's date starts at local midnight.
        /// </summary>
        private static GoogleCalendarEvent ToEvent(JsonElement item)
        {
            var start = item.GetProperty("start");
            return new GoogleCalendarEvent
            {
                Id = item.GetProperty("id").GetString(),
                Summary = item.TryGetProperty("summary", out var summary) ? summary.GetString() : null,
                Location = item.TryGetProperty("location", out var location) ? location.GetString() : null,
                Description = item.TryGetProperty("description", out var description) ? description.GetString() : null,
                IsAllDay = !start.TryGetProperty("dateTime", out _),
                StartTime = ToTime(start),
                EndTime = ToTime(item.GetProperty("end"))
            };
        }

        /// <summary>
        /// Timed values keep their own offset and are shifted to local time. A bare date parses to
        /// local midnight with the local offset.
        /// </summary>
        private static DateTimeOffset ToTime(JsonElement time) =>
            time.TryGetProperty("dateTime", out var dateTime)
                ? DateTimeOffset.Parse(dateTime.GetString(), CultureInfo.InvariantCulture).ToLocalTime()
                : new DateTimeOffset(DateTime.Parse(time.GetProperty("date").GetString(), CultureInfo.InvariantCulture));

        /// <summary>
        /// "#rrggbb" packed as the host packs colours; no colour gives gray.
        /// </summary>
        private static int ToColor(string hex) =>
            string.IsNullOrEmpty(hex) ? ColorHelper.RgbValuesToColor(128, 128, 128) : ColorHelper.ToRgb(hex);
    }

    public class GoogleCalendarListItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsChecked { get; set; }
    }

    public class GoogleCalendarWithEvents
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public int Color { get; set; }

        public GoogleCalendarEvent[] CalendarEvents { get; set; }
    }

    public class GoogleCalendarEvent
    {
        public string Id { get; set; }

        public string Summary { get; set; }

        public string Location { get; set; }

        public string Description { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }

        public bool IsAllDay { get; set; }
    }
}
