// The host stand-in's desktop: the running programs that the COM stand-ins answer for, read from a JSON file.
using System.Text.Json;
using Finkit.ManicTime.Common.Win32.COM;
using Host.Inventor;
using UIAComWrapper;

namespace Host;

public class Desktop
{
    /// <summary>The stand-in class of each program, by ProgID.</summary>
    private static readonly Dictionary<string, Type> ProgIds = new() { ["Inventor.Application"] = typeof(InventorApplication) };

    /// <summary>Each running program's state, by ProgID.</summary>
    public Dictionary<string, JsonElement> Applications { get; set; } = [];

    /// <summary>Each window's UI Automation tree, by window handle.</summary>
    public Dictionary<string, Element> Windows { get; set; } = [];

    public record Element(string Name, string ControlType, string Value, Element[] Children)
    {
        public AutomationElement ToAutomationElement() =>
            new(Name, UIAComWrapper.ControlType.FromName(ControlType), Value, (Children ?? []).Select(c => c.ToAutomationElement()).ToArray());
    }

    public static void Load(string path)
    {
        var desktop = JsonSerializer.Deserialize<Desktop>(File.ReadAllText(path));
        foreach (var (progId, state) in desktop.Applications)
        {
            MarshalEx.RunningObjects[progId] = state.Deserialize(ProgIds[progId]);
        }
        foreach (var (handle, element) in desktop.Windows)
        {
            AutomationElement.Windows[nint.Parse(handle)] = element.ToAutomationElement();
        }
    }
}
