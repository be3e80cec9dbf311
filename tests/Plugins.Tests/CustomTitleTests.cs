using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Tests;

public class CustomTitleTests
{
    private const string RulesFile = "ManicTime.CustomTitle.rules";

    /// <summary>
    /// Written once for the class, so every host these tests load reads the same common rules, one
    /// for notepad and one for wordpad.
    /// </summary>
    static CustomTitleTests()
    {
        // The common rules lie beside the part's assembly.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, RulesFile), "notepad\t^(.*) - Notepad$\nwordpad\t^(.*) - WordPad$\n");
    }

    private static string LocalRules(string dataDir) => Path.Combine(dataDir, "Plugins.CustomTitle", RulesFile);

    /// <summary>
    /// Each call gets a fresh data directory, so no test sees another's local rules.
    /// </summary>
    private static string WriteLocalRules(params string[] lines)
    {
        var dataDir = TestHost.NewDataDir();
        Directory.CreateDirectory(Path.GetDirectoryName(LocalRules(dataDir))!);
        File.WriteAllText(LocalRules(dataDir), string.Join("\n", lines) + "\n");
        return dataDir;
    }

    [Fact]
    public void Start_creates_the_local_rules_and_migrates_the_old_file()
    {
        // A data directory with no rules gets a default local file that starts with a # line.
        var fresh = TestHost.NewDataDir();
        TestHost.Load(fresh);
        var defaultText = File.ReadAllText(LocalRules(fresh));
        Assert.StartsWith("#", defaultText);

        var edited = TestHost.NewDataDir();
        // An old ct.rules.json is moved into the local rules with its text and then deleted.
        File.WriteAllText(Path.Combine(edited, "ct.rules.json"), "notepad\t(.*)\n");
        TestHost.Load(edited);
        Assert.Equal("notepad\t(.*)\n", File.ReadAllText(LocalRules(edited)));
        Assert.False(File.Exists(Path.Combine(edited, "ct.rules.json")));

        var untouched = TestHost.NewDataDir();
        // An old file holding the default text is deleted too, and the local rules keep the
        // default.
        File.WriteAllText(Path.Combine(untouched, "ct.rules.json"), defaultText);
        TestHost.Load(untouched);
        Assert.False(File.Exists(Path.Combine(untouched, "ct.rules.json")));
        Assert.Equal(defaultText, File.ReadAllText(LocalRules(untouched)));
    }

    [Fact]
    public void Document_comes_from_local_rules_before_common_ones_and_is_cached()
    {
        // Lines: a # comment and a line with no tab, both skipped; a rule of process and title
        // pattern; then process, title pattern, document pattern, group replacement and name
        // replacement.
        var host = TestHost.Load(WriteLocalRules(
            "# notepad\t^(.*)$",
            "no tab here",
            "notepad\t^(.*)\\.txt - Notepad$",
            "word\t^(.*) - Word$\t^(.*) - Word$\t$1.docx\tReport: $1"));

        // The local rule takes notes from notes.txt; with only a title pattern, group and name are
        // both the capture, and the type is file.
        var document = host.Document("Notepad", "notes.txt - Notepad");
        Assert.Equal(("notes", "notes", "file"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        // The same title gives the same object back.
        Assert.Same(document, host.Document("Notepad", "notes.txt - Notepad"));
        // notes.md misses the local pattern and falls to the common one, which keeps the
        // extension.
        Assert.Equal("notes.md", host.Document("notepad", "notes.md - Notepad").DocumentName);
        Assert.Equal("letter.rtf", host.Document("wordpad", "letter.rtf - WordPad").DocumentName);

        // Plan fills $1 of both replacements: Plan.docx and Report: Plan.
        var word = host.Document("word", "Plan - Word");
        Assert.Equal(("Plan.docx", "Report: Plan"), (word.DocumentGroupName, word.DocumentName));
    }

    [Fact]
    public void A_rule_whose_document_replacement_does_not_match_is_skipped()
    {
        // The first rule's document pattern does not match the title, so the second rule, with
        // empty fields, gives the answer.
        var host = TestHost.Load(WriteLocalRules(
            "excel\t^(.*) - Excel$\t^Book: (.*)$\t$1\t$1",
            "excel\t^(.*) - Excel$\t\t\t"));

        var document = host.Document("excel", "Budget.xlsx - Excel");
        Assert.Equal(("Budget.xlsx", "Budget.xlsx"), (document.DocumentGroupName, document.DocumentName));
    }

    [Fact]
    public void With_jump_lists_the_name_is_the_full_path_and_a_listed_file_is_retried_then_cached()
    {
        // Jump list a is dated 2020 and b is newer; both list a report.txt, and the newer one's
        // path is the one given.
        var recent = Directory.CreateDirectory(Path.Combine(TestHost.ApplicationData, @"Microsoft\Windows\Recent")).FullName;
        var lists = Directory.CreateDirectory(Path.Combine(TestHost.ApplicationData, @"Microsoft\Windows\Recent\AutomaticDestinations")).FullName;
        File.WriteAllText(Path.Combine(lists, "a.automaticDestinations-ms"), "/docs/old/report.txt\n");
        File.SetLastWriteTimeUtc(Path.Combine(lists, "a.automaticDestinations-ms"), new DateTime(2020, 1, 1));
        File.WriteAllText(Path.Combine(lists, "b.automaticDestinations-ms"), "/docs/report.txt\n");
        // draft.txt has only an empty shortcut in Recent, so no path is found for it.
        File.WriteAllText(Path.Combine(recent, "draft.txt.lnk"), "");
        var host = TestHost.Load(WriteLocalRules("notepad\t^(.*) - Notepad$"));

        // Until the setting is enabled, the name is only the file name from the title.
        Assert.Equal("report.txt", host.Document("notepad", "report.txt - Notepad", pid: 7).DocumentName);
        host.Services.GetRequiredService<GlobalAppSettings>().Set(AppSettingsKeys.IsEnabled, "true");
        Assert.Equal("/docs/report.txt", host.Document("notepad", "report.txt - Notepad", pid: 8).DocumentName);

        // The answer is built anew on each of the first three asks, and the third one is reused
        // after that.
        var tries = Enumerable.Range(0, 4).Select(_ => host.Document("notepad", "draft.txt - Notepad", pid: 8)).ToArray();
        Assert.All(tries, d => Assert.Equal("draft.txt", d.DocumentName));
        Assert.NotSame(tries[0], tries[1]);
        Assert.NotSame(tries[1], tries[2]);
        Assert.Same(tries[2], tries[3]);
    }

    [Fact]
    public async Task A_change_to_the_local_rules_is_picked_up()
    {
        var dataDir = WriteLocalRules("paint\t^(.*) - Paint$");
        var host = TestHost.Load(dataDir);
        Assert.Equal("cat.png", host.Document("paint", "cat.png - Paint").DocumentName);

        File.WriteAllText(LocalRules(dataDir), "paint\t^(.*)\\.png - Paint$\n");
        // A title is asked once: the answer for a title is cached until the title changes.
        var i = 0;
        // Up to 50 polls 100 ms apart, about 5 s, each with a new title.
        while (i < 50 && host.Document("paint", $"dog{i}.png - Paint").DocumentName != $"dog{i}")
        {
            await Task.Delay(100);
            i++;
        }
        Assert.True(i < 50);
    }
}
