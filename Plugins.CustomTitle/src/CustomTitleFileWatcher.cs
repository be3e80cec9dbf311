/*
 * Watches one file path and raises Changed when that file is created, changed, deleted or renamed,
 * or when its containing directory is renamed while the file is present. Both watchers sit on the
 * grandparent directory with subdirectories included, so renames of the containing directory
 * itself are seen. Start always tears down earlier watchers through Stop before creating new ones.
 * syncRoot serializes Start, Stop and file-event handling, but the directory-rename handler runs
 * without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
  public class CustomTitleFileWatcher
  {
    private readonly object syncRoot;
    private FileSystemWatcher fileWatcher;
    private FileSystemWatcher directoryWatcher;
    private readonly string filePath;
    private readonly string fileName;
    private readonly string directoryPath;
    private readonly string parentDirectoryPath;

    public event EventHandler Changed;

    public CustomTitleFileWatcher(string path)
    {
      syncRoot = new object();
      // An empty handler keeps Changed non-null, so RaiseChanged can invoke it without a null
      // check.
      Changed = delegate {
      };
      filePath = path;
      directoryPath = Path.GetDirectoryName(path);
      // For C:\a\b\title.txt, directoryPath is C:\a\b and parentDirectoryPath is C:\a.
      parentDirectoryPath = Path.GetDirectoryName(directoryPath);
      fileName = Path.GetFileName(path);
    }

    public void Start()
    {
      lock (syncRoot)
      {
        try
        {
          // The lock is reentrant for the same thread, so calling Stop here is allowed, and
          // repeated Start calls replace the watchers instead of stacking them.
          Stop();
          directoryWatcher = new FileSystemWatcher(parentDirectoryPath);
          directoryWatcher.IncludeSubdirectories = true;
          directoryWatcher.EnableRaisingEvents = true;
          directoryWatcher.Renamed += OnDirectoryRenamed;
          // The filter is a bare file name, so same-named files in any subdirectory also fire, and
          // OnFileChanged keeps only the exact path.
          fileWatcher = new FileSystemWatcher(parentDirectoryPath, fileName);
          fileWatcher.IncludeSubdirectories = true;
          fileWatcher.EnableRaisingEvents = true;
          fileWatcher.Changed += OnFileChanged;
          fileWatcher.Created += OnFileChanged;
          fileWatcher.Deleted += OnFileChanged;
          fileWatcher.Renamed += OnFileChanged;
        }
        catch (Exception ex)
        {
          // Setup failures are logged and not rethrown to the caller.
          ApplicationLog.WriteError(ex);
        }
      }
    }

    public void Stop()
    {
      lock (syncRoot)
      {
        if (fileWatcher != null)
        {
          fileWatcher.EnableRaisingEvents = false;
          fileWatcher.Renamed -= OnFileChanged;
          fileWatcher.Changed -= OnFileChanged;
          fileWatcher.Deleted -= OnFileChanged;
          fileWatcher.Created -= OnFileChanged;
          fileWatcher.Dispose();
          fileWatcher = null;
        }
        if (directoryWatcher != null)
        {
          directoryWatcher.EnableRaisingEvents = false;
          directoryWatcher.Renamed -= OnDirectoryRenamed;
          directoryWatcher.Dispose();
          directoryWatcher = null;
        }
      }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
      lock (syncRoot)
      {
        // A null fileWatcher means Stop has run, so late events are dropped.
        if (fileWatcher != null)
        {
          if (string.Compare(e.FullPath, filePath, StringComparison.Ordinal) == 0)
          {
            RaiseChanged();
          }
        }
      }
    }

    private void OnDirectoryRenamed(object sender, RenamedEventArgs e)
    {
      // Fires when the directory is renamed away and the file sits at the new location, when a
      // directory holding the file is renamed into directoryPath, or when the file's own path was
      // renamed.
      if ((string.Compare(e.OldFullPath, directoryPath, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(e.FullPath, fileName))) || (string.Compare(e.FullPath, directoryPath, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(e.FullPath, fileName))) || string.Compare(e.OldFullPath, filePath, StringComparison.Ordinal) == 0)
      {
        RaiseChanged();
      }
    }

    private void RaiseChanged()
    {
      Changed(this, EventArgs.Empty);
    }
  }
}
