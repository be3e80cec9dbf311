using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Plugins.AutoDeskInventor;

/// <summary>
/// Detected documents are cached per application rather than per document.
/// </summary>
[DocumentRetreiverAttribute(DocumentCacheOption = DocumentCacheOption.Application)]
public class InventorRetriever : DocumentRetreiverBase
{
    private readonly Dictionary<string, DocumentInfo> _cachedDocuments = new Dictionary<string, DocumentInfo>();

    private const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010A;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        string base64String = "aW52ZW50b3I=";
        byte[] data = Convert.FromBase64String(base64String);
        // The decoded bytes are read as UTF-8, so the result is whatever text the Base64 literal
        // encodes.
        string decodedString = Encoding.UTF8.GetString(data);
        // The process name must equal the decoded string exactly apart from letter case; ordinal
        // comparison avoids culture-specific case rules, and any extra prefix or suffix in the
        // name fails the match.
        return string.Equals(application.ProcessName,decodedString, StringComparison.OrdinalIgnoreCase);
        
    }

}
