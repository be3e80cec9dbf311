// Stand-in for the host's shared plug-in library: a path through a window's UI Automation tree.
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>One level of a path: an element of this control type that the predicate accepts.</summary>
public class AutomationNodeRule(ControlType controlType, Func<AutomationElement, bool> predicate = null)
{
    public bool Matches(AutomationElement element) =>
        element.Current.ControlType == controlType && (predicate == null || predicate(element));
}

/// <summary>
/// Walks from the window's element down through child elements, one rule per level; the first
/// rule stands for the window itself and is not tested when skipFirstRule is set.
/// </summary>
public class AutomationPath(AutomationNodeRule[] rules, ILogger logger, bool skipFirstRule)
{
    public bool TestPath(nint windowHandle) => Find(windowHandle) != null;

    /// <summary>The value of the element the path ends at, or null.</summary>
    public string GetTextValue(nint windowHandle) => (string)Find(windowHandle)?.GetCurrentPropertyValue(ValuePattern.ValueProperty);

    private AutomationElement Find(nint windowHandle)
    {
        var window = AutomationElement.FromHandle(windowHandle);
        var found = window != null && (skipFirstRule || rules[0].Matches(window)) ? Find(window, 1) : null;
        if (found == null)
        {
            logger.LogDebug("No element on the automation path of window {WindowHandle}", windowHandle);
        }

        return found;
    }

    private AutomationElement Find(AutomationElement element, int level) =>
        level == rules.Length
            ? element
            : element.FindAll(TreeScope.Children, Condition.TrueCondition).Where(rules[level].Matches)
                .Select(child => Find(child, level + 1)).FirstOrDefault(found => found != null);
}
