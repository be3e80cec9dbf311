using System.IO;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds a file's full path in the user's recent-files jump lists.
/// </summary>
public class JumpListRecentFileRetriever
{
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _automaticDestinations = new();
    private volatile bool _isEnabled;

    public bool IsEnabled => _isEnabled;

    public void SetIsEnabled(bool isEnabled)
    {
        _isEnabled = isEnabled;
    }

    /// <summary>
    /// The path of the newest jump-list entry with this file name, or null; and whether the Recent
    /// folder holds a shortcut for the file.
    /// </summary>
    public (string recentFilePath, bool isFileInRecentFilesCollection) GetRecentFilePathDocument(string fileName, int processId)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var recentDir = Path.Combine(appData, @"Microsoft\Windows\Recent");
        var isFileInRecentFilesCollection = File.Exists(Path.Combine(recentDir, fileName + ".lnk"));

        var automaticDestinationsDir = new DirectoryInfo(Path.Combine(appData, @"Microsoft\Windows\Recent\AutomaticDestinations"));
        if (!automaticDestinationsDir.Exists)
        {
            return (null, isFileInRecentFilesCollection);
        }

        var recentFilePath = automaticDestinationsDir.GetFiles("*.automaticDestinations-ms")
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .SelectMany(file => GetAutomaticDestination(file).DestListEntries)
            .Select(entry => entry.Path)
            .FirstOrDefault(path => string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase));

        return (recentFilePath, isFileInRecentFilesCollection);
    }

    /// <summary>
    /// A list is parsed again only when its file's write time changed.
    /// </summary>
    private AutomaticDestination GetAutomaticDestination(FileInfo file)
    {
        if (!_automaticDestinations.TryGetValue(file.FullName, out var cached) || cached.Timestamp != file.LastWriteTimeUtc)
        {
            cached = new AutomaticDestinationWithTimestamp(new AutomaticDestination(File.ReadAllBytes(file.FullName), file.FullName), file.LastWriteTimeUtc);
            _automaticDestinations[file.FullName] = cached;
        }

        return cached.AutomaticDestination;
    }
}
