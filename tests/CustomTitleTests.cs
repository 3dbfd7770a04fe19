using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    [Fact]
    public void RuleFieldsThatAreMissingOrBlankReadAsNull()
    {
        var fields = new[] { "notepad", "(.*) - Editor", "  ", " $1 ", null };

        Assert.Null(CustomTitleRetreiver.GetPart(fields, 2));
        Assert.Equal("$1", CustomTitleRetreiver.GetPart(fields, 3));
        Assert.Null(CustomTitleRetreiver.GetPart(fields, 4));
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
        Assert.Same(document, cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "a.txt - Editor", ProcessId = 7 }));

        Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        Assert.True(cache.CheckJumpListFileRetryExceeded(true));

        // Another window forgets the document and the tries.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "b.txt - Editor", ProcessId = 7 }));
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
        Assert.Null(cache.GetOrClearFromCache(window));
    }
}
