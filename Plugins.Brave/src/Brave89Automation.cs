using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using UIAComWrapper;

namespace Plugins.Brave;

/// <summary>
/// Reads the address bar of Brave 89 to 91 through Pane, Pane, Pane, ToolBar, Group, Edit.
/// </summary>
public class Brave89Automation : IAutomationDocumentRetreiver
{
    private readonly AutomationPath path;
    private ILogger<Brave89Automation> logger;
    public Brave89Automation(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<Brave89Automation>();
        AutomationNodeRule[] nodes = new AutomationNodeRule[]
        {
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.ToolBar),
            new AutomationNodeRule(ControlType.Group),
            new AutomationNodeRule(ControlType.Edit)
        };
        // The third argument is true, matching the skipFirstRule flag in the other paths.
        path = new AutomationPath(nodes, logger, true);
    }

    public bool TestRules(nint windowHandle)
    {
        logger.LogDebug("Trying TestRules");
        return path.TestPath(windowHandle);
    }

    /// <summary>
    /// The host becomes the group, so every page of a site is grouped together. An unparsable or
    /// empty address yields null.
    /// </summary>
    public DocumentInfo GetDocumentFromProcess(nint windowHandle)
    {
        var uri = BraveHelpers.ParseUrl(path.GetTextValue(windowHandle));
        if (uri != null)
        {
            return new DocumentInfo
            {
                DocumentGroupName = uri.Host,
                DocumentName = uri.ToString(),
                DocumentType = "Browser"
            };
        }
        return null;
    }
}
