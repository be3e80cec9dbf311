// Stand-in for the Google Calendar API (v3): the calendar list and a calendar's events, from a
// JSON data file: { "token", "calendars": [ { "id", "summary", "backgroundColor", "events": [ event ] } ] },
// each event as the API writes it (start/end with dateTime or date), optionally with a
// "recurrence" of RRULE:FREQ=DAILY or WEEKLY with COUNT (and INTERVAL). A request with another
// bearer token than "token" gets 401.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Servers;

public static class GoogleCalendarApi
{
    public static WebApplication Start(string dataFile, string url = "http://127.0.0.1:0")
    {
        var data = StandInServer.ReadData(dataFile);
        var calendars = data["calendars"]!.AsArray();
        return StandInServer.Start(url, app =>
        {
            app.RequireBearerToken((string)data["token"]);
            app.MapGet("/users/me/calendarList", () => StandInServer.Json(new JsonObject
            {
                ["items"] = new JsonArray(calendars.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c!["id"]!.GetValue<string>(),
                    ["summary"] = c["summary"]!.GetValue<string>(),
                    ["backgroundColor"] = c["backgroundColor"]?.GetValue<string>()
                }).ToArray())
            }));
            app.MapGet("/calendars/{id}/events", (string id, string timeMin, string timeMax, bool? singleEvents, int? pageToken) =>
            {
                var calendar = calendars.FirstOrDefault(c => c!["id"]!.GetValue<string>() == id);
                if (calendar == null)
                {
                    return Results.NotFound();
                }

                var (min, max) = (DateTimeOffset.Parse(timeMin, CultureInfo.InvariantCulture), DateTimeOffset.Parse(timeMax, CultureInfo.InvariantCulture));
                var events = calendar["events"]!.AsArray()
                    .SelectMany(e => singleEvents == true ? Expand(e!) : [e!.DeepClone()])
                    .Where(e => Time(e["start"]!) < max && Time(e["end"]!) > min)
                    .OrderBy(e => Time(e["start"]!)).ToList();
                // Pages are always 250 events and the page token is an offset into the sorted
                // list, whereas the API takes maxResults and hands out opaque tokens.
                var (skip, take) = (pageToken ?? 0, 250);
                var page = new JsonObject { ["items"] = new JsonArray(events.Skip(skip).Take(take).ToArray()) };
                if (skip + take < events.Count)
                {
                    page["nextPageToken"] = (skip + take).ToString(CultureInfo.InvariantCulture);
                }
                return StandInServer.Json(page);
            });
        });
    }

    private static DateTimeOffset Time(JsonNode time) =>
        DateTimeOffset.Parse((time["dateTime"] ?? time["date"])!.GetValue<string>(), CultureInfo.InvariantCulture);

    /// <summary>A recurring event's instances (id_n); any other event as it is.</summary>
    private static IEnumerable<JsonNode> Expand(JsonNode item)
    {
        var rule = item["recurrence"]?.AsArray().Select(r => r!.GetValue<string>()).FirstOrDefault(r => r.StartsWith("RRULE:"));
        if (rule == null)
        {
            yield return item.DeepClone();
            yield break;
        }

        var parts = rule["RRULE:".Length..].Split(';').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
        // Only FREQ, COUNT and INTERVAL are read here: a FREQ other than WEEKLY steps daily, and
        // UNTIL or BYDAY are not applied.
        var step = TimeSpan.FromDays((parts["FREQ"] == "WEEKLY" ? 7 : 1) * int.Parse(parts.GetValueOrDefault("INTERVAL", "1"), CultureInfo.InvariantCulture));
        for (var i = 0; i < int.Parse(parts["COUNT"], CultureInfo.InvariantCulture); i++)
        {
            var instance = item.DeepClone().AsObject();
            instance.Remove("recurrence");
            instance["id"] = $"{item["id"]}_{i}";
            instance["recurringEventId"] = item["id"]!.GetValue<string>();
            foreach (var edge in new[] { "start", "end" })
            {
                var time = instance[edge]!.AsObject();
                if (time["dateTime"] is { } dateTime)
                {
                    time["dateTime"] = (DateTimeOffset.Parse(dateTime.GetValue<string>(), CultureInfo.InvariantCulture) + step * i).ToString("o", CultureInfo.InvariantCulture);
                }
                else
                {
                    time["date"] = DateOnly.Parse(time["date"]!.GetValue<string>(), CultureInfo.InvariantCulture).AddDays((int)(step.TotalDays * i)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            }
            yield return instance;
        }
    }
}
