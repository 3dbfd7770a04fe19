/*
 * Tests the CustomTitle plug-in's helpers. They cover how rule fields are read, how
 * RecentFileCache keeps one window's document and its jump-list retry count, and how
 * CustomTitleFileWatcher reports changes to its rules file. The watcher tests each create a fresh
 * temporary folder. They subscribe before Start and stop the watcher at the end.
 */
using System;
using System.IO;
using System.Threading;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    [Fact]
    public void RuleFieldsThatAreMissingOrBlankReadAsNull()
    {
        // Five fields: index 2 is blank, index 3 is padded, and index 4 is null.
        var fields = new[] { "notepad", "(.*) - Editor", "  ", " $1 ", null };

        // Whitespace counts as missing, while " $1 " comes back trimmed.
        Assert.Null(CustomTitleRetreiver.GetPart(fields, 2));
        Assert.Equal("$1", CustomTitleRetreiver.GetPart(fields, 3));
        Assert.Null(CustomTitleRetreiver.GetPart(fields, 4));
        // An index past the end, here 5 of a five-element array, also gives null instead of
        // throwing.
        Assert.Null(CustomTitleRetreiver.GetPart(fields, 5));
    }

    [Fact]
    public void RecentFileCacheKeepsOneWindowsDocumentAndItsJumpListTries()
    {
        var cache = new RecentFileCache();
        var window = new ApplicationInfo { ProcessName = "notepad", WindowTitle = "a.txt - Editor", ProcessId = 7 };
        var document = new DocumentInfo { DocumentName = "a.txt" };

        Assert.Null(cache.GetOrClearFromCache(window));
        cache.Cache(window, document);
        // A new ApplicationInfo with equal process, title and id finds the cached document, so the
        // lookup compares values, not references.
        Assert.Same(document, cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "a.txt - Editor", ProcessId = 7 }));

        Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        // The third consecutive true call is the one that reports the limit as exceeded.
        Assert.True(cache.CheckJumpListFileRetryExceeded(true));

        // Another window forgets the document and the tries.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "b.txt - Editor", ProcessId = 7 }));
        // A false call right after the reset is the first try, not the fourth.
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
        Assert.Null(cache.GetOrClearFromCache(window));
    }

    private static (CustomTitleFileWatcher, string) StartWatcher(EventHandler changed)
    {
        // CreateTempSubdirectory gives every test its own folder, so watchers never see each
        // other's files.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "CustomTitle", "CustomTitle.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "old");
        var watcher = new CustomTitleFileWatcher(path);
        // The handler is attached before Start so that no early change event is missed.
        watcher.Changed += changed;
        watcher.Start();
        return (watcher, path);
    }

    [Fact]
    public void RulesSavedByRenamingATemporaryFileOntoThemAreSeen()
    {
        var changed = new ManualResetEventSlim();
        var (watcher, path) = StartWatcher((_, _) => changed.Set());

        // Writing a temporary file and moving it over the rules file with overwrite must still
        // raise Changed within ten seconds.
        File.WriteAllText(path + ".tmp", "new");
        File.Move(path + ".tmp", path, true);

        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
        watcher.Stop();
    }

    [Fact]
    public void StoppingWhileAChangeHandlerWaitsForTheStoppersLockDoesNotDeadlock()
    {
        var retrieverLock = new object();
        var entered = new ManualResetEventSlim();
        // The handler signals entry, then blocks on retrieverLock, which the test holds until Stop
        // has returned.
        var (watcher, path) = StartWatcher((_, _) => { entered.Set(); lock (retrieverLock) { } });

        lock (retrieverLock)
        {
            File.AppendAllText(path, "changed");
            Assert.True(entered.Wait(TimeSpan.FromSeconds(10)));
            // As the retriever's Dispose does: stop the watcher while holding its own lock.
            var stopper = new Thread(watcher.Stop);
            stopper.Start();
            // Stop must finish within five seconds while a handler is still blocked. If it waited
            // for that handler, the join would fail, because the handler cannot run until the lock
            // is released.
            Assert.True(stopper.Join(TimeSpan.FromSeconds(5)));
        }
    }
}
