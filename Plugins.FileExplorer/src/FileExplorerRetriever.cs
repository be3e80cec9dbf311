using System.IO;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer;

/// <summary>
/// The folder an explorer window shows, read from its title when the shell shows the full path
/// there.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerTitle)]
public class FileExplorerRetriever : DocumentRetreiverBase
{
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return application.ProcessName.IsAnyOfIgnoringCase(new[] { "explorer" });
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        var path = application.WindowTitle;
        // Only a full path of an existing folder names the folder; a bare folder name is ambiguous.
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) || !Directory.Exists(path))
        {
            return null;
        }

        return new DocumentInfo
        {
            DocumentGroupName = new DirectoryInfo(path).Name,
            DocumentName = path,
            DocumentType = "folder"
        };
    }
}
