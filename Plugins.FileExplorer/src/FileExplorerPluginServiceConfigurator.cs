/*
 * Adds a file explorer document retriever to the host's dependency injection container.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.FileExplorer;

public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // As a singleton, one FileExplorerRetriever instance serves every IDocumentRetreiver
        // resolution from this container.
        services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
    }
}
