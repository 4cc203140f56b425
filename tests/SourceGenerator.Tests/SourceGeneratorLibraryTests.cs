/*
 * Runs SourceGeneratorLibrary on the example target. Loading must refuse broken or missing
 * archives. MakeSources must expand code/main.st and the component files from the project and
 * defines, and refuse bad defines, unlinked nodes and repeated instance names. MakeAndSaveSources
 * must write the results to disk. Each test loads its own library from a fresh zip and writes over
 * only the entries it needs.
 */
using SourceGenerator.Properties;
using SourceGenerator.PublicComponents;
using SourceGenerator.PublicComponents.Exceptions;
using static SourceGenerator.Tests.ExampleTarget;

namespace SourceGenerator.Tests;

public class SourceGeneratorLibraryTests
{
    /// <summary>
    /// The cases renumber DI1 to 0, the Id of the channel the example links, turn Component into an
    /// array, and put an array where metadata.json has demo_plc; each must fail with
    /// SourceGeneratorException.
    /// </summary>
    [Theory]
    [InlineData("content/di4.json", "{ \"Id\": 1, \"Name\": \"DI1\" }", "{ \"Id\": 0, \"Name\": \"DI1\" }")]
    [InlineData("content/di4.json", "\"Component\": {", "\"Component\": [")]
    [InlineData("metadata.json", "\"demo_plc\"", "[]")]
    public async Task SetCurrentDeviceTarget_RefusesABrokenTarget(string entry, string oldText, string newText)
    {
        string text = Read(entry);
        // Confirms the text to replace exists, so a case cannot pass by leaving the target
        // unchanged.
        Assert.Contains(oldText, text);

        await Assert.ThrowsAsync<SourceGeneratorException>(() => Load((entry, text.Replace(oldText, newText))));
    }

    [Fact]
    public async Task SetCurrentDeviceTarget_RefusesAMissingFile()
    {
        var library = new SourceGeneratorLibrary(new Domain.Logger.ConsoleSourceGenLogger());

        // A path that does not exist also comes out as SourceGeneratorException.
        await Assert.ThrowsAsync<SourceGeneratorException>(() => library.SetCurrentDeviceTarget(Path.Combine(Path.GetTempPath(), "no_such_target.zip")));
    }

    [Fact]
    public async Task MakeSources_ExpandsMainSt()
    {
        var library = await Load();

        string main = Text(library.MakeSources(Project(), Defines()), "code/main.st");

        // demo_plc and 1.0 come from the target_ID and target_version defines; the module, task,
        // program and link lines come from Project().
        Assert.Contains("(* demo_plc 1.0, cycle 10 ms *)", main);
        Assert.Contains("  DI_1 : DI4_T;", main);
        Assert.Contains("  TASK MainTask;", main);
        Assert.Contains("  PLC_PRG();", main);
        // Linking channel 0 to PLC_PRG.start gives an assignment into the variable from the
        // module's DI array.
        Assert.Contains("  PLC_PRG.start := DI_1.DI[0];", main);
    }

    [Fact]
    public async Task MakeSources_ReturnsTheFilesOfTheComponents()
    {
        var library = await Load();

        var files = library.MakeSources(Project(), Defines());

        // The header's file name and text both take the instance name DI_1.
        Assert.Equal("(* header of DI_1 *)\n", Text(files, "code/components/DI_1.sth"));
    }

    [Fact]
    public async Task MakeSources_JoinsASectionWithAnEscapedSeparator()
    {
        // [x] before the section name adds x before every item, [x] after it adds x after every
        // item, and <x> goes only between items; \n and \t are turned into their characters. Line
        // c thus gives TASK Fast;, newline, tab, TASK Slow;, newline.
        var library = await Load(("code/main.st", "a: {%[;]task_call%}\nb: {%[\\n]task_call%}\nc: {%<\\t>task_call[\\n]%}\n"));

        string main = Text(library.MakeSources([Task("Fast"), Task("Slow")], Defines()), "code/main.st");

        Assert.Equal("a: ;TASK Fast;;TASK Slow;\nb: \nTASK Fast;\nTASK Slow;\nc: TASK Fast;\n\tTASK Slow;\n\n", main);
    }

    [Theory]
    [InlineData("project_rev", null)]
    [InlineData("target_ID", "other_plc")]
    [InlineData("target_version", "2.0")]
    [InlineData("project_ID", "0123456789012345678901234567890123456")]
    public async Task MakeSources_RefusesAMissingOrWrongDefine(string key, string? value)
    {
        var library = await Load();
        // A null value drops the key; any other value replaces the default. The project_ID case
        // has 37 characters, one more than the 36 that MakeSources_CutsLongDefinesThatHaveALimit
        // accepts.
        var defines = Defines((key, value ?? "")).Where(x => value != null || x.Key != key);

        Assert.Throws<SourceGeneratorException>(() => library.MakeSources(Project(), defines));
    }

    [Fact]
    public async Task MakeSources_CutsLongDefinesThatHaveALimit()
    {
        var library = await Load(("code/main.st", "%target_name%|%project_ext%|%project_ID%"));
        string name = new('n', 40), ext = new('e', 130), id = new('i', 36);

        string main = Text(library.MakeSources(Project(), Defines(("target_name", name), ("project_ext", ext), ("project_ID", id))), "code/main.st");

        // target_name is cut to 32 characters and project_ext to 128, while a 36-character
        // project_ID passes whole.
        Assert.Equal(name[..32] + "|" + ext[..128] + "|" + id, main);
    }

    [Fact]
    public async Task MakeSources_RefusesANodeThatNoConnectorTakes()
    {
        var library = await Load();

        // A program outside any task has no connector to attach it, and the whole project is
        // refused.
        var error = Assert.Throws<SourceGeneratorException>(() => library.MakeSources([.. Project(), Program("Loose")], Defines()));
        Assert.Equal(Strings.CantLinkNodes, error.Message);
    }

    [Theory]
    [InlineData("two tasks")]
    [InlineData("one task")]
    [InlineData("two modules")]
    public async Task MakeSources_RefusesAnInstanceNameUsedTwice(string where)
    {
        var library = await Load();
        (ProjectNodeContainer[] Project, string Message) test = where switch
        {
            "two tasks" => ([Task("Fast", Program("Twice")), Task("Slow", Program("Twice"))],
                string.Format(Strings.MultiCallOneProgFromManyTasks, "Twice", "'Fast','Slow'")),
            "one task" => ([Task("Fast", Program("Twice"), Program("Twice"))],
                string.Format(Strings.MultiCallOneProgFromOneTask, "Twice", "Fast")),
            _ => ([Module("Twice"), Module("Twice")], Strings.FoundDubledInstances + ":Twice"),
        };

        // Two tasks calling one program are named quoted, comma-joined and in order; a program
        // called twice in one task names that task; repeated modules are listed after a colon.
        var error = Assert.Throws<SourceGeneratorException>(() => library.MakeSources(test.Project, Defines()));
        Assert.Equal(test.Message, error.Message);
    }

    [Fact]
    public async Task MakeSources_RefusesAUserTaskWithTheDefaultTaskName()
    {
        var library = await Load();

        // The error names system_task, the name a user task may not take.
        var error = Assert.Throws<SourceGeneratorException>(() => library.MakeSources([Task("system_task")], Defines()));
        Assert.Contains("system_task", error.Message);
    }

    [Fact]
    public async Task MakeAndSaveSources_WritesTheFilesAndOverwritesOnlyWhenAsked()
    {
        var library = await Load();
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string main = Path.Combine(folder, "code", "main.st");
        try
        {
            library.MakeAndSaveSources(Project(), Defines(), folder, false);
            Assert.Contains("PLC_PRG();", File.ReadAllText(main));
            Assert.True(File.Exists(Path.Combine(folder, "code", "components", "DI_1.sth")));

            // With overwrite false the edited file is kept; only the later call with true writes
            // it again.
            File.WriteAllText(main, "edited");
            library.MakeAndSaveSources(Project(), Defines(), folder, false);
            Assert.Equal("edited", File.ReadAllText(main));

            library.MakeAndSaveSources(Project(), Defines(), folder, true);
            Assert.Contains("PLC_PRG();", File.ReadAllText(main));
        }
        finally
        {
            // The folder is removed even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }
}
