using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Tests;

/// <summary>Loads the parts through the host stand-in's loader, with its own data folder under a temporary folder that stands for the user's profile too.</summary>
static class TestHost
{
    public static readonly string Root = Directory.CreateTempSubdirectory("plugins-tests").FullName;

    /// <summary>The user's LocalApplicationData, pointed into Root.</summary>
    public static readonly string LocalApplicationData = Path.Combine(Root, "local");

    static TestHost()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalApplicationData);
    }

    public static PluginHost Load() => new(Directory.CreateTempSubdirectory("data").FullName);

    public static DocumentInfo Document(this PluginHost host, string process, string title, int? major = null) =>
        host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProductMajorPart = major }).Kept;
}
