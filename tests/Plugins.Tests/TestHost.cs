using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Tests;

/// <summary>Loads the parts through the host stand-in's loader, with its own data folder under a temporary folder that stands for the user's profile too.</summary>
static class TestHost
{
    public static readonly string Root = Directory.CreateTempSubdirectory("plugins-tests").FullName;

    /// <summary>The test classes that use the stand-in desktop (its windows and running programs), run one after another.</summary>
    public const string DesktopCollection = "Desktop";

    /// <summary>The user's LocalApplicationData, pointed into Root.</summary>
    public static readonly string LocalApplicationData = Path.Combine(Root, "local");

    /// <summary>The user's ApplicationData, pointed into Root.</summary>
    public static readonly string ApplicationData = Path.Combine(Root, "roaming");

    static TestHost()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalApplicationData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ApplicationData);
    }

    public static string NewDataDir() => Directory.CreateTempSubdirectory("data").FullName;

    public static PluginHost Load(string dataDir = null, params (string Key, string Value)[] settings) =>
        new(dataDir ?? NewDataDir(), settings.Select(s => KeyValuePair.Create(s.Key, s.Value)));

    public static DocumentInfo Document(this PluginHost host, string process, string title, int? major = null, int? pid = null, nint hwnd = 0) =>
        host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProductMajorPart = major, ProcessId = pid, WindowHandle = hwnd }).Kept;
}
