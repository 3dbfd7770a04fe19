/*
 * Raises Changed when one file at a fixed path is changed, created, deleted or renamed, or when
 * its directory is renamed into or out of place with the file inside. Start first clears any
 * earlier watchers through Stop, then builds two FileSystemWatchers on the directory's parent.
 * Each callback compares full paths before raising the event. One lock serialises Start, Stop and
 * the file callback.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly Object thisLock = new();
        /// <summary>
        /// The empty delegate means the event can be raised without a null check.
        /// </summary>
        public event EventHandler Changed = delegate { };
        private FileSystemWatcher currentFileWatcher;
        private FileSystemWatcher currentDirectoryWatcher;
        private readonly string customTitleFilePath;
        private readonly string customTitleFile;
        private readonly string customTitleDirectory;
        /// <summary>
        /// Both watchers observe this parent, so renames of the watched directory itself are seen;
        /// a path whose directory is a root leaves this null, and Start then logs the failure.
        /// </summary>
        private readonly string customTitleDirectoryParent;

        public CustomTitleFileWatcher(string path)
        {
            customTitleFile = Path.GetFileName(path);
            customTitleDirectory = Path.GetDirectoryName(path);
            customTitleDirectoryParent = Path.GetDirectoryName(customTitleDirectory);

            customTitleFilePath = path;
        }

        public void Start()
        {
            lock (thisLock)
            {
                try
                {
                    // The lock is reentrant, so calling Stop here is allowed, and calling Start
                    // again replaces the watchers instead of adding more.
                    Stop();

                    currentFileWatcher = new FileSystemWatcher(customTitleDirectoryParent, customTitleFile);
                    currentFileWatcher.Changed += OnFileWatced;
                    currentFileWatcher.Created += OnFileWatced;
                    currentFileWatcher.Deleted += OnFileWatced;
                    currentFileWatcher.Renamed += OnFileWatced;
                    // The filter applies under the parent, so the file one level down is seen only
                    // with subdirectories included; same-named files elsewhere are dropped by the
                    // path check.
                    currentFileWatcher.IncludeSubdirectories = true;
                    currentFileWatcher.EnableRaisingEvents = true;

                    // With no filter, this sees renames of any entry under the parent, including
                    // the watched directory.
                    currentDirectoryWatcher = new FileSystemWatcher(customTitleDirectoryParent);
                    currentDirectoryWatcher.Renamed += OnFileWatced;
                    currentDirectoryWatcher.IncludeSubdirectories = true;
                    currentDirectoryWatcher.EnableRaisingEvents = true;
                }
                catch (Exception err)
                {
                    // The error is only logged, and a file watcher created before a later failure
                    // stays in place.
                    ApplicationLog.WriteError(err);
                }
            }
        }

        public void Stop()
        {
            lock (thisLock)
            {
                if (currentFileWatcher != null)
                {
                    currentFileWatcher.EnableRaisingEvents = false;

                    currentFileWatcher.Changed -= OnFileWatced;
                    currentFileWatcher.Created -= OnFileWatced;
                    currentFileWatcher.Deleted -= OnFileWatced;
                    currentFileWatcher.Renamed -= OnFileWatced;
                    currentFileWatcher.Dispose();

                    currentFileWatcher = null;
                }

                if (currentDirectoryWatcher != null)
                {
                    currentDirectoryWatcher.EnableRaisingEvents = false;

                    currentDirectoryWatcher.Renamed -= OnFileWatced;
                    currentDirectoryWatcher.Dispose();

                    currentDirectoryWatcher = null;
                }
            }
        }

        private void OnFileWatced(object state, FileSystemEventArgs eventArgs)
        {
            lock (thisLock)
            {
                // Drops events still in flight after Stop has cleared the field.
                if (currentFileWatcher == null) return;

                if (string.Compare(eventArgs.FullPath, customTitleFilePath, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    return;
                }
            }

            // Raised outside the lock, so a handler that waits for a lock held by a caller of Stop
            // cannot deadlock with it.
            OnFileWatced();
        }

        /// <summary>
        /// Overload resolution binds this signature to both watchers' Renamed events; unlike the
        /// other overload, it takes no lock and makes no null check.
        /// </summary>
        private void OnFileWatced(object state, RenamedEventArgs eventArgs)
        {
            // Example: for C:\A\Titles\title.txt, renaming C:\A\Old to C:\A\Titles meets the
            // second test if C:\A\Titles\title.txt exists.
            if ((string.Compare(eventArgs.OldFullPath, customTitleDirectory, StringComparison.OrdinalIgnoreCase) == 0
                && File.Exists(Path.Combine(eventArgs.FullPath, customTitleFile)))
                || (string.Compare(eventArgs.FullPath, customTitleDirectory, StringComparison.OrdinalIgnoreCase) == 0
                && File.Exists(Path.Combine(eventArgs.FullPath, customTitleFile))))
            {
                OnFileWatced();
            }
            // The file was renamed away, or another file, such as an editor's temporary copy, was
            // renamed onto it.
            else if (string.Compare(eventArgs.OldFullPath, customTitleFilePath, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(eventArgs.FullPath, customTitleFilePath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                OnFileWatced();
            }
        }

        private void OnFileWatced()
        {
            Changed(this, EventArgs.Empty);
        }
    }
}
