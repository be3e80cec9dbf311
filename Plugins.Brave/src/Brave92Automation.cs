using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using UIAComWrapper;

namespace Plugins.Brave;

/// <summary>
/// From Brave 92 the address bar sits one Pane deeper than in the 89 layout. Adding or removing a
/// node breaks the lookup.
/// </summary>
public class Brave92Automation : IAutomationDocumentRetreiver
{
    private readonly AutomationPath path;

    private readonly ILogger<Brave92Automation> logger;

    public Brave92Automation(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<Brave92Automation>();
        AutomationNodeRule[] nodes = new AutomationNodeRule[]
        {
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.Pane),
            new AutomationNodeRule(ControlType.ToolBar),
            new AutomationNodeRule(ControlType.Group),
            new AutomationNodeRule(ControlType.Edit)
        };
        // The third argument is true, as in the other paths.
        path = new AutomationPath(nodes, logger, true);
    }

    public bool TestRules(nint windowHandle)
    {
        logger.LogDebug("Trying TestRules");
        return path.TestPath(windowHandle);
    }

    /// <summary>
    /// Uses the host for grouping and the full URI for the name. Null is returned when the text
    /// does not parse.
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
