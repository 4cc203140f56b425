/*
 * Checks that a warning tag in a component header is cut out of the generated file and written to
 * the console by ConsoleSourceGenLogger, with the message code, severity, category and instance,
 * followed by a completion line.
 */
using static SourceGenerator.Tests.ExampleTarget;

namespace SourceGenerator.Tests;

public class ConsoleSourceGenLoggerTests
{
    [Fact]
    public async Task LogsLinesAndTheMessagesOfTemplates()
    {
        var library = await Load(("content/di4.sth", "(* header of %instance_name% *){#warning 7,check the wiring#}"));
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal("(* header of DI_1 *)", Text(library.MakeSources(Project(), Defines()), "code/components/DI_1.sth"));
        }
        finally
        {
            // The console is restored even when the assertion fails, so later tests write to the
            // real output again.
            Console.SetOut(console);
        }

        Assert.Contains("MESSAGE(Code:7,Ser:Warning,Cat:SourceGenerator,Source:DI_1)=>check the wiring", output.ToString());
        Assert.Contains("):Completed", output.ToString());
    }
}
