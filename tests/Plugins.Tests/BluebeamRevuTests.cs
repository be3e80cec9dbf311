using System.Text;

namespace Plugins.Tests;

public class BluebeamRevuTests
{
    /// <summary>Writes Revu's recent-files cache for a major version in the layout DocumentReader reads.</summary>
    private static void WriteCache(int version, params (string Directory, string FileName, DateTime LastWriteTime)[] entries)
    {
        // Each test writes its own major version (101, 102, 103), so tests sharing
        // LocalApplicationData never read each other's cache.
        var path = Path.Combine(TestHost.LocalApplicationData, $@"Bluebeam_Software\Bluebeam Revu\{version}", @"Revu\Mru.data");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        // Header: a uint and a long, both zero, then the entry count as a uint.
        writer.Write(0u);
        writer.Write(0L);
        writer.Write((uint)entries.Length);
        foreach (var (directory, fileName, lastWriteTime) in entries)
        {
            // Per entry: a long and a bool, the directory and file name as length-prefixed UTF-8
            // strings, the last write time in ticks, an int, then two more strings.
            writer.Write(0L);
            writer.Write(false);
            writer.Write(directory);
            writer.Write(fileName);
            writer.Write(lastWriteTime.Ticks);
            writer.Write(0);
            writer.Write("subject");
            writer.Write(" comments ");
        }
    }

    [Fact]
    public void Document_is_the_cache_entry_named_by_the_title()
    {
        // The title holds the name without its extension; the group is the file name, the name its
        // full path, the type the extension without its dot.
        WriteCache(101, ("/plans", "Site Plan.pdf", new DateTime(2024, 1, 1)), ("/plans", "Roof.pdf", new DateTime(2024, 1, 2)));

        var document = TestHost.Load().Document("Revu", "Site Plan - Revu", 101);

        Assert.Equal("Site Plan.pdf", document.DocumentGroupName);
        Assert.Equal(Path.Combine("/plans", "Site Plan.pdf"), document.DocumentName);
        Assert.Equal("pdf", document.DocumentType);
    }

    [Fact]
    public void Newest_entry_wins_and_title_forms_are_read()
    {
        // Two entries share Plan.pdf, and the one written in 2024 gives the path.
        WriteCache(102, ("/old", "Plan.pdf", new DateTime(2023, 1, 1)), ("/new", "Plan.pdf", new DateTime(2024, 1, 1)), ("/old", "Detail.pdf", new DateTime(2023, 1, 1)));
        var host = TestHost.Load();

        // A lower-case process name, a * after the name, and the form Revu - name - Session are
        // all matched.
        Assert.Equal(Path.Combine("/new", "Plan.pdf"), host.Document("revu", "Plan* - Revu", 102).DocumentName);
        Assert.Equal(Path.Combine("/old", "Detail.pdf"), host.Document("Revu", "Revu - Detail - Session", 102).DocumentName);
    }

    [Fact]
    public void No_document_without_cache_file_or_for_another_process()
    {
        WriteCache(103, ("/plans", "Site Plan.pdf", new DateTime(2024, 1, 1)));
        var host = TestHost.Load();

        // Version 104 has no cache file and the second call names another process, so both give
        // null.
        Assert.Null(host.Document("Revu", "Site Plan - Revu", 104));
        Assert.Null(host.Document("Acrobat", "Site Plan - Revu", 103));
    }
}
