using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Brave;

public class BravePluginServiceConfigurator : IServiceConfigurator
{
    /// <summary>
    /// Two IDocumentRetreiver registrations make an IEnumerable resolve return both in this order.
    /// A single resolve returns only the last one, Brave92UrlRetreiver.
    /// </summary>
    public void ConfigureServices(IServiceCollection services)
    {
        // The two retrievers claim disjoint version ranges, so both are registered.
        services.AddSingleton<IDocumentRetreiver, Brave89UrlRetreiver>();
        services.AddSingleton<IDocumentRetreiver, Brave92UrlRetreiver>();
        services.AddSingleton<IApplicationStatusProvider, Brave70ApplicationStatusProvider>();
    }
}
