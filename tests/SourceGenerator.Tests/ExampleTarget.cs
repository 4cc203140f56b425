using System.IO.Compression;
using System.Text;
using SourceGenerator.Domain.Logger;
using SourceGenerator.Infrastructure;
using SourceGenerator.PublicComponents;

namespace SourceGenerator.Tests;

/// <summary>
/// The example's target and project, as examples/Demo uses them.
/// </summary>
internal static class ExampleTarget
{
    static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "target");

    /// <summary>
    /// Text of one file of the example's target.
    /// </summary>
    public static string Read(string entry) => File.ReadAllText(Path.Combine(Folder, entry));

    /// <summary>
    /// Zips the example's target into a temporary file, with the given entries written over.
    /// </summary>
    public static string Zip(params (string Entry, string Text)[] changes)
    {
        string zip = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
        ZipFile.CreateFromDirectory(Folder, zip);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Update);
        foreach (var (entry, text) in changes)
        {
            archive.GetEntry(entry)?.Delete();
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(text);
        }
        return zip;
    }

    public static async Task<SourceGeneratorLibrary> Load(params (string Entry, string Text)[] changes)
    {
        string zip = Zip(changes);
        try
        {
            var library = new SourceGeneratorLibrary(new ConsoleSourceGenLogger());
            await library.SetCurrentDeviceTarget(zip);
            return library;
        }
        finally
        {
            File.Delete(zip);
        }
    }

    public static ProjectNodeProgram Program(string instanceName = "PLC_PRG") =>
        new() { Id = "program", InstanceName = instanceName, FileName = instanceName + ".st" };

    public static ProjectNodeTask Task(string instanceName, params ProjectNodeContainer[] nodes) =>
        new() { Id = "task", InstanceName = instanceName, Nodes = nodes };

    public static ProjectNodeStandart Module(string instanceName, params ChannelProperty[] links) =>
        new() { Id = "di4", InstanceName = instanceName, Properties = links };

    public static ChannelProperty Link(int channel, string variable) => new() { Id = channel, Value = variable };

    /// <summary>
    /// The example's project: a task with a program, and a module whose channel 0 is linked.
    /// </summary>
    public static ProjectNodeContainer[] Project() =>
        [Task("MainTask", Program()), Module("DI_1", Link(0, "PLC_PRG.start"))];

    /// <summary>
    /// The required defines, with the given ones added or written over.
    /// </summary>
    public static EnvironmentDefine[] Defines(params (string Key, string Value)[] changes)
    {
        var defines = new Dictionary<string, string>
        {
            ["target_ID"] = "demo_plc",
            ["target_version"] = "1.0",
            ["project_ID"] = "demo",
            ["project_rev"] = "1",
        };
        foreach (var (key, value) in changes)
            defines[key] = value;
        return defines.Select(x => new EnvironmentDefine(x.Key, x.Value)).ToArray();
    }

    public static string Text(IEnumerable<SourceFile> files, string name) =>
        Encoding.UTF8.GetString(files.Single(x => x.Name == name).Source);
}
