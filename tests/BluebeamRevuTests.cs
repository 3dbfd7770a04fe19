/*
 * Tests the Bluebeam Revu document retriever against an MRU_Repository.bin that each test writes
 * itself with BinaryWriter. The file goes under the common application data folder, in a folder
 * named by a version number. Each test uses its own number and passes the same number as
 * ProductMajorPart, so tests never read one another's file. One test gets the retriever through
 * Host.Load, the others construct it directly. The last test reads the file with DocumentReader
 * alone to pin down the record layout.
 */
using System;
using System.IO;
using Plugins.BluebeamRevu;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

/// <summary>Each test writes the MRU_Repository.bin of its own product version.</summary>
public class BluebeamRevuTests
{
    /// <summary>
    /// The folder name embeds the version, so 9021 and 9022 give two separate files.
    /// </summary>
    private static string CacheFile(int version) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        $"Bluebeam Software\\Revu\\{version}", "MRU_Repository.bin");

    private static void WriteMru(int version, params (string folder, string file, DateTime written)[] records)
    {
        var path = CacheFile(version);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var writer = new BinaryWriter(File.Create(path));
        // Header: a uint, a long, then the record count as a uint, which the reader needs to know
        // how many records follow.
        writer.Write(7u);
        writer.Write(0L);
        writer.Write((uint)records.Length);
        foreach (var (folder, file, written) in records)
        {
            // Each record is a long and a bool, then the length-prefixed folder and file strings,
            // the write time as ticks, an int, and two more strings.
            writer.Write(1L);
            writer.Write(true);
            writer.Write(folder);
            writer.Write(file);
            writer.Write(written.Ticks);
            writer.Write(3);
            writer.Write("pdf");
            // The tag is written with surrounding spaces, so the final test's expected "tag" shows
            // that the reader trims it.
            writer.Write(" tag ");
        }
    }

    /// <summary>
    /// ProcessId is left null; only process name, title and version vary between the cases.
    /// </summary>
    private static DocumentInfo Ask(IDocumentRetreiver retriever, string process, string title, int? version) =>
        retriever.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProductMajorPart = version });

    [Fact]
    public void RegisteredRetrieverNamesTheOpenDocumentFromTheMruFile()
    {
        WriteMru(9021, ("/plans", "Plan A.pdf", new DateTime(2026, 1, 1)));
        var retriever = Host.Load().Retriever<BluebeamRevuRetriever>();

        // The title part before " - " matches the MRU file name without its extension. The group
        // name is that file name, and the document name is the folder combined with it.
        var document = Ask(retriever, "Revu", "Plan A - Revu21", 9021);

        Assert.Equal("Plan A.pdf", document.DocumentGroupName);
        Assert.Equal(Path.Combine("/plans", "Plan A.pdf"), document.DocumentName);
        Assert.Equal("Bluebeam Document", document.DocumentType);
        // The file holds only Plan A.pdf, so a title naming Other finds no record.
        Assert.Null(Ask(retriever, "Revu", "Other - Revu21", 9021));
    }

    [Fact]
    public void TitlePatternsProcessNamesAndTheNewestRecord()
    {
        // The 2026 record is second, and an older 2024 record comes after it. Expecting /new
        // therefore shows that the newest write time wins, not file order.
        WriteMru(9022,
            ("/old", "Site.pdf", new DateTime(2025, 1, 1)),
            ("/new", "Site.pdf", new DateTime(2026, 1, 1)),
            ("/old", "Site.pdf", new DateTime(2024, 1, 1)),
            ("/m", "Takeoff.pdf", new DateTime(2026, 1, 1)));
        var retriever = new BluebeamRevuRetriever();

        // The process name matches without regard to case.
        Assert.Equal(Path.Combine("/new", "Site.pdf"), Ask(retriever, "revu", "Site - Revu", 9022).DocumentName);
        // An asterisk after the name and a digit suffix after "Revu" still resolve to Site.pdf.
        Assert.Equal(Path.Combine("/new", "Site.pdf"), Ask(retriever, "Revu", "Site* - Revu2019", 9022).DocumentName);
        // For the Measura process, the document name follows the " - " instead of preceding it.
        Assert.Equal(Path.Combine("/m", "Takeoff.pdf"), Ask(retriever, "Revu.Measura", "Measura - Takeoff", 9022).DocumentName);
        // No null case throws. A title without the separator, an empty title, no version, another
        // process or a null process all give null.
        Assert.Null(Ask(retriever, "Revu", "Site", 9022));
        Assert.Null(Ask(retriever, "Revu", "", 9022));
        Assert.Null(Ask(retriever, "Revu", "Site - Revu", null));
        Assert.Null(Ask(retriever, "Acrobat", "Site - Revu", 9022));
        Assert.Null(Ask(retriever, null, "Site - Revu", 9022));
    }

    [Fact]
    public void MissingOrUnreadableFileFindsNothing()
    {
        var retriever = new BluebeamRevuRetriever();
        if (File.Exists(CacheFile(9023))) File.Delete(CacheFile(9023));
        Assert.Null(Ask(retriever, "Revu", "Site - Revu", 9023));

        Directory.CreateDirectory(Path.GetDirectoryName(CacheFile(9024)));
        // Three bytes cannot hold even the header, so a read failure must also end in null rather
        // than an exception.
        File.WriteAllBytes(CacheFile(9024), new byte[] { 1, 2, 3 });
        Assert.Null(Ask(retriever, "Revu", "Site - Revu", 9024));
    }

    [Fact]
    public void MruReaderReadsTheRecordLayout()
    {
        WriteMru(9025, ("/a", "One.pdf", new DateTime(2026, 2, 3)), ("/b", "Two.pdf", new DateTime(2026, 4, 5)));
        using var reader = new BinaryReader(File.OpenRead(CacheFile(9025)));

        // The reader is given a BinaryReader positioned at the start, header included.
        var records = DocumentReader.ReadAllRecords(reader);

        Assert.Equal(2, records.Length);
        Assert.Equal("/b", records[1].FolderPath);
        Assert.Equal("Two.pdf", records[1].FileName);
        Assert.Equal(new DateTime(2026, 4, 5), records[1].LastWriteTimeUtc);
        Assert.Equal(3, records[1].Version);
        Assert.Equal("pdf", records[1].Category);
        Assert.Equal("tag", records[1].Tag);
    }
}
