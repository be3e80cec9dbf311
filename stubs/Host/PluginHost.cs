// The host stand-in's loading: joins the parts the way the host does, and no more.
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Host;

public class PluginHost
{
    public static readonly string[] Parts = ["Plugins.BluebeamRevu", "Plugins.Brave", "Plugins.CustomTitle", "Plugins.FileExplorer", "Plugins.AutoDeskInventor"];

    public IServiceProvider Services { get; }

    public List<object> Plugins { get; } = [];

    public PluginHost(string dataDir, IEnumerable<KeyValuePair<string, string>> settings = null)
    {
        var services = new ServiceCollection();
        var contexts = Parts.Select(Assembly.Load).ToDictionary(a => a, a => new PluginContext
        {
            AssemblyDir = Path.GetDirectoryName(a.Location),
            ContentDir = Path.Combine(dataDir, a.GetName().Name!)
        });
        foreach (var (assembly, context) in contexts)
        {
            foreach (var type in assembly.GetTypes().Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                ((IServiceConfigurator)Create(null, type, context)).ConfigureServices(services);
            }
        }

        services.AddSingleton(new GlobalAppSettings(dataDir, settings ?? []));
        services.AddLogging(logging => logging.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
        Services = services.BuildServiceProvider();
        foreach (var (assembly, context) in contexts)
        {
            Plugins.AddRange(assembly.GetTypes().Where(t => t.GetCustomAttribute<PluginAttribute>() != null).Select(t => Create(Services, t, context)));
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
}
