using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Remembers the document found for one application window while its title stays the same.
/// </summary>
public class RecentFileCache
{
    /// <summary>
    /// Tries for a file that the recent files list before its path is taken as unknown.
    /// </summary>
    private const int MaxJumpListFileRetries = 3;

    private (int? ProcessId, string WindowTitle) _window;
    private DocumentInfo _document;
    private int _jumpListFileRetries;

    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        var window = (application.ProcessId, application.WindowTitle);
        if (window != _window)
        {
            // Another window or title: what was found for the last one no longer holds.
            _window = window;
            _document = null;
            _jumpListFileRetries = 0;
        }

        return _document;
    }

    public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
    {
        _window = (application.ProcessId, application.WindowTitle);
        _document = documentInfo;
    }

    public bool CheckJumpListFileRetryExceeded(bool addRetry)
    {
        if (addRetry)
        {
            _jumpListFileRetries++;
        }

        return _jumpListFileRetries >= MaxJumpListFileRetries;
    }
}
