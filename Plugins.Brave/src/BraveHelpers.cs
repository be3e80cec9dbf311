using System;
using System.Text.RegularExpressions;
using UIAComWrapper;

namespace Plugins.Brave;

public static class BraveHelpers
{
    public static bool MatchesProcessName(string processName)
    {
        return string.Equals(processName, "brave", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Address-bar text as an absolute URI; text without a scheme is read as http. Empty or
    /// unparsable text gives null.
    /// </summary>
    public static Uri ParseUrl(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        text = text.Trim();
        if (!Regex.IsMatch(text, "^[a-z][a-z0-9+.-]*://", RegexOptions.IgnoreCase))
        {
            text = "http://" + text;
        }

        return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>
    /// The window's title as the window manager shows it: the name of its title bar element.
    /// </summary>
    public static string GetWindowTitle(nint windowHandle)
    {
        var titleBar = AutomationElement.FromHandle(windowHandle)?.FindFirst(TreeScope.Children,
            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TitleBar));
        return titleBar?.Current.Name;
    }
}
