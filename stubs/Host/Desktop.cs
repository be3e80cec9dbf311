// The host stand-in's desktop: the running programs that the COM stand-ins answer for, read from a JSON file.
using System.Text.Json;
using Finkit.ManicTime.Common.Win32.COM;
using Host.Inventor;

namespace Host;

public class Desktop
{
    /// <summary>The stand-in class of each program, by ProgID.</summary>
    private static readonly Dictionary<string, Type> ProgIds = new() { ["Inventor.Application"] = typeof(InventorApplication) };

    /// <summary>Each running program's state, by ProgID.</summary>
    public Dictionary<string, JsonElement> Applications { get; set; } = [];

    public static void Load(string path)
    {
        var desktop = JsonSerializer.Deserialize<Desktop>(File.ReadAllText(path));
        foreach (var (progId, state) in desktop.Applications)
        {
            MarshalEx.RunningObjects[progId] = state.Deserialize(ProgIds[progId]);
        }
    }
}
