/*
 * Reports which document is active in a running application by making late-bound COM calls, but
 * only for a process whose name matches a decoded constant. GetDocumentInfo attaches to the
 * running object registered as "Inventor.Application". It reads ActiveDocument and then its
 * FullFileName through CallMethod, and builds a file-type DocumentInfo from the result. Each
 * successful read is stored under the window title in a per-instance dictionary. When the server
 * answers that it is busy, the stored entry is returned instead. Any other failure is logged and
 * yields null.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.AutoDeskInventor;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Application)]
public class InventorRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Holds the last document read for each window title; the busy-server path reads it back.
    /// </summary>
    private readonly Dictionary<string, DocumentInfo> _cachedDocuments = new Dictionary<string, DocumentInfo>();

    /// <summary>
    /// HRESULT of a COM call that the server rejected because it is busy; the filter casts HResult
    /// to uint to compare against it.
    /// </summary>
    private const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010A;

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        string base64String = "aW52ZW50b3I=";
        byte[] data = Convert.FromBase64String(base64String);
        string decodedString = Encoding.UTF8.GetString(data);
        // Ordinal, case-insensitive match; the decoding is repeated on every check.
        return string.Equals(application.ProcessName,decodedString, StringComparison.OrdinalIgnoreCase);
        
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        try
        {
            var inventor = MarshalEx.GetActiveObject("Inventor.Application");
            var activeDocument = CallMethod(inventor, "ActiveDocument", BindingFlags.GetProperty, Array.Empty<object>());
            // With no open document there is nothing to report, and the cache is left unchanged.
            if (activeDocument == null)
            {
                return null;
            }

            var fullFileName = (string)CallMethod(activeDocument, "FullFileName", BindingFlags.GetProperty, Array.Empty<object>());
            // The group name is the last segment of the path: for example, C:\parts\gear.ipt gives
            // gear.ipt.
            var document = new DocumentInfo
            {
                DocumentGroupName = Path.GetFileName(fullFileName),
                DocumentName = fullFileName,
                DocumentType = "file"
            };
            // Overwrites any earlier entry for this title, so only the most recent read is kept.
            _cachedDocuments[application.WindowTitle] = document;
            return document;
        }
        catch (COMException ex) when ((uint)ex.HResult == RPC_E_SERVERCALL_RETRYLATER)
        {
            // A busy program can't answer; the document last seen under this title stands in.
            return _cachedDocuments.GetValueOrDefault(application.WindowTitle);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }
    }

    /// <summary>
    /// Late-bound COM call through reflection; the member's own exception is thrown unwrapped.
    /// </summary>
    private static object CallMethod(object source, string methodName, BindingFlags flags, params object[] parameters)
    {
        // The DoNotWrapExceptions flag lets the COMException filter in GetDocumentInfo see the
        // busy HRESULT directly.
        return source.GetType().InvokeMember(methodName, flags | BindingFlags.DoNotWrapExceptions, null, source, parameters);
    }

}
