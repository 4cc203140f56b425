/*
 * Tests TargetServices directly: loading a zip into a TargetTemplate and querying its tree by id,
 * by group and by connector, keeping code entries by the source_files pattern, and the text
 * helpers that strip comments and take defines out of a template.
 */
using SourceGenerator.Domain.Logger;
using SourceGenerator.Infrastructure.Target;
using static SourceGenerator.Infrastructure.Target.TargetServices;

namespace SourceGenerator.Tests;

public class TargetServicesTests
{
    [Fact]
    public async Task LoadTargetFromZip_GivesATargetToQuery()
    {
        // Declares group all_io on plc from the component task and the group io, so all_io should
        // hold task and di4.
        string plc = ExampleTarget.Read("content/plc.json").Replace("\"Sections\": {}",
            "\"Sections\": {}, \"ComponentGroupDeclarations\": [ { \"Name\": \"all_io\", \"ContainIDofComponents\": [ \"task\" ], \"ContainIDofGroups\": [ \"io\" ] } ]");
        // Adds inputs as an extra group of di4, beside the io group di4 already has.
        string di4 = ExampleTarget.Read("content/di4.json").Replace("\"Component\": {", "\"Group\": { \"Groups\": [ \"inputs\" ] }, \"Component\": {");
        string zip = ExampleTarget.Zip(("content/plc.json", plc), ("content/di4.json", di4));
        TargetTemplate target;
        try
        {
            target = await LoadTargetFromZip(zip, new ConsoleSourceGenLogger());
        }
        finally
        {
            File.Delete(zip);
        }
        var tree = target.TargetTree;
        var connectors = GetById(tree, "plc")!.Leaf.Component.Connectors!;

        Assert.Equal("1.0", target.Metadata.Version);
        Assert.Equal("Module of four digital inputs", GetById(tree, "di4")?.Leaf.Component.Description);
        Assert.Null(GetById(tree, "none"));
        Assert.Equal(["di4"], GetByGroup(tree, "io")!.Select(x => x.Leaf.Component.Id));
        // The results are sorted first, so the test does not depend on the order in which the
        // group's members come back.
        Assert.Equal(["di4", "task"], GetByGroup(tree, "all_io")!.Select(x => x.Leaf.Component.Id).Order());
        Assert.Equal(["inputs", "io"], GetGroupsByID(tree, "di4"));
        Assert.True(CanDirectLink("plc", connectors.Single(x => x.Id == "io"), "di4", tree));
        // The tasks connector of plc does not take di4, while its io connector does.
        Assert.False(CanDirectLink("plc", connectors.Single(x => x.Id == "tasks"), "di4", tree));
        Assert.Equal("var", TakeLink("plc", "di4", tree, out bool passive, out string? group, out bool visible));
        Assert.Equal((false, "io", true), (passive, group, visible));
    }

    [Fact]
    public async Task LoadTargetFromZip_KeepsTheCodeWhenNothingIsExcluded()
    {
        // With no nosource_files pattern, nothing matched by ^code/ is left out.
        string zip = ExampleTarget.Zip(("source_files.json", "{ \"source_files\": \"^code/\" }"));
        try
        {
            var target = await LoadTargetFromZip(zip, new ConsoleSourceGenLogger());

            Assert.Contains("code/main.st", target.SourceCodes.Keys);
        }
        finally
        {
            File.Delete(zip);
        }
    }

    [Fact]
    public void StripComments_RemovesABlockComment()
    {
        // The comment spans a newline and is removed with one of the spaces around it, leaving a
        // single space.
        Assert.Equal("a := 1; b := 2;", StripComments("a := 1; /* set\n a */ b := 2;"));
    }

    [Fact]
    public void ExtractDefines_TakesTheDefineOutOfTheText()
    {
        var result = ExtractDefines("{#define %cycle% 10}\nT#%cycle%ms");

        Assert.Equal("10", result.Defines["cycle"]);
        // The 20 characters of the define become 20 spaces, so the rest of the text stays at the
        // same positions.
        Assert.Equal(new string(' ', 20) + "\nT#%cycle%ms", result.Contains);
    }
}
