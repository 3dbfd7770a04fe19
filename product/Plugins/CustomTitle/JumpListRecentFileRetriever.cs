using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using JumpList;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class JumpListRecentFileRetriever
    {
        private readonly TimeSpan daysConsideredRecent;
        private readonly TimeSpan refreshCacheIfBefore;
        private readonly string[] appIdFilter;

        private bool hasRegisteredEncodingProvider;
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> destCache;

        private readonly LruCache<int, string> eventCache;

        private readonly object lockObject;

        /// <summary>
        /// Creates a new recent file retriever.
        /// </summary>
        public JumpListRecentFileRetriever()
        {
            daysConsideredRecent = TimeSpan.FromDays(ConstantPool.GetDouble(0));
            refreshCacheIfBefore = TimeSpan.FromHours(ConstantPool.GetDouble(0));
            appIdFilter = new[] { Strings.Lookup(26687), Strings.Lookup(26668) };
            destCache = new Dictionary<string, AutomaticDestinationWithTimestamp>();
            eventCache = new LruCache<int, string>(ConstantPool.GetInt(11), TimeSpan.FromHours(ConstantPool.GetDouble(1)));

            lockObject = new object();
        }

        /// <summary>
        /// Indicates whether the retriever will attempt to retrieve recent files.
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Enables or disables the retriever.
        /// </summary>
        /// <param name="enabled">If set to false, the recent file retriever will not retrieve recent files.</param>
        public void SetIsEnabled(bool enabled)
        {
            IsEnabled = enabled;

            // Registering the code-pages provider gives access to legacy encodings that .NET 6
            // does not supply by default.
            if (enabled)
                RegisterEncodingProvider();
        }

        /// <summary>
        /// Refreshes the cached auto destinations and finds the most recent entry matching the search text.
        /// </summary>
        /// <param name="document">Text the entry path is matched against.</param>
        /// <returns>The app ID, path and open time of the recent file, or nulls if none is found.</returns>
        private (string appId, string path, DateTimeOffset? openTime) FindRecentFile(string document)
        {
            // Refreshes the whole cache from disk before searching, so results reflect files
            // written since the last call.
            ClearCache();

            return FindRecentFile(document, destCache.Values.ToArray());
        }

        private (string appId, string path, DateTimeOffset? openTime) FindRecentFile(
            AutomaticDestinationWithTimestamp beforeThis, string document)
        {
            // Only the source file of the given jump list is checked and reloaded here; the full
            // folder scan happens only if it yields no match.
            ClearCache(beforeThis);

            // The cache holds the reloaded jump list when its file was rewritten.
            var recent = FindRecentFile(document, destCache.GetValueOrDefault(beforeThis.AutomaticDestination.AppId.AppId) ?? beforeThis);
            // Falls back to refreshing and searching every cached jump list when the single one
            // has no matching entry.
            if (recent.path == null)
                return FindRecentFile(document);

            return recent;
        }

        /// <summary>
        /// Finds the full path of a recent file whose path holds the document's name. The jump list
        /// that answered before for this document and process is asked first. The answer is exact
        /// when nothing was found, or when the file was opened after refreshCacheIfBefore ago; an
        /// older entry may still be the previous file of that name.
        /// </summary>
        public (string fullPath, bool exact) GetRecentFilePathDocument(string document, int processId)
        {
            lock (lockObject)
            {
                var eventHash = HashCode.Combine(document, processId);
                var recent = GetRememberedDestination(eventHash) is { } known ? FindRecentFile(known, document) : FindRecentFile(document);

                if (recent.appId != null)
                    eventCache.Set(eventHash, recent.appId);

                return (recent.path, recent.path == null || recent.openTime >= DateTimeOffset.Now.Subtract(refreshCacheIfBefore));
            }
        }

        private AutomaticDestinationWithTimestamp GetRememberedDestination(int eventHash)
        {
            // Returns the cached jump list for the app ID remembered under this event hash, or
            // null when either lookup misses.
            if (eventCache.GetValueOrDefault(eventHash) is { } appId)
            {
                return destCache.GetValueOrDefault(appId);
            }

            return null;
        }

        private (string appId, string path, DateTimeOffset? openTime) FindRecentFile(string document,
            params AutomaticDestinationWithTimestamp[] dests)
        {
            // Flattens every entry of each given jump list with its owning app ID, keeps those
            // whose path contains the search text ignoring case, and picks the newest by
            // last-modified time that also passes IsMatchingPath on the file name.
            var recent = dests
                .SelectMany(d => d.AutomaticDestination.DestListEntries
                    .Select(dl => new { DestList = dl, d.AutomaticDestination.AppId.AppId }))
                .Where(d => d.DestList.Path.Contains(document, StringComparison.OrdinalIgnoreCase))
                .Select(d =>
                {
                    // Path.GetFileName throws on paths with invalid characters; such entries are
                    // dropped rather than failing the whole search.
                    try
                    {
                        return new
                        {
                            Path = d.DestList.Path,
                            Title = Path.GetFileName(d.DestList.Path),
                            OpenedTime = d.DestList.LastModified,
                            DestListAppId = d.AppId
                        };
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                })
                .Where(d => d is not null)
                .OrderByDescending(d => d.OpenedTime)
                .ToArray()
                .FirstOrDefault(d => IsMatchingPath(d.Title, document));

            return (recent?.DestListAppId, recent?.Path, recent?.OpenedTime);
        }

        private void ClearCache(AutomaticDestinationWithTimestamp? onlyBefore = null)
        {
            var filesWithIdAndTimestamps = FindRecentDestinations(onlyBefore != null ? onlyBefore.AutomaticDestination.SourceFile : null);

            foreach (var filesWithIdAndTimestamp in filesWithIdAndTimestamps)
            {
                var cachedDest = destCache.GetValueOrDefault(filesWithIdAndTimestamp.AppId);
                // A cached jump list is reloaded only when its file was written after the cached
                // timestamp, so unchanged files are not parsed again.
                if (cachedDest is null || filesWithIdAndTimestamp.LastWriteTime > cachedDest.Timestamp)
                {
                    // A corrupt or locked jump list is logged and skipped, so the others are still
                    // refreshed.
                    try
                    {
                        var dest = JumpList.JumpList.LoadAutoJumplist(filesWithIdAndTimestamp.FilePath);
                        destCache[filesWithIdAndTimestamp.AppId] = new AutomaticDestinationWithTimestamp(dest, filesWithIdAndTimestamp.LastWriteTime);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                    }
                }
            }

            // Entries whose stored write time is older than today minus the recent window are
            // pruned, so the cache only holds jump lists that could still pass IsRecent.
            var oldCacheKeys = destCache.Values.Where(IsOutdated).Select(ad => ad.AutomaticDestination.AppId.AppId).ToArray();

            foreach (var oldCacheKey in oldCacheKeys)
            {
                destCache.Remove(oldCacheKey);
            }
        }

        private RecentFileEntry[] FindRecentDestinations(string? sourceFile)
        {
            // With a source file, that single file is returned even if it is older than the recent
            // window or its app ID is filtered.
            if (sourceFile != null)
            {
                var fileInfo = new FileInfo(sourceFile);
                var entry = RecentFileEntry.Create(sourceFile, fileInfo.LastWriteTime);

                return new[] { entry };
            }

            var autoJumpListPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Strings.Lookup(26918));

            var dirInfo = new DirectoryInfo(autoJumpListPath);
            var files = dirInfo.GetFiles(Strings.Lookup(26707));

            // Folder files are kept only when written within the recent window and not on the app
            // ID filter list.
            return files
                .Select(f => RecentFileEntry.Create(f.FullName, f.LastWriteTime))
                .Where(IsRecent)
                .ToArray();
        }

        internal static bool IsMatchingPath(string? s, string baseValue)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (!s.StartsWith(baseValue, StringComparison.OrdinalIgnoreCase)) return false;

            var trim = s.Substring(baseValue.Length);

            // Accepts a name directly under the base value with at most one backslash after it, or
            // the base value itself when the remainder is empty; a null or empty name never
            // matches.
            if (trim.StartsWith(Strings.Lookup(26855)) && trim.LastIndexOf('\\') == trim.IndexOf('\\')) return true;
            if (trim == string.Empty) return true;

            return false;
        }

        internal class RecentFileEntry
        {
            public RecentFileEntry(string filePath, string appId, DateTime lastWriteTime)
            {
                FilePath = filePath;
                AppId = appId;
                LastWriteTime = lastWriteTime;
            }

            public string FilePath { get; }

            public string AppId { get; }

            public DateTime LastWriteTime { get; }

            public static RecentFileEntry Create(string fullPath, DateTime lastWriteTime)
            {
                // The app ID is the jump list file name without extension, which is also the key
                // into the cache.
                var appId = Path.GetFileNameWithoutExtension(fullPath);

                return new RecentFileEntry(fullPath, appId, lastWriteTime);
            }
        }

        private bool IsOutdated(AutomaticDestinationWithTimestamp destinationWithTimestamp)
        {
            // Measured from midnight today, so an entry written early today with a one-day window
            // stays until the day after tomorrow.
            return destinationWithTimestamp.Timestamp < DateTime.Today.Subtract(daysConsideredRecent);
        }

        private bool IsRecent(RecentFileEntry entry)
        {
            return entry.LastWriteTime > DateTime.Today.Subtract(daysConsideredRecent) &&
                   !appIdFilter.Contains(entry.AppId);
        }

        private void RegisterEncodingProvider()
        {
            lock (lockObject)
            {
                // The lock and flag make registration happen at most once even when SetIsEnabled
                // is called repeatedly or concurrently.
                if (hasRegisteredEncodingProvider)
                    return;

                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                hasRegisteredEncodingProvider = true;
            }
        }
    }
}
