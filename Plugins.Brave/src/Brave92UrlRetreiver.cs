using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;

namespace Plugins.Brave;

/// <summary>
/// Same call order as the 89 retriever. The version ranges do not overlap, so at most one of them
/// claims a window.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerTitle, CallOrder = 3)]
public class Brave92UrlRetreiver : IDocumentRetreiver
{
    private readonly ILogger<Brave92UrlRetreiver> logger;
    private readonly Brave92Automation automation;
    public Brave92UrlRetreiver(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<Brave92UrlRetreiver>();
        automation = new Brave92Automation(loggerFactory);
    }

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        if (IsBraveEdition(application.ProcessName, application.ProductMajorPart, application.WindowTitle))
        {
            try
            {
                // Exceptions are logged and turned into null, so an automation failure never
                // reaches the tracker.
                return automation.GetDocumentFromProcess(application.WindowHandle);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Brave90Retreiver failed");
            }
        }
        return null;
    }

    /// <summary>
    /// Open-ended: every version from 92 upward is claimed until a later layout needs its own path.
    /// </summary>
    private static bool IsBraveEdition(string processName, int? majorVersion, string windowTitle)
    {
        if (BraveHelpers.MatchesProcessName(processName))
        {
            return majorVersion >= 92;
        }
        return false;
    }
}
