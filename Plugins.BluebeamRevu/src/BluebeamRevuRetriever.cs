/*
 * Maps a Bluebeam Revu window to the PDF it shows. The file name is cut from the window title,
 * then looked up in Revu's recent-files data file for that major version, which DocumentReader
 * parses and this class caches per version. CheckForProcess gates by process name. GetDocumentInfo
 * runs title extraction, cache refresh and lookup in that order, and any failure is logged and
 * yields null. The two dictionaries share the version key and are updated together, so the
 * timestamp check matches the entries it guards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.BluebeamRevu;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Global)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Last UTC write time of each version's data file when it was last parsed; a missing key reads
    /// as DateTime.MinValue, which forces a parse.
    /// </summary>
    private readonly Dictionary<int, DateTime> _cacheFileStamp = [];
    /// <summary>
    /// Per major version, entries keyed by file name without extension; an empty dictionary marks a
    /// version whose file was missing.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentEntry>> _cachedRecentFiles = [];

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        var processName = application.ProcessName;
        if (processName is null)
        {
            return false;
        }

        return processName.IsAnyOfIgnoringCase(new[] { "Revu", "Revu2016Prof" });
    }

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        // The major version selects the data file's folder, so without it no lookup is possible.
        if (application.ProductMajorPart is null)
        {
            return null;
        }

        try
        {
            var windowTitle = ExtractFileNameFromWindowTitle(application.WindowTitle);
            if (windowTitle is null)
            {
                return null;
            }

            LoadCacheFileIfNeeded(application.ProductMajorPart.Value);
            // A trailing '*' is dropped before lookup, so a title part like "Plan*" finds the key
            // "Plan".
            var cachedFile = _cachedRecentFiles.GetValueOrDefault(application.ProductMajorPart.Value)?.GetValueOrDefault(windowTitle.TrimEnd('*'));

            if (cachedFile is null)
            {
                ApplicationLog.WriteInfo("Document '" + windowTitle + "' not found in the Bluebeam's cached file.");
                return null;
            }

            return ToDocumentInfo(cachedFile);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }
    }

    private string? ExtractFileNameFromWindowTitle(string? windowTitle)
    {
        if (string.IsNullOrEmpty(windowTitle))
        {
            return null;
        }

        // The first pattern takes the shortest text before " - Revu", so "Plan - Revu 20" yields
        // "Plan"; only if it fails is the "Revu - Plan - Session" form tried.
        return ExtractWindowsTitleWithRecentFileName(@"(?<filename>.+?)(?:\s-\s)Revu") ??
               ExtractWindowsTitleWithRecentFileName(@"Revu\s-\s(?<filename>.*?)(?:\s-\sSession)");

        string? ExtractWindowsTitleWithRecentFileName(string regex)
        {
            Match match;
            try
            {
                match = Regex.Match(windowTitle, regex);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }

            if (!match.Success || match.Groups.Count < 2)
            {
                return null;
            }

            // Skip(1) drops group 0, the whole match, leaving the named filename group, trimmed of
            // spaces.
            return match.Groups.Cast<Group>().Skip(1).Select(x => x.ToString().Trim()).FirstOrDefault();
        }
    }

    private void LoadCacheFileIfNeeded(int version)
    {
        var path = GetRecentFilesFilePath(version);
        var fileInfo = new FileInfo(path);
        // A missing file is logged and recorded as empty only once per version; entries from an
        // earlier successful load are kept as they are.
        if (!fileInfo.Exists)
        {
            if (!_cachedRecentFiles.ContainsKey(version))
            {
                ApplicationLog.WriteError($"Bluebeam's cache file, {fileInfo.FullName}, was not found.");
                _cachedRecentFiles.Add(version, ReadOnlyDictionary<string, DocumentEntry>.Empty);
            }
            return;
        }

        // Reparse only when the file's UTC write time differs from the one stored at the last
        // parse.
        if (_cachedRecentFiles.GetValueOrDefault(version) is not null &&
            fileInfo.LastWriteTimeUtc == _cacheFileStamp.GetValueOrDefault(version))
        {
            return;
        }

        // Entries are keyed by name without extension; when several share one, such as A.pdf in
        // two folders, only the entry with the newest LastWriteTime is kept.
        _cachedRecentFiles[version] = ReadRecentFiles(fileInfo)
            .Select(x => new { Name = Path.GetFileNameWithoutExtension(x.FileName), Entry = x })
            .GroupBy(x => x.Name)
            .Select(x => x.OrderByDescending(x => x.Entry.LastWriteTime).First())
            .ToDictionary(x => x.Name, x => x.Entry);

        // Stored even when reading failed and gave an empty list, so a broken file is not reread
        // until its write time changes.
        _cacheFileStamp[version] = fileInfo.LastWriteTimeUtc;
    }

    private DocumentEntry[] ReadRecentFiles(FileInfo fileInfo)
    {
        try
        {
            using var fileStream = fileInfo.OpenRead();
            using var binaryReader = new BinaryReader(fileStream, Encoding.UTF8);
            return DocumentReader.ReadDocuments(binaryReader);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError("Failed reading Bluebeam's cache file " + fileInfo.FullName + ".\nException: {0}", ex);
            return [];
        }
    }

    private DocumentInfo ToDocumentInfo(DocumentEntry file)
    {
        // DocumentType is always "pdf", whatever the entry's extension.
        return new DocumentInfo
        {
            DocumentGroupName = file.FileName,
            DocumentName = Path.Combine(file.Directory, file.FileName),
            DocumentType = "pdf"
        };
    }

    private string GetRecentFilesFilePath(int version)
    {
        // For version 20 this gives LocalApplicationData\Bluebeam_Software\Bluebeam
        // Revu\20\Revu\Mru.data.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var revuData = $@"Bluebeam_Software\Bluebeam Revu\{version}";
        var path = Path.Combine(path1: appData, path2: revuData);
        return Path.Combine(path, @"Revu\Mru.data");
    }
}
