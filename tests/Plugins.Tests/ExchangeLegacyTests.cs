using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Microsoft.Extensions.DependencyInjection;
using Servers;

namespace Plugins.Tests;

/// <summary>The importer's legacy path (user name and password) against the EWS stand-in over HTTPS.</summary>
public class ExchangeLegacyTests
{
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

        var data = Path.Combine(TestHost.Root, "ews.json");
        File.WriteAllText(data, JsonNode.Parse("""
            { "username": "anna", "password": "secret", "items": [
              { "id": "budget", "subject": "Budget", "start": "2024-05-01T02:00:00Z", "end": "2024-05-01T06:00:00Z", "location": "Room 4", "categories": ["Finance"] },
              { "id": "review", "subject": "Review", "start": "2024-05-02T03:00:00Z", "end": "2024-05-02T05:00:00Z" },
              { "id": "holiday", "subject": "Holiday", "start": "2024-05-01T00:00:00Z", "end": "2024-05-03T00:00:00Z", "isAllDayEvent": true } ] }
            """)!.ToJsonString());
        var server = EwsApi.Start(data, certificate);
        Environment.SetEnvironmentVariable("EWS_URL", server.BaseAddress().Replace("127.0.0.1", "localhost") + "EWS/Exchange.asmx");
    }

    private static Activity[] Import(string password, DateTime from)
    {
        var host = TestHost.Load();
        var timeline = (ExchangeCalendarTimeline)host.Timelines.Create("ExchangeCalendar", "Exchange");
        timeline.Properties["Username"] = "anna";
        timeline.Properties["Password"] = "encrypted:" + password;
        return ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(), from, from.AddDays(1),
            host.Services.GetRequiredService<Office365CalendarService>(), p => p["encrypted:".Length..], TimeSpan.FromHours(4));
    }

    private static string Describe(Activity a) => $"{a.DisplayName} {a.StartTime:dd HH}-{a.EndTime:dd HH}{(a.IsActive ? "" : " inactive")}";

    [Fact]
    public void Items_become_activities_of_one_group_clipped_to_the_range()
    {
        var activities = Import("secret", new DateTime(2024, 5, 1, 4, 0, 0));

        Assert.Equal(["Budget (Room 4) [Finance] 01 04-01 06", "Holiday 01 04-02 04 inactive", "Review 02 03-02 04"], activities.Select(Describe).Order());
        Assert.Equal("ExchangeCalendar", Assert.Single(activities.Select(a => a.Group).Distinct()).DisplayName);
    }

    [Fact]
    public void An_all_day_item_is_kept_only_on_the_day_it_starts()
    {
        var activities = Import("secret", new DateTime(2024, 5, 2, 4, 0, 0));

        Assert.Equal(["Review 02 04-02 05"], activities.Select(Describe));
    }

    [Fact]
    public void An_error_response_surfaces_with_the_servers_code_and_text()
    {
        var error = Assert.ThrowsAny<Exception>(() => Import("wrong", new DateTime(2024, 5, 1, 4, 0, 0)));

        Assert.Contains("'ErrorAccessDenied'", error.Message);
        Assert.Contains("The user name or password is not correct.", error.Message);
    }
}
