using System.Text.Json;
using System.Text.Json.Nodes;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Servers;

namespace Plugins.Tests;

/// <summary>The Office 365 path against the Graph stand-in; the mailbox's zone is the machine's.</summary>
public class ExchangeCalendarTests
{
    /// <summary>
    /// Tests import days relative to this one: Day + 5 is 6 May, the day Conference starts.
    /// </summary>
    private static readonly int Day = new DateOnly(2024, 5, 1).DayNumber;

    static ExchangeCalendarTests()
    {
        // Timed events and the mailbox use the machine's zone, so the hours written below come
        // back unchanged as local hours.
        var zone = TimeZoneInfo.Local.Id;
        // Graph sends an all-day event as midnight to midnight of its dates in UTC.
        JsonNode Event(string id, string start, string end, bool allDay = false, string location = null, params string[] categories) => new JsonObject
        {
            ["id"] = id, ["subject"] = id, ["isAllDay"] = allDay,
            ["location"] = new JsonObject { ["displayName"] = location }, ["categories"] = new JsonArray(categories.Select(c => (JsonNode)c).ToArray()),
            ["start"] = new JsonObject { ["dateTime"] = start, ["timeZone"] = allDay ? "UTC" : zone },
            ["end"] = new JsonObject { ["dateTime"] = end, ["timeZone"] = allDay ? "UTC" : zone }
        };
        var data = Path.Combine(TestHost.Root, "graph.json");
        File.WriteAllText(data, new JsonObject
        {
            ["token"] = "token",
            ["mailboxSettings"] = JsonNode.Parse($$"""{ "timeZone": "{{zone}}", "workingHours": { "daysOfWeek": ["monday", "tuesday", "wednesday", "thursday", "friday"], "startTime": "09:00:00.0000000", "endTime": "17:00:00.0000000", "timeZone": { "name": "{{zone}}" } } }"""),
            ["calendars"] = new JsonArray(
                new JsonObject { ["id"] = "a", ["name"] = "Work", ["hexColor"] = "#112233", ["isDefaultCalendar"] = true, ["events"] = new JsonArray(
                    Event("Planning", "2024-05-01T10:00:00", "2024-05-01T11:00:00", location: "Room 2", categories: ["Blue", "Red"]),
                    Event("Conference", "2024-05-06T00:00:00", "2024-05-11T00:00:00", allDay: true),
                    Event("Offsite", "2024-05-02T08:00:00", "2024-05-02T18:00:00"),
                    Event("Later", "2024-05-09T10:00:00", "2024-05-09T11:00:00")) },
                new JsonObject { ["id"] = "b", ["name"] = "Family", ["hexColor"] = "", ["isDefaultCalendar"] = false, ["events"] = new JsonArray(
                    Event("Dentist", "2024-05-01T16:00:00", "2024-05-01T17:00:00")) })
        }.ToJsonString());
        Environment.SetEnvironmentVariable("GRAPH_API_URL", GraphApi.Start(data).BaseAddress());
    }

    private static (Host.PluginHost Host, ExchangeCalendarTimeline Timeline) Load(params string[] selectedCalendars)
    {
        var host = TestHost.Load();
        // Serialized and parsed back so that CreateTimeline receives JsonElement values keyed by
        // property name.
        var properties = new { AccessToken = "token", ValidUntilUtc = "2099-01-01T00:00:00Z", SerializedTokenCache = Array.Empty<int>(), SelectedCalendars = selectedCalendars };
        var timeline = (ExchangeCalendarTimeline)host.CreateTimeline("ExchangeCalendar", JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(properties)));
        return (host, timeline);
    }

    private static string Describe(Activity a) => $"{a.Group.DisplayName}:{a.DisplayName} {a.StartTime:dd HH}-{a.EndTime:dd HH}{(a.IsActive ? "" : " inactive")}";

    /// <summary>
    /// A zero shift makes each day run from midnight to midnight.
    /// </summary>
    private static Activity[] Import(Host.PluginHost host, ExchangeCalendarTimeline timeline, int day) =>
        host.Import(timeline, day.AsStartDateTime(TimeSpan.Zero), day.AsEndDateTime(TimeSpan.Zero), TimeSpan.Zero);

    [Fact]
    public void Fetcher_gives_events_by_end_then_working_hours_of_uncovered_working_days()
    {
        var (host, timeline) = Load("a");

        // Expected order is by end time: Planning ends at 01 11 and Conference last at 11 00. The
        // working-hours entry follows every event. Dentist is absent because calendar "b" is not
        // selected.
        var activities = host.FetchActivities(timeline, 0, 0).Select(Describe);

        Assert.Equal([
            "ExchangeCalendar:Planning (Room 2) [Blue // Red] 01 10-01 11", "ExchangeCalendar:Offsite 02 08-02 18",
            "ExchangeCalendar:Later 09 10-09 11", "ExchangeCalendar:Conference 06 00-11 00 inactive",
            "Working hours:Working hours 01 09-01 17"], activities);
    }

    [Fact]
    public void Importer_groups_by_selected_calendar_and_keeps_an_all_day_event_on_its_own_day()
    {
        var (host, timeline) = Load("a", "b");

        // With two calendars selected, each calendar's display name becomes its group.
        Assert.Equal(["Family:Dentist 01 16-01 17", "Work:Planning (Room 2) [Blue // Red] 01 10-01 11"], Import(host, timeline, Day).Select(Describe).Order());
        // Day + 5 is 6 May. The five-day Conference is clipped to that day.
        Assert.Equal(["Work:Conference 06 00-07 00 inactive"], Import(host, timeline, Day + 5).Select(Describe));
        // On 7 May the Conference still runs, yet it is not shown: an all-day event stays on the
        // day it starts.
        Assert.Empty(Import(host, timeline, Day + 6));
        // Ordered by group name, Family comes before Work. Family's empty hexColor gives the
        // opaque grey 0xFF808080, and Work's #112233 gains a full alpha byte.
        Assert.Equal([unchecked((int)0xFF808080), unchecked((int)0xFF112233)], Import(host, timeline, Day).Select(a => a.Group).OrderBy(g => g.DisplayName).Select(g => g.Color).Distinct());
    }

    [Fact]
    public void Importer_puts_the_default_calendar_in_the_main_group_when_nothing_is_selected()
    {
        // Nothing selected: the calendar flagged isDefaultCalendar ("a") is imported into the main
        // group.
        var (host, timeline) = Load();

        var groups = Import(host, timeline, Day).Select(a => a.Group.DisplayName).Distinct();

        Assert.Equal(["ExchangeCalendar"], groups);
    }

    [Fact]
    public void Day_view_answers_null_for_every_timeline_on_a_worker_thread()
    {
        var (host, timeline) = Load("a");
        // A second timeline with no properties must still get its own entry.
        var other = host.Timelines.Create("ExchangeCalendar", "Other");
        var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception, bool)>();

        host.Timelines.DayViewLoaders["ManicTime/ExchangeCalendar"].BeginLoad(new() { [timeline] = null, [other] = null }, Day.AsStartDateTime(TimeSpan.Zero), Day.AsEndDateTime(TimeSpan.Zero),
            (results, error) => done.SetResult((results, error, Thread.CurrentThread.IsThreadPoolThread)));

        // Blocks until the callback runs. The flag records whether that callback ran on a
        // thread-pool thread.
        var (results, error, onWorker) = done.Task.Result;
        Assert.Equal(2, results.Count);
        Assert.All(results.Values, Assert.Null);
        Assert.Null(error);
        Assert.True(onWorker);
    }
}
