using System.Text.Json.Nodes;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Servers;

namespace Plugins.Tests;

public class GoogleCalendarTests
{
    private static readonly DateOnly Day = new(2024, 5, 1);

    static GoogleCalendarTests()
    {
        // A ten-character value such as "2024-05-01" is sent as an all-day "date"; anything else
        // is sent as a timed "dateTime".
        JsonNode Event(string id, string start, string end, string recurrence = null) => new JsonObject
        {
            ["id"] = id, ["summary"] = id,
            ["start"] = new JsonObject { [start.Length == 10 ? "date" : "dateTime"] = start },
            ["end"] = new JsonObject { [end.Length == 10 ? "date" : "dateTime"] = end },
            ["recurrence"] = recurrence == null ? null : new JsonArray(recurrence)
        };
        string At(int day, int hour) => new DateTimeOffset(Day.AddDays(day).ToDateTime(new TimeOnly(hour, 0))).ToString("o");
        JsonNode Calendar(string id, params JsonNode[] events) => new JsonObject { ["id"] = id, ["summary"] = id, ["backgroundColor"] = "#102030", ["events"] = new JsonArray(events) };

        var data = Path.Combine(TestHost.Root, "google.json");
        File.WriteAllText(data, new JsonObject
        {
            ["token"] = "token",
            ["calendars"] = new JsonArray(
                Calendar("Work",
                    Event("Standup", At(0, 9), At(0, 10), "RRULE:FREQ=DAILY;COUNT=2"),
                    Event("Late", At(0, 23), At(1, 1)),
                    Event("Zero", At(0, 12), At(0, 12)),
                    Event("Holiday", "2024-05-01", "2024-05-02"),
                    Event("Review", At(1, 14), At(1, 16))),
                Calendar("Home", Event("Dentist", At(0, 16), At(0, 17))),
                Calendar("Private", Event("Secret", At(0, 10), At(0, 11))))
        }.ToJsonString());
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API_URL", GoogleCalendarApi.Start(data).BaseAddress());
    }

    /// <summary>A host whose content folder holds a token stored under the key "stored".</summary>
    private static (Host.PluginHost Host, Timeline Timeline) Load()
    {
        var dataDir = TestHost.NewDataDir();
        var content = Directory.CreateDirectory(Path.Combine(dataDir, "ClientPlugins.Timelines.GoogleCalendar")).FullName;
        // The file name is the library's file store key for a token response, with the timeline
        // key "stored" appended. It was issued now and lasts an hour, so the token is still valid.
        File.WriteAllText(Path.Combine(content, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-stored"),
            $$"""{"access_token":"token","token_type":"Bearer","expires_in":3600,"IssuedUtc":"{{DateTime.UtcNow:o}}"}""");
        var host = TestHost.Load(dataDir);
        var timeline = (GoogleCalendarTimeline)host.Timelines.Create("GoogleCalendar", "Google");
        timeline.TimelineKey = "stored";
        // "Private" is left out, so its event must never appear.
        timeline.CalendarsToShow = ["Work", "Home"];
        return (host, timeline);
    }

    private static string Describe(Finkit.ManicTime.Plugins.Activities.Activity a) => $"{a.Group.DisplayName}:{a.DisplayName} {a.StartTime:dd HH}-{a.EndTime:dd HH}";

    [Fact]
    public void Day_view_has_the_chosen_calendars_timed_events_clipped_to_the_day_in_a_group_per_calendar()
    {
        var (host, timeline) = Load();

        var (result, error) = host.LoadDayView(timeline, Day.ToDateTime(TimeOnly.MinValue), Day.AddDays(1).ToDateTime(TimeOnly.MinValue));

        Assert.Null(error);
        // Late is clipped at midnight. Zero has no length, Holiday is all-day and Review falls on
        // 2 May, so none of these three appear.
        Assert.Equal(["Home:Dentist 01 16-01 17", "Work:Late 01 23-02 00", "Work:Standup 01 09-01 10"], result.Activities.Select(Describe).Order());
        // One group per shown calendar: Work and Home.
        Assert.Equal(2, result.Activities.Select(a => a.Group).Distinct().Count());
    }

    [Fact]
    public void Fetcher_gives_the_newest_day_first_and_each_days_latest_end_first()
    {
        var (host, timeline) = Load();

        var activities = host.FetchActivities(timeline, Day.DayNumber, Day.DayNumber + 1).Select(a => a.DisplayName);

        // Day 2 May comes first (Review, then Standup). On 1 May, Late (ending 02 01) comes first,
        // then Dentist, then the first Standup.
        Assert.Equal(["Review", "Standup", "Late", "Dentist", "Standup"], activities);
    }

    [Fact]
    public void A_timeline_without_a_stored_token_reports_its_error_and_the_next_one_loads()
    {
        var (host, stored) = Load();
        var missing = host.Timelines.Create("GoogleCalendar", "Other");
        // Results may arrive over several callbacks. Take blocks until each one is reported.
        var reports = new System.Collections.Concurrent.BlockingCollection<(Timeline, DayViewLoadResult, Exception)>();

        host.Timelines.DayViewLoaders[GoogleCalendarPlugin.TimelineTypeName].BeginLoad(new() { [missing] = null, [stored] = null },
            Day.ToDateTime(TimeOnly.MinValue), Day.AddDays(1).ToDateTime(TimeOnly.MinValue),
            (results, error) => results.ToList().ForEach(r => reports.Add((r.Key, r.Value, error))));

        var first = reports.Take();
        var second = reports.Take();
        // The timeline without a token is inserted first and is answered first. Its error names
        // its key, and its result is null.
        Assert.Equal((missing, null), (first.Item1, first.Item2));
        Assert.Contains(missing.TimelineKey, first.Item3.Message);
        Assert.Equal((stored, (Exception)null), (second.Item1, second.Item3));
        // Dentist, Late and Standup: the same three timed events as the day view.
        Assert.Equal(3, second.Item2.Activities.Length);
    }
}
