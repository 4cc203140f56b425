using System.IO.Compression;
using SourceGenerator;
using SourceGenerator.Domain.Logger;
using SourceGenerator.Infrastructure;
using SourceGenerator.PublicComponents;

// Zips the device target kept beside this program, loads it, and writes the sources of a small
// project into the folder given as the first argument.
string outputFolder = args.Length > 0 ? args[0] : "out";
string targetZip = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
ZipFile.CreateFromDirectory(Path.Combine(AppContext.BaseDirectory, "target"), targetZip);

var generator = new SourceGeneratorLibrary(new ConsoleSourceGenLogger());
try
{
    await generator.SetCurrentDeviceTarget(targetZip);
}
finally
{
    File.Delete(targetZip);
}

ProjectNodeContainer[] project =
[
    new ProjectNodeTask
    {
        Id = "task",
        InstanceName = "MainTask",
        Nodes = [new ProjectNodeProgram { Id = "program", InstanceName = "PLC_PRG", FileName = "PLC_PRG.st" }]
    },
    new ProjectNodeStandart
    {
        Id = "di4",
        InstanceName = "DI_1",
        // Channel 0 of the module is read into the program's variable.
        Properties = [new ChannelProperty { Id = 0, Value = "PLC_PRG.start" }]
    }
];
EnvironmentDefine[] defines =
[
    new("target_ID", "demo_plc"),
    new("target_version", "1.0"),
    new("project_ID", "demo"),
    new("project_rev", "1")
];

generator.MakeAndSaveSources(project, defines, outputFolder, true);
foreach (string file in Directory.GetFiles(outputFolder, "*", SearchOption.AllDirectories))
    Console.WriteLine("written: " + file);
