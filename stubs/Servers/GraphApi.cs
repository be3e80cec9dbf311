// Stand-in for Microsoft Graph (v1.0), the signed-in user's calendars, from a JSON data file:
// { "token", "mailboxSettings": { "timeZone", "workingHours": { "daysOfWeek", "startTime", "endTime", "timeZone": { "name" } } },
//   "calendars": [ { "id", "name", "hexColor", "isDefaultCalendar", "events": [ event ] } ] },
// each event as Graph writes it (start/end: { "dateTime", "timeZone" }). Collections come in pages
// of ten with an @odata.nextLink. A request with another bearer token than "token" gets 401.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Servers;

public static class GraphApi
{
    private const int PageSize = 10;

    public static WebApplication Start(string dataFile, string url = "http://127.0.0.1:0")
    {
        var data = StandInServer.ReadData(dataFile);
        var calendars = data["calendars"]!.AsArray().Select(c => c!).ToList();
        return StandInServer.Start(url, app =>
        {
            app.RequireBearerToken((string)data["token"]);
            app.MapGet("/me/calendars", (HttpRequest request) => Page(request, calendars.Select(c =>
            {
                var calendar = c.DeepClone().AsObject();
                calendar.Remove("events");
                return (JsonNode)calendar;
            })));
            app.MapGet("/me/calendars/{id}/calendarView", (HttpRequest request, string id, DateTimeOffset startDateTime, DateTimeOffset endDateTime) =>
                calendars.FirstOrDefault(c => c["id"]!.GetValue<string>() == id) is { } calendar
                    ? Page(request, calendar["events"]!.AsArray().Where(e => Time(e!["start"]!) < endDateTime && Time(e!["end"]!) > startDateTime).OrderBy(e => Time(e!["start"]!))!)
                    : Results.NotFound());
            app.MapGet("/me/events", (HttpRequest request) =>
                Page(request, calendars.Where(c => c["isDefaultCalendar"]?.GetValue<bool>() == true).SelectMany(c => c["events"]!.AsArray())!));
            app.MapGet("/me/mailboxSettings", () => StandInServer.Json(data["mailboxSettings"]!.DeepClone()));
            app.MapGet("/me/mailboxSettings/timeZone", () => StandInServer.Json(new JsonObject { ["value"] = data["mailboxSettings"]!["timeZone"]!.GetValue<string>() }));
        });
    }

    private static DateTimeOffset Time(JsonNode time)
    {
        var wallClock = DateTime.Parse(time["dateTime"]!.GetValue<string>(), CultureInfo.InvariantCulture);
        return new DateTimeOffset(wallClock, TimeZoneInfo.FindSystemTimeZoneById(time["timeZone"]!.GetValue<string>()).GetUtcOffset(wallClock));
    }

    /// <summary>One page of the items, from $skip, with a link to the next page while there is one.</summary>
    private static IResult Page(HttpRequest request, IEnumerable<JsonNode> items)
    {
        var skip = int.TryParse(request.Query["$skip"], out var value) ? value : 0;
        var all = items.ToList();
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(PageSize).Select(i => i.DeepClone()).ToArray()) };
        if (skip + PageSize < all.Count)
        {
            var query = request.Query.Where(q => q.Key != "$skip").Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value!)}").Append($"$skip={skip + PageSize}");
            page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}?{string.Join("&", query)}";
        }
        return StandInServer.Json(page);
    }
}
