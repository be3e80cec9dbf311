// Stand-in for the UI Automation wrapper and Windows UI Automation: elements are kept in memory
// (the host stand-in builds them from its desktop file, a test builds its own), one tree per
// window handle.
namespace UIAComWrapper;

public class ControlType
{
    private ControlType(string programmaticName)
    {
        ProgrammaticName = programmaticName;
    }

    public string ProgrammaticName { get; }

    public static readonly ControlType Window = new("Window");
    public static readonly ControlType TitleBar = new("TitleBar");
    public static readonly ControlType Pane = new("Pane");
    public static readonly ControlType ToolBar = new("ToolBar");
    public static readonly ControlType Group = new("Group");
    public static readonly ControlType Edit = new("Edit");
    public static readonly ControlType Button = new("Button");

    public static ControlType FromName(string name) =>
        new[] { Window, TitleBar, Pane, ToolBar, Group, Edit, Button }.Single(t => t.ProgrammaticName == name);
}

public enum TreeScope
{
    Children
}

public class AutomationProperty(Func<AutomationElement, object> read)
{
    internal object Read(AutomationElement element) => read(element);
}

public class Condition
{
    public static readonly Condition TrueCondition = new();

    internal virtual bool Matches(AutomationElement element) => true;
}

public class PropertyCondition(AutomationProperty property, object value) : Condition
{
    internal override bool Matches(AutomationElement element) => Equals(property.Read(element), value);
}

public static class ValuePattern
{
    public static readonly AutomationProperty ValueProperty = new(e => e.Value);
}

public class AutomationElement(string name, ControlType controlType, string value, IEnumerable<AutomationElement> children)
{
    /// <summary>The desktop's windows by handle.</summary>
    public static readonly Dictionary<nint, AutomationElement> Windows = [];

    public static readonly AutomationProperty ControlTypeProperty = new(e => e.Current.ControlType);

    public static AutomationElement FromHandle(nint windowHandle) => Windows.GetValueOrDefault(windowHandle);

    /// <summary>
    /// Current is fixed when the element is built, whereas in UI Automation it reads the element's
    /// state at the time of the call.
    /// </summary>
    public AutomationElementInformation Current { get; } = new(name, controlType);

    internal string Value { get; } = value;

    public object GetCurrentPropertyValue(AutomationProperty property) => property.Read(this);

    public AutomationElement[] FindAll(TreeScope scope, Condition condition) => children.Where(condition.Matches).ToArray();

    public AutomationElement FindFirst(TreeScope scope, Condition condition) => children.FirstOrDefault(condition.Matches);
}

public record AutomationElementInformation(string Name, ControlType ControlType);
