using System;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using UIAComWrapper;

namespace Plugins.Brave;

/// <summary>
/// Decides whether a Brave window of major version 70 or later is private, so that private browsing
/// can be handled apart.
/// </summary>
[ApplicationStatusProvider]
public class Brave70ApplicationStatusProvider : IApplicationStatusProvider
{
    private readonly ILogger<Brave70ApplicationStatusProvider> logger;

    private readonly Brave70RussianClientAutomation russianClientAutomation;

    public Brave70ApplicationStatusProvider(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<Brave70ApplicationStatusProvider>();
        russianClientAutomation = new Brave70RussianClientAutomation(loggerFactory);
    }

    /// <summary>
    /// Any failure while reading the automation element is logged and treated as not private, so
    /// status lookup never throws.
    /// </summary>
    private bool IsPrivateWindow(nint windowHandle)
    {
        try
        {
            var automationElement = AutomationElement.FromHandle(windowHandle);
            // A window with no accessible name cannot be compared with the title, so it counts as not
            // private.
            if (automationElement == null || string.IsNullOrEmpty(automationElement.Current.Name))
            {
                return false;
            }
            // Passes the accessible name as the full title to compare against the helper's title
            // for the same handle.
            return PrivateWindowMode(windowHandle, automationElement.Current.Name);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error finding chrome automation element");
        }
        return false;
    }

    /// <summary>
    /// Returns null for processes this provider does not claim, so that other providers can answer.
    /// </summary>
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
    {
        if (!IsBraveEdition(process.ProcessName, process.ProductMajorPart))
        {
            return null;
        }
        return IsPrivateWindow(windowHandle) ? ApplicationStatus.Private : ApplicationStatus.Ok;
    }

    /// <summary>
    /// The title from BraveHelpers is taken as a prefix of the accessible name, and only the
    /// trailing remainder is examined.
    /// </summary>
    private bool PrivateWindowMode(nint windowHandle, string windowsTitle)
    {
        string title = BraveHelpers.GetWindowTitle(windowHandle);
        // Without a known title there is nothing to compare, so the window is taken as not
        // private.
        if (title == null)
        {
            return false;
        }
        // When the prefix does not match, only the Russian marker at the end of the whole name can
        // flag private mode.
        if (!windowsTitle.StartsWith(title, StringComparison.OrdinalIgnoreCase))
        {
            return windowsTitle.EndsWith("[тайный режим]", StringComparison.OrdinalIgnoreCase);
        }
        string text = windowsTitle.Substring(title.Length).Trim();
        // The Russian client is recognised by its automation tree, not by its title text.
        if (IsRussianBrowser(windowHandle))
        {
            return text.EndsWith("[тайный режим]", StringComparison.OrdinalIgnoreCase);
        }
        if (Regex.IsMatch(text, "^\\d+$"))
        {
            return !text[0].IsAnyOf('ó', '¢');
        }
        return false;
    }

    /// <summary>
    /// A null major version fails the comparison, so an unknown version is never claimed.
    /// </summary>
    private static bool IsBraveEdition(string processName, int? majorVersion)
    {
        if (BraveHelpers.MatchesProcessName(processName))
        {
            return majorVersion >= 70;
        }
        return false;
    }

    private bool IsRussianBrowser(nint windowHandle)
    {
        return russianClientAutomation.TestRules(windowHandle);
    }

    /// <summary>
    /// Detects the Russian client by a button reached through three panes whose name matches a
    /// localized resource string.
    /// </summary>
    public class Brave70RussianClientAutomation
    {
        private readonly AutomationPath path;
        private readonly ILogger<Brave70RussianClientAutomation> logger;
        public Brave70RussianClientAutomation(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<Brave70RussianClientAutomation>();
            AutomationNodeRule[] nodes = new AutomationNodeRule[]
            {
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Pane),
                new AutomationNodeRule(ControlType.Button, element => element.Current.Name == StringResources.GetString(8498))
            };
            // skipFirstRule is set to true, as in the other automation paths.
            path = new AutomationPath(nodes, logger, skipFirstRule: true);
        }

        public bool TestRules(nint windowHandle)
        {
            logger.LogDebug("Trying TestRules");
            return path.TestPath(windowHandle);
        }
    }
}
