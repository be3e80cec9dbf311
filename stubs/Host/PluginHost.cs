// The host stand-in's loading: joins the parts the way the host does, and no more.
using System.Reflection;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Host;

public class PluginHost
{
    public static readonly string[] Parts = ["ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.OutlookCalendar", "Plugins.BluebeamRevu", "Plugins.Brave", "Plugins.CustomTitle", "Plugins.FileExplorer", "Plugins.AutoDeskInventor"];

    public IServiceProvider Services { get; }

    public List<object> Plugins { get; } = [];

    public PluginHost(string dataDir, IEnumerable<KeyValuePair<string, string>> settings = null)
    {
        var services = new ServiceCollection();
        var contexts = Parts.Select(Assembly.Load).ToDictionary(a => a, a => new PluginContext
        {
            Spec = a.GetName().Name,
            AssemblyDir = Path.GetDirectoryName(a.Location),
            ContentDir = Path.Combine(dataDir, a.GetName().Name!)
        });
        foreach (var (assembly, context) in contexts)
        {
            foreach (var type in LoadableTypes(assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                ((IServiceConfigurator)Create(null, type, context)).ConfigureServices(services);
            }
        }

        services.AddSingleton(new GlobalAppSettings(dataDir, settings ?? []));
        var registry = new TimelineRegistry();
        services.AddSingleton(registry);
        services.AddSingleton<ITimelineTypeRegistry>(registry);
        services.AddSingleton<ISourceTypeRegistry>(registry);
        services.AddSingleton<ITimelineFactory>(registry);
        services.AddSingleton<ITimelineEntityFactory>(registry);
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton<TimelinesMessageClient>();
        services.AddSingleton<IPE, PE>();
        services.AddLogging(logging => logging.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
        Services = services.BuildServiceProvider();
        foreach (var (assembly, context) in contexts)
        {
            Plugins.AddRange(LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null).Select(t => Create(Services, t, context)));
        }
    }

    /// <summary>The types that load here: WPF types don't, as WPF isn't on this machine.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t != null);
        }
    }

    /// <summary>Calls the type's one constructor: PluginContext is the part's, a Func&lt;T&gt; is a factory of T, the rest come from the provider.</summary>
    private static object Create(IServiceProvider provider, Type type, PluginContext context)
    {
        var constructor = type.GetConstructors().Single();
        return constructor.Invoke(constructor.GetParameters().Select(p => p.ParameterType == typeof(PluginContext) ? context
            : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                ? typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(null, [provider])
                : provider!.GetRequiredService(p.ParameterType)).ToArray());
    }

    private static Func<T> Factory<T>(IServiceProvider provider) => () => ActivatorUtilities.GetServiceOrCreateInstance<T>(provider);

    /// <summary>Every retriever in CallOrder with its answer, and the first answer the host keeps.</summary>
    public (List<(IDocumentRetreiver Retriever, DocumentInfo Document)> Results, DocumentInfo Kept) GetDocument(ApplicationInfo application)
    {
        var results = Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
            .Select(r => (r, r.GetDocument(application))).ToList();
        return (results, results.Select(r => r.Item2).FirstOrDefault(d => !string.IsNullOrEmpty(d?.DocumentGroupName)));
    }

    /// <summary>Each status provider with its answer (null: it does not claim the process).</summary>
    public List<(IApplicationStatusProvider Provider, ApplicationStatus? Status)> GetStatus(ActiveProcess process, nint windowHandle) =>
        Services.GetServices<IApplicationStatusProvider>().Select(p => (p, p.GetApplicationStatus(process, windowHandle))).ToList();

    public TimelineRegistry Timelines => Services.GetRequiredService<TimelineRegistry>();

    /// <summary>A timeline of the type from the registered factory, its key and properties filled from JSON.</summary>
    public Timeline CreateTimeline(string type, Dictionary<string, JsonElement> properties)
    {
        var timeline = Timelines.Create(type, null);
        // The key is the stored timeline's own, not one of its properties.
        if (properties.Remove("TimelineKey", out var timelineKey))
        {
            timeline.TimelineKey = timelineKey.GetString();
        }
        // Text is stored as text, as the parts read it (the Exchange importer casts its user name and password).
        foreach (var (key, value) in properties)
        {
            timeline.Properties[key] = value.ValueKind == JsonValueKind.String ? value.GetString() : value;
        }
        // The Exchange calendar works with the signed-in user's credentials, restored from the
        // timeline as its wizard's edit path restores them.
        if (timeline is ExchangeCalendarTimeline { AccessToken: not null } exchangeTimeline)
        {
            Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
        }
        return timeline;
    }

    /// <summary>Runs the registered day view loader for one timeline and waits for its report.</summary>
    public (DayViewLoadResult Result, Exception Error) LoadDayView(Timeline timeline, DateTime from, DateTime to)
    {
        var done = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
        Timelines.DayViewLoaders[timeline.TimelineType.Name].BeginLoad(new() { [timeline] = null }, from, to, (results, error) =>
        {
            if (results.TryGetValue(timeline, out var result))
            {
                done.TrySetResult((result, error));
            }
        });
        return done.Task.WaitAsync(TimeSpan.FromMinutes(1)).Result;
    }

    /// <summary>The registered activity fetcher's activities for the days from to to (day numbers).</summary>
    public IEnumerable<Activity> FetchActivities(Timeline timeline, int from, int to) =>
        Timelines.ActivityFetchers[timeline.TimelineType.Name].Enumerate(timeline, from, to, null, DefaultNodeBehavior.Include);

    /// <summary>
    /// The host's call of the Exchange importer: groups and activities from the registered entity
    /// factory for the timeline, the registered calendar service. The stand-in keeps no encrypted
    /// settings, so the stored password is handed through as it is.
    /// </summary>
    public Activity[] Import(ExchangeCalendarTimeline timeline, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var entities = Services.GetRequiredService<ITimelineEntityFactory>();
        return ExchangeCalendarImporter.GetEvents(timeline, () => entities.Create<Group>(timeline), () => entities.Create<Activity>(timeline), from, to,
            Services.GetRequiredService<Office365CalendarService>(), password => password, dayStartShift);
    }
}
