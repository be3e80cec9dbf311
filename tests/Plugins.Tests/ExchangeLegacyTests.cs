using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.DayStartShifting;
using Servers;

namespace Plugins.Tests;

/// <summary>The importer's legacy path (user name and password) against the EWS stand-in over HTTPS.</summary>
public class ExchangeLegacyTests
{
    /// <summary>
    /// On Linux, Environment.SetEnvironmentVariable changes only .NET's own copy of the
    /// environment. Calling libc's setenv reaches the native environment, which the TLS library
    /// reads.
    /// </summary>
    [DllImport("libc.so.6", EntryPoint = "setenv")]
    private static extern int SetProcessEnvironmentVariable(string name, string value, int overwrite);

    static ExchangeLegacyTests()
    {
        var certificate = EwsApi.CreateLocalhostCertificate();
        var pem = Path.Combine(TestHost.Root, "ews-localhost.pem");
        File.WriteAllText(pem, certificate.ExportCertificatePem());
        // The platform's TLS stack trusts the certificates of the file that SSL_CERT_FILE names in
        // the process environment; no other TLS is used in this test run.
        SetProcessEnvironmentVariable("SSL_CERT_FILE", pem, 1);

        // A local DateTime gives the machine's offset, so the hours below are local hours.
        string At(int day, int hour) => new DateTimeOffset(new DateTime(2024, 5, day, hour, 0, 0)).ToString("o");
        var data = Path.Combine(TestHost.Root, "ews.json");
        File.WriteAllText(data, JsonNode.Parse($$"""
            { "username": "anna", "password": "secret", "items": [
              { "id": "budget", "subject": "Budget", "start": "{{At(1, 2)}}", "end": "{{At(1, 6)}}", "location": "Room 4", "categories": ["Finance"] },
              { "id": "review", "subject": "Review", "start": "{{At(2, 3)}}", "end": "{{At(2, 5)}}" },
              { "id": "standup", "subject": "Standup", "start": "{{At(2, 10)}}", "end": "{{At(2, 11)}}" },
              { "id": "holiday", "subject": "Holiday", "start": "{{At(1, 0)}}", "end": "{{At(3, 0)}}", "isAllDayEvent": true } ] }
            """)!.ToJsonString());
        var server = EwsApi.Start(data, certificate);
        Environment.SetEnvironmentVariable("EWS_URL", server.BaseAddress().Replace("127.0.0.1", "localhost") + "EWS/Exchange.asmx");
    }

    /// <summary>The host's import of the days first to last, with a day start shift of four hours.</summary>
    private static Activity[] Import(DateOnly first, DateOnly last)
    {
        var host = TestHost.Load();
        var timeline = (ExchangeCalendarTimeline)host.Timelines.Create("ExchangeCalendar", "Exchange");
        timeline.Properties["Username"] = "anna";
        timeline.Properties["Password"] = "secret";
        var shift = TimeSpan.FromHours(4);
        // With a four-hour shift, 1 May runs from 01 04 to 02 04.
        return host.Import(timeline, first.DayNumber.AsStartDateTime(shift), last.DayNumber.AsEndDateTime(shift), shift);
    }

    private static string Describe(Activity a) => $"{a.DisplayName} {a.StartTime:dd HH}-{a.EndTime:dd HH}{(a.IsActive ? "" : " inactive")}";

    [Fact]
    public void Items_become_activities_of_one_group_clipped_to_the_range()
    {
        var activities = Import(new(2024, 5, 1), new(2024, 5, 1));

        // Budget (02-06) is cut to 04-06, and Review (02 03-05) is cut at the range's end. Standup
        // at 02 10 lies outside the range.
        Assert.Equal(["Budget (Room 4) [Finance] 01 04-01 06", "Holiday 01 04-02 04 inactive", "Review 02 03-02 04"], activities.Select(Describe).Order());
        Assert.Equal("ExchangeCalendar", Assert.Single(activities.Select(a => a.Group).Distinct()).DisplayName);
    }

    [Fact]
    public void An_all_day_item_is_kept_only_on_the_day_it_starts()
    {
        var activities = Import(new(2024, 5, 2), new(2024, 5, 2));

        // 2 May runs from 02 04 to 03 04. Holiday overlaps that day but started on 1 May, so it is
        // left out.
        Assert.Equal(["Review 02 04-02 05", "Standup 02 10-02 11"], activities.Select(Describe).Order());
    }

    [Fact]
    public void An_error_response_surfaces_with_the_servers_code_and_text()
    {
        // The range is reversed, so the server answers with an error instead of items.
        var error = Assert.ThrowsAny<Exception>(() => Import(new(2024, 5, 5), new(2024, 5, 1)));

        Assert.Contains("'ErrorCalendarEndDateIsEarlierThanStartDate'", error.Message);
        Assert.Contains("EndDate is earlier than StartDate.", error.Message);
    }
}
