// The host stand-in's start: loads the parts, runs one command and prints what comes back.
using System.Globalization;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Host;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var options = args.Skip(1).Chunk(2).ToLookup(p => p[0].TrimStart('-'), p => p.ElementAtOrDefault(1));
string Option(string name) => options[name].LastOrDefault();
int? Number(string name) => Option(name) is { } text ? int.Parse(text) : null;

if (Option("desktop") is { } desktop)
{
    Desktop.Load(desktop);
}

var settings = options["setting"].Select(s => s.Split('=', 2)).Select(p => KeyValuePair.Create(p[0], p[1]));
var host = new PluginHost(Option("data") ?? Path.Combine(Path.GetTempPath(), "host-data"), settings);
switch (args.FirstOrDefault())
{
    case "document":
        var (results, kept) = host.GetDocument(new ApplicationInfo
        {
            ProcessName = Option("process"),
            WindowTitle = Option("title"),
            ProductMajorPart = Number("major"),
            ProcessId = Number("pid"),
            WindowHandle = Number("hwnd") ?? 0
        });
        foreach (var (retriever, document) in results)
        {
            Console.WriteLine($"{retriever.GetType().Name}: {document?.ToString() ?? "none"}");
        }
        Console.WriteLine($"kept: {kept?.ToString() ?? "none"}");
        return 0;
    case "status":
        foreach (var (provider, status) in host.GetStatus(new ActiveProcess { ProcessName = Option("process"), ProductMajorPart = Number("major") }, Number("hwnd") ?? 0))
        {
            Console.WriteLine($"{provider.GetType().Name}: {status?.ToString() ?? "none"}");
        }
        return 0;
    case "timeline":
    case "import":
        var import = args[0] == "import";
        var timeline = host.CreateTimeline(import ? ExchangeCalendarLoaderPluginConstants.TimelineTypeName : Option("type"), JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(Option("properties"))));
        var (from, to) = (DateOnly.Parse(Option("from"), CultureInfo.InvariantCulture).DayNumber, DateOnly.Parse(Option("to"), CultureInfo.InvariantCulture).DayNumber);
        var shift = host.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetDayStartShift();
        if (import)
        {
            // The importer keeps an all-day event only on the day its from starts: one call a day,
            // ending at the day's end or the range's, whichever comes first.
            for (var day = from; day <= Math.Max(from, to); day++)
            {
                Console.WriteLine($"{DateOnly.FromDayNumber(day):yyyy-MM-dd}:");
                Print(() => host.Import((ExchangeCalendarTimeline)timeline, day.AsStartDateTime(shift), Math.Min(day, to).AsEndDateTime(shift), shift));
            }
            return 0;
        }
        var (dayView, error) = host.LoadDayView(timeline, from.AsStartDateTime(shift), to.AsEndDateTime(shift));
        Console.WriteLine("day view:");
        Print(() => error == null ? dayView?.Activities ?? [] : throw error);
        Console.WriteLine("activities:");
        Print(() => host.FetchActivities(timeline, from, to).ToArray());
        return 0;
    default:
        Console.Error.WriteLine("usage: document --process NAME --title TITLE [--major N] [--pid N] [--hwnd H] | status --process NAME --major N --hwnd H");
        Console.Error.WriteLine("       | timeline --type TYPE --properties FILE.json --from YYYY-MM-DD --to YYYY-MM-DD");
        Console.Error.WriteLine("       | import --properties FILE.json --from YYYY-MM-DD --to YYYY-MM-DD");
        Console.Error.WriteLine("       options: [--data DIR] [--desktop FILE.json] [--setting KEY=VALUE]...");
        return 2;
}

static void Print(Func<Activity[]> activities)
{
    try
    {
        foreach (var a in activities())
        {
            Console.WriteLine($"  {a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm}  {a.DisplayName}  [{a.Group?.DisplayName}]");
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"  error: {ex.GetBaseException().Message}");
    }
}
