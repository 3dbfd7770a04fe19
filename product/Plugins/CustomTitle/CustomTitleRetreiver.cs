/*
 * Matches a tracked application's process name and window title against tab-separated rules, and
 * turns the first rule that yields a non-empty group name into a document with a group and a
 * document name. Rules come from a local and a common rules file and load lazily on first use.
 * Resolving the local path also starts a file watcher, whose change event discards the loaded
 * rules so the next call rereads both files. GetDocument, the change handler and Dispose share one
 * lock, so rule reloads and watcher shutdown never interleave with matching.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

/// <summary>
/// CustomTitle
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheForApp, CallOrder = 11)]
public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
{
    private readonly string _commonRulesDirPath;
    private readonly string _localRulesDirPath;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;

    private readonly RecentFileCache _recentFileCache;

    private CustomTitleFileWatcher _fileWatcher;

    /// <summary>
    /// Null until first read; its getter starts the watcher at that moment.
    /// </summary>
    private string _localRulesFilePath;
    private string _commonRulesFilePath;
    /// <summary>
    /// Null until loaded, and reset to null by OnFileChanged so the next access rereads both files.
    /// </summary>
    private TitleRule[] _rules;

    private string LocalRulesFilePath
    {
        get
        {
            if (_localRulesFilePath == null)
            {
                // The field is assigned before StartWatcher, which reads this property again;
                // assigning first stops that read from calling StartWatcher recursively.
                _localRulesFilePath = GetLocalRulesFilePath();
                StartWatcher();
            }

            return _localRulesFilePath;
        }
    }

    private string CommonRulesFilePath =>
        _commonRulesFilePath ?? (_commonRulesFilePath = GetCommonRulesFilePath());

    /// <summary>
    /// Local rules come before common ones, so for the same process a local rule is tried first.
    /// </summary>
    private TitleRule[] Rules =>
        _rules ?? (_rules = ReadRules(LocalRulesFilePath).Union(ReadRules(CommonRulesFilePath)).ToArray());

    /// <summary>
    /// Gets the path to the file containing common rules
    /// </summary>
    /// <returns></returns>
    public string GetCommonRulesFilePath()
    {
        return Path.Combine(_commonRulesDirPath, @"CustomTitle.txt");
    }

    /// <summary>
    /// Gets the path to the file containing local rules
    /// </summary>
    /// <returns></returns>
    public string GetLocalRulesFilePath()
    {
        return Path.Combine(_localRulesDirPath, @"CustomTitle.txt");
    }

    public CustomTitleRetreiver(
        string commonRulesDir,
        string localRulesDir,
        JumpListRecentFileRetriever jumpListRecentFileRetriever)
    {
        _commonRulesDirPath = commonRulesDir;
        _localRulesDirPath = localRulesDir;
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _recentFileCache = new RecentFileCache();
    }

    /// <summary>
    /// Guards the rule array, the cache and the watcher across GetDocument, OnFileChanged and
    /// Dispose.
    /// </summary>
    private readonly object _syncLock = new();

    /// <summary>
    /// Check if there is a matching rule for the application title
    /// </summary>
    /// <param name="application">Application info</param>
    /// <returns>A document if a match was found, null otherwise</returns>
    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        lock (_syncLock)
        {
            if (Rules == null)
                return null;

            // The recent file cache is consulted before any rule, so a cached result returns
            // without matching.
            var cached = _recentFileCache.GetOrClearFromCache(application);
            if (cached != null) return cached;

            // Process names must match exactly and case-sensitively; rules are tried in array
            // order until one produces a group name.
            foreach (var rule in Rules.Where(
                         r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.InvariantCulture)))
            {
                // apply optional title match rule
                string groupName;
                // With a replacement, the group name is the whole title with each match expanded,
                // e.g. title "Report.docx - Word", pattern "(.*) - Word", replacement "$1" gives
                // "Report.docx"; no match skips the rule.
                if (rule.TitleReplacement != null)
                {
                    if (!TryApplyStringMatchRule(application.WindowTitle, rule.TitlePattern,
                            rule.TitleReplacement,
                            out groupName)) continue;
                }
                else
                {
                    // Without a replacement, the group name is the first capture group that is
                    // non-empty after trimming, e.g. "(a)?(b)" on "b" yields "b"; a pattern with
                    // no groups or no match leaves it null.
                    var match = Regex.Match(application.WindowTitle, rule.TitlePattern);
                    if (match.Success && match.Groups.Count >= 2)
                    {
                        string candidateGroupName = null;
                        for (var i = 1; i < match.Groups.Count; i++)
                        {
                            candidateGroupName = match.Groups[i].ToString().Trim();
                            if (!string.IsNullOrEmpty(candidateGroupName))
                            {
                                break;
                            }
                        }

                        groupName = candidateGroupName;
                    }
                    else
                    {
                        groupName = null;
                    }
                }

                string documentName;
                // The document name is taken from the title the same way, using the document
                // pattern and replacement.
                if (rule.DocumentPattern != null)
                {
                    if (rule.DocumentReplacement != null)
                    {
                        if (!TryApplyStringMatchRule(application.WindowTitle, rule.DocumentPattern,
                                rule.DocumentReplacement,
                                out var candidateDocumentName)) continue;
                        documentName = candidateDocumentName;
                    }
                    else
                    {
                        var documentMatch = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                        if (documentMatch.Success && documentMatch.Groups.Count >= 2)
                        {
                            string candidateDocumentName = null;
                            for (var i = 1; i < documentMatch.Groups.Count; i++)
                            {
                                candidateDocumentName = documentMatch.Groups[i].ToString().Trim();
                                if (!string.IsNullOrEmpty(candidateDocumentName))
                                {
                                    break;
                                }
                            }

                            documentName = candidateDocumentName;
                        }
                        else
                        {
                            // When the document pattern fails to match, documentName is empty but the
                            // rule can still succeed on groupName. In that case the document name
                            // is empty unless a jump-list path replaces it.
                            documentName = "";
                        }
                    }
                }
                else
                {
                    // With no document pattern, the document name equals the group name.
                    documentName = groupName;
                }

                // An empty or null group name rejects this rule and moves on to the next one for
                // the process.
                if (!string.IsNullOrEmpty(groupName))
                {
                    DocumentInfo di;
                    if (_jumpListRecentFileRetriever.IsEnabled)
                    {
                        // ProcessId must have a value here, as .Value on an empty nullable throws.
                        var (fullPath, exact) =
                            _jumpListRecentFileRetriever.GetRecentFilePathDocument(groupName, application.ProcessId!.Value);
                        di = new DocumentInfo
                        {
                            DocumentGroupName = groupName,
                            DocumentName = fullPath ?? documentName,
                            DocumentType = "Custom Title"
                        };
                        // The document is returned either way, but it is cached only when the
                        // lookup reports exact and either a path was found or the retry check
                        // returns true; otherwise the next call looks the path up again.
                        if (exact)
                        {
                            if (fullPath != null || _recentFileCache.CheckJumpListFileRetryExceeded(true))
                            {
                                _recentFileCache.Cache(application, di);
                            }
                        }
                    }
                    else
                    {
                        di = new DocumentInfo
                        {
                            DocumentGroupName = groupName,
                            DocumentName = documentName,
                            DocumentType = "Custom Title"
                        };
                        // Without jump list lookup, every match is cached.
                        _recentFileCache.Cache(application, di);
                    }

                    return di;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Replaces every match of the pattern in s with the expanded replacement while counting
    /// matches; text outside matches is kept, e.g. "a-b" with "-" and "+" gives "a+b" and returns
    /// true.
    /// </summary>
    private bool TryApplyStringMatchRule(string s, string match, string replace, out string result)
    {
        var matches = 0;
        result = Regex.Replace(s, match, m =>
        {
            matches++;
            return m.Result(replace);
        });

        return matches > 0;
    }

    /// <summary>
    /// Releases resources.
    /// </summary>
    public void Dispose()
    {
        // Taken so stopping the watcher cannot overlap a rule reset or a lookup.
        lock (_syncLock)
        {
            StopWatcher();
        }
    }

    #region Rules reading

    private void StartWatcher()
    {
        try
        {
            // Stops any previous watcher first so only one watcher stays subscribed.
            StopWatcher();

            _fileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
            _fileWatcher.Changed += OnFileChanged;
            _fileWatcher.Start();
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; rules still load, but edits to the file then do not
            // trigger a reload.
            ApplicationLog.WriteError(ex);
        }
    }

    private void StopWatcher()
    {
        // Copied to a local so the checks and calls below all use the same instance.
        var localWatcher = _fileWatcher;
        if (localWatcher != null)
        {
            localWatcher.Stop();
            localWatcher.Changed -= OnFileChanged;

            _fileWatcher = null;
        }
    }

    private void OnFileChanged(object sender, EventArgs e)
    {
        lock (_syncLock)
        {
            // Only the rules are dropped; documents already in the recent file cache stay.
            _rules = null;
        }
    }


    /// <summary>
    /// Parses one rule per line, split on the platform newline; fields are process name, title
    /// pattern, document pattern, title replacement and document replacement. A missing file yields
    /// no rules, and any exception is logged and also yields none.
    /// </summary>
    private static TitleRule[] ReadRules(string filePath)
    {
        try
        {
            var text = "";

            IOHelper.PerformIOActionWithRetry(() =>
            {
                if (File.Exists(filePath))
                {
                    text = File.ReadAllText(filePath, Encoding.UTF8);
                }
            });

            // Lines starting with "//" are skipped, and a tab past the first character is
            // required, so the process name is never empty.
            return (from line in text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    where !line.StartsWith(@"//") && line.IndexOf('\t') > 0
                    select line.Split('\t')
                    into fields
                    select new TitleRule
                    {
                        ProcessName = fields[0].Trim(),
                        TitlePattern = fields[1].Trim(),
                        DocumentPattern = GetPart(fields, 2),
                        TitleReplacement = GetPart(fields, 3),
                        DocumentReplacement = GetPart(fields, 4)
                    }
                ).ToArray();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);

            return new TitleRule[0];
        }
    }

    /// <summary>
    /// Returns null for a missing or blank column, so "Word\t(.*)\t\t$1" gives a null document
    /// pattern and a title replacement of "$1".
    /// </summary>
    internal static string GetPart(string[] array, int index)
    {
        if (array.Length <= index)
            return null;

        var str = array[index]?.Trim();
        return !string.IsNullOrEmpty(str) ? str : null;
    }

    /// <summary>
    /// One parsed rule line; null optional fields select the capture-group path or the group-name
    /// fallback in GetDocument.
    /// </summary>
    private class TitleRule
    {
        public string ProcessName { get; set; }

        public string TitlePattern { get; set; }

        public string DocumentPattern { get; set; }

        public string TitleReplacement { get; set; }

        public string DocumentReplacement { get; set; }
    }

    #endregion
}
