/*
 * Checks that a task held as ProjectNodeContainer serializes with its own instance name and with
 * the properties of the program and GVL nested in it.
 */
using System.Text.Json;
using SourceGenerator.PublicComponents;

namespace SourceGenerator.Tests;

public class ProjectNodesTests
{
    [Fact]
    public void ATaskSerializesThroughItsBaseType()
    {
        ProjectNodeContainer task = ExampleTarget.Task("MainTask", ExampleTarget.Program(), new ProjectNodeGVL { Id = "gvl", FileName = "globals.st" });

        string json = JsonSerializer.Serialize(task);

        Assert.Contains("\"InstanceName\":\"MainTask\"", json);
        Assert.Contains("\"InstanceName\":\"PLC_PRG\"", json);
        Assert.Contains("\"FileName\":\"globals.st\"", json);
    }
}
