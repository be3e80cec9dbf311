using System;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;

namespace Plugins.Brave;

/// <summary>
/// Serves Brave 89 through 91; from 92 on, the tree differs and Brave92UrlRetreiver takes over.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerTitle, CallOrder = 3)]
public class Brave89UrlRetreiver : IDocumentRetreiver
{
    private Brave89Automation automation;

    private ILogger<Brave89UrlRetreiver> logger;

    public Brave89UrlRetreiver(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<Brave89UrlRetreiver>();
        automation = new Brave89Automation(loggerFactory);
    }

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        if (IsBraveEdition(application.ProcessName, application.ProductMajorPart, application.WindowTitle))
        {
            try
            {
                // Automation errors are logged and become a null document, so one bad window does
                // not stop tracking.
                return automation.GetDocumentFromProcess(application.WindowHandle);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
        return null;
    }

    /// <summary>
    /// Range check: 89 &lt;= version &lt; 92. A null version fails both comparisons. The window
    /// title is not used.
    /// </summary>
    private static bool IsBraveEdition(string processName, int? majorVersion, string windowTitle)
    {
        if (BraveHelpers.MatchesProcessName(processName))
        {
            return majorVersion >= 89 && majorVersion < 92;
        }
        return false;
    }
}
