/*
 * Derives a document path and name from a window title using tab-separated regex rules read from a
 * local and a common rules file. The Rules property loads both files lazily, local rules first, so
 * a local rule is tried before a common one for the same process. The first read of the local path
 * starts a watcher whose change event clears the loaded rules, so the next GetDocument reloads
 * them. A recent-file cache is checked before any rule runs, and results may be refined through
 * the jump list retriever. Rule access, reload resets and watcher teardown all run under one lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver( DocumentCacheOption = default( DocumentCacheOption ), CallOrder = 11 )]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string _commonRulesDir;
        private readonly string _localRulesDir;

        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        /// <summary>
        /// Holds DocumentInfo results that GetDocument stores and then consults before evaluating
        /// any rule.
        /// </summary>
        private readonly RecentFileCache _recentFileCache;

        public CustomTitleRetreiver( string commonRulesDir, string localRulesDir,
            JumpListRecentFileRetriever jumpListRecentFileRetriever )
        {
            _commonRulesDir = commonRulesDir;
            _localRulesDir = localRulesDir;
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _recentFileCache = new RecentFileCache();
        }

        private CustomTitleFileWatcher _watcher;
        private string _localRulesFilePath;
        private string _commonRulesFilePath;
        /// <summary>
        /// Null means the rules must be loaded on next access; the watcher's change handler sets it
        /// back to null.
        /// </summary>
        private TitleRule[] _rules;

        private string LocalRulesFilePath
        {
            get
            {
                // The field is assigned before InitializeFileWatcher runs because that method
                // reads this property again; with the field already set, the second read returns
                // without starting another watcher.
                if( _localRulesFilePath == null )
                {
                    _localRulesFilePath = GetLocalRulesFilePath();
                    InitializeFileWatcher();
                }

                return _localRulesFilePath;
            }
        }

        private string CommonRulesFilePath => _commonRulesFilePath ?? ( _commonRulesFilePath = GetCommonRulesFilePath() );

        private TitleRule[] Rules
        {
            get
            {
                // Union uses TitleRule's default reference equality, so no rules are merged as
                // duplicates; it keeps every rule with the local file's rules ahead of the common
                // file's.
                return _rules ?? ( _rules =
                    LoadRulesFromFile( LocalRulesFilePath ).Union( LoadRulesFromFile( CommonRulesFilePath ) )
                        .ToArray() );
            }
        }

        public string GetCommonRulesFilePath()
        {
            return Path.Combine( _commonRulesDir, "ManicTime.CustomTitle.rules" );
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine( _localRulesDir, "ManicTime.CustomTitle.rules" );
        }

        /// <summary>
        /// Serializes GetDocument, Dispose and the watcher's reset of _rules, so a reload cannot
        /// happen in the middle of a rule scan.
        /// </summary>
        private readonly object _lockObject = new object();

        public DocumentInfo GetDocument( ApplicationInfo application )
        {
            lock( _lockObject )
            {
                if( Rules != null )
                {
                    // A cached result short-circuits all regex work for this application.
                    var cachedDocument = _recentFileCache.GetOrClearFromCache( application );
                    if( cachedDocument != null )
                    {
                        return cachedDocument;
                    }

                    // Process names are compared case-insensitively, and the first rule that
                    // yields a non-empty path wins.
                    foreach( var rule in Rules.Where( t =>
                        string.Equals( application.ProcessName, t.ProcessName, StringComparison.OrdinalIgnoreCase ) ) )
                    {
                        string documentPath = string.Empty;
                        string documentName = string.Empty;

                        // With a replacement, the whole title is rewritten and the result becomes
                        // the path. A rule whose pattern does not match is skipped.
                        if( rule.TitleReplacement != null )
                        {
                            if( !TryReplaceByRegex( application.WindowTitle,
                                rule.TitlePattern, rule.TitleReplacement,
                                out documentPath ) )
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // ReSharper disable once PossibleNullReferenceException
                            var match = Regex.Match( application.WindowTitle, rule.TitlePattern );

                            // Without a replacement, the path is the first capture group that is
                            // non-empty after trimming. For example, pattern "^(.*) - Editor$" on
                            // "notes.txt - Editor" gives "notes.txt". A pattern with no groups
                            // leaves the path empty.
                            if( match.Success && match.Groups.Count >= 2 )
                            {
                                for( var i = 1; i < match.Groups.Count; i++ )
                                {
                                    documentPath = match.Groups[i].ToString().Trim();
                                    if( !string.IsNullOrEmpty( documentPath ) )
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // The document name is extracted the same way as the path, but from
                        // DocumentPattern. When no DocumentPattern is given, the name falls back
                        // to the path.
                        if( rule.DocumentPattern != null )
                        {
                            if( rule.DocumentReplacement != null )
                            {
                                if( !TryReplaceByRegex( application.WindowTitle,
                                    rule.DocumentPattern, rule.DocumentReplacement,
                                    out documentName ) )
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                // ReSharper disable once PossibleNullReferenceException
                                var match = Regex.Match( application.WindowTitle, rule.DocumentPattern );

                                if( match.Success && match.Groups.Count >= 2 )
                                {
                                    for( var i = 1; i < match.Groups.Count; i++ )
                                    {
                                        documentName = match.Groups[i].ToString().Trim();
                                        if( !string.IsNullOrEmpty( documentName ) )
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            documentName = documentPath;
                        }

                        // An empty path makes the loop move on to the next matching rule. If no
                        // rule produces a path, the method returns null.
                        if( !string.IsNullOrEmpty( documentPath ) )
                        {
                            if( _jumpListRecentFileRetriever.IsEnabled )
                            {
                                // ProcessId must have a value here, since .Value on an empty
                                // nullable throws.
                                var (recentFilePath, isFileInRecentFilesCollection) =
                                    _jumpListRecentFileRetriever.GetRecentFilePathDocument( documentPath,
                                            application.ProcessId!.Value )
                                        ;

                                // The jump-list path, when found, replaces the regex-derived name.
                                // The regex path stays as the group name.
                                var documentInfo = new DocumentInfo
                                                   {
                                                       DocumentGroupName = documentPath,
                                                       DocumentName = recentFilePath ?? documentName,
                                                       DocumentType = "file"
                                                   }
                                    ;

                                if( isFileInRecentFilesCollection )
                                {
                                    // While the file is listed but its path is not yet resolved
                                    // and the retry limit is not exceeded, the result is returned
                                    // uncached so a later call can look it up again.
                                    if( recentFilePath == null && !_recentFileCache.
                                            CheckJumpListFileRetryExceeded( true ) )
                                    {
                                        return documentInfo;
                                    }

                                    // A result is cached only if the file is in the recent-files
                                    // collection. Otherwise it is returned without caching and
                                    // recomputed on the next call.
                                    _recentFileCache.Cache( application, documentInfo );
                                }

                                return documentInfo;
                            }

                            var newDocumentInfo = new DocumentInfo
                                                  {
                                                      DocumentGroupName = documentPath, DocumentName = documentName,
                                                      DocumentType = "file"
                                                  }
                                ;

                            // Without the jump list, every successful match is cached.
                            _recentFileCache.Cache( application, newDocumentInfo );

                            return newDocumentInfo;
                        }
                    }
                }

                return null;
            }
        }

        private bool TryReplaceByRegex( string applicationWindowTitle, string pattern,
            string replacement, out string newString )
        {
            var matchCount = 0;

            // The evaluator counts matches because Regex.Replace returns the input unchanged when
            // nothing matches, so the returned string alone cannot show failure. m.Result expands
            // substitutions such as "$1" in the replacement.
            newString = Regex.Replace( applicationWindowTitle, pattern, m =>
            {
                matchCount++;
                return m.Result( replacement );
            } );

            return matchCount > 0;
        }

        /// <summary>
        /// Stops the watcher. The local path stays set, so a later access of LocalRulesFilePath
        /// does not start a new one.
        /// </summary>
        public void Dispose()
        {
            lock( _lockObject )
            {
                FinalizeFileWatcher();
            }
        }

        private void InitializeFileWatcher()
        {
            try
            {
                // Any existing watcher is detached first so that two watchers never both reset the
                // rules.
                FinalizeFileWatcher();

                _watcher = new CustomTitleFileWatcher( LocalRulesFilePath );

                _watcher.Start();

                _watcher.Changed += FileSystemWatcherChanged;
            }
            catch( Exception exception )
            {
                // A watcher failure is only logged, so rules still load but are not reloaded when
                // the file changes.
                ApplicationLog.WriteError( exception );
            }
        }

        private void FinalizeFileWatcher()
        {
            if( _watcher != null )
            {
                _watcher.Changed -= FileSystemWatcherChanged;
                _watcher.Stop();
                _watcher = null;
            }
        }

        /// <summary>
        /// Only clears the rules. Reading the file is deferred until the next GetDocument, under
        /// the same lock.
        /// </summary>
        private void FileSystemWatcherChanged( object sender, EventArgs e )
        {
            lock( _lockObject )
            {
                _rules = null;
            }
        }

        private static TitleRule[] LoadRulesFromFile( string fileName )
        {
            try
            {
                var text = String.Empty;

                // A missing file leaves the text empty, so it yields no rules rather than an
                // error.
                IOHelper.PerformIOActionWithRetry( () =>
                {
                    if( File.Exists( fileName ) )
                    {
                        text = File.ReadAllText( fileName, Encoding.UTF8 );
                    }
                } );

                // A line is kept only if it does not start with "#" and has a tab after at least
                // one character. This guarantees that parts[1] exists. For example,
                // "notepad\t^(.*) - Notepad$" becomes ProcessName "notepad" with TitlePattern
                // "^(.*) - Notepad$" and no optional parts.
                return
                    text.Split( new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries )
                        .Where( t => !t.StartsWith( "#" ) && t.IndexOfAny( new[] { '\t' } ) > 0 )
                        .Select( t =>
                        {
                            var parts = t.Split( '\t', StringSplitOptions.None );
                            return new TitleRule
                                   {
                                       ProcessName = parts[0].Trim(), TitlePattern = parts[1].Trim(),
                                       DocumentPattern = ReadOptionalPart( parts, 2 ),
                                       TitleReplacement = ReadOptionalPart( parts, 3 ),
                                       DocumentReplacement = ReadOptionalPart( parts, 4 )
                                   };
                        } ).ToArray();
            }
            catch( Exception ex )
            {
                // Any read or parse error yields an empty rule set for this file, so the other
                // file's rules are still used.
                ApplicationLog.WriteError( ex );
                return new TitleRule[0];
            }
        }

        /// <summary>
        /// Returns null for a missing or whitespace-only column. A null matters to GetDocument: a
        /// null TitleReplacement selects capture-group extraction, and a null DocumentPattern makes
        /// the name equal the path. For example, "a\tb\t\tx" gives a null DocumentPattern and a
        /// TitleReplacement of "x".
        /// </summary>
        internal static string ReadOptionalPart( string[] parts, int index )
        {
            if( parts.Length > index )
            {
                var section = parts[index];
                section = section?.Trim();
                if( section != null && !string.IsNullOrEmpty( section ) )
                {
                    return section;
                }
            }

            return null;
        }

        /// <summary>
        /// Column order in a rule line is process name, title pattern, document pattern, title
        /// replacement and document replacement. The first two columns are required.
        /// </summary>
        private class TitleRule
        {
            public string ProcessName { get; set; }

            public string TitlePattern { get; set; }

            public string DocumentPattern { get; set; }

            public string TitleReplacement { get; set; }

            public string DocumentReplacement { get; set; }
        }
    }
}
