/*
 * Tests the rules MakeSources applies inside templates: #ifdef blocks, error and warning tags,
 * num_of and sum_of, align, byte codes, type sizes and ranges, and how linked channels reach
 * sections. Some tests call the internal parsers and converters with hand-built dictionaries; the
 * others load the example target with changed entries and check the expanded output.
 */
using System.Globalization;
using SourceGenerator.Domain.Logger;
using SourceGenerator.Domain.SourcesGen;
using SourceGenerator.Infrastructure.Project;
using SourceGenerator.PublicComponents.Exceptions;
using static SourceGenerator.Tests.ExampleTarget;

namespace SourceGenerator.Tests;

public class TemplateRulesTests
{
    /// <summary>
    /// Keeps the messages that templates log.
    /// </summary>
    sealed class RecordingLogger : ISourceGenLogger
    {
        /// <summary>
        /// Only structured messages are kept; plain text and exceptions are dropped.
        /// </summary>
        public List<Message> Messages { get; } = [];
        public void Log(string message) { }
        public void Log(string message, Exception exception) { }
        public void Log(Message message) => Messages.Add(message);
    }

    [Theory]
    [InlineData("{#ifdef A#}a{#else#}b{#endif#}", "a")]
    [InlineData("{#ifdef B#}a{#else#}b{#endif#}", "b")]
    [InlineData("{#ifndef B#}n{#endif#}", "n")]
    [InlineData("{#ifdef A#}x{#ifdef B#}y{#else#}z{#endif#}w{#endif#}", "xzw")]
    public void IfDef_KeepsTheBranchThatTheKeysChoose(string text, string expected)
    {
        // Only A is defined. In the nested case the outer block is kept and the inner one takes
        // its else branch, which gives xzw.
        Assert.Equal(expected, IfDefElseParser.ApplyIfDefThisLevel(text, new Dictionary<string, string> { ["A"] = "1" }));
    }

    [Fact]
    public void IfDef_RefusesAnUnterminatedBlock()
    {
        // An #ifdef without #endif throws instead of passing the text through.
        Assert.Throws<SourceGeneratorException>(() => IfDefElseParser.ApplyIfDefThisLevel("{#ifdef A#}a", new Dictionary<string, string>()));
    }

    [Fact]
    public void ErrorOrWarning_TakesTheTagsOutAndLogsThem()
    {
        var logger = new RecordingLogger();

        // Each tag is removed in place and becomes a message with its code, severity, text and the
        // given instance name, in the order the tags appear.
        Assert.Equal("abc", ErrorOrWarningParser.ApplyErrorOrWarning("a{#error 12,bad value#}b{#warning 3,check it#}c", "DI_1", logger));

        Assert.Equal([(12, Serverity.Error, "bad value", "DI_1"), (3, Serverity.Warning, "check it", "DI_1")],
            logger.Messages.Select(x => (x.Code, x.Servenity, x.Text, x.InstanceName)));
    }

    [Fact]
    public void NumOfCountsKeysAndSumOfAddsValues()
    {
        var sections = new List<Dictionary<string, string>> { new() { ["size"] = "2", ["size_max"] = "x" }, new() { ["size"] = "5" } }.AsReadOnly();

        // num_of gives 3, counting size_max along with both size keys; sum_of gives 7, the sum of
        // 2 and 5, with the x of size_max left out.
        Assert.Equal("3", SourcesGenInternal.ReplaceNumOf("{#num_of(%size%)}", sections));
        Assert.Equal("7", SourcesGenInternal.ReplaceSumOf("{#sum_of(%size%)}", sections));
    }

    [Fact]
    public async Task MakeSources_RefusesAnUnreplacedTagUnlessTheCheckIsSkipped()
    {
        var library = await Load(("extra.json", "{ \"value\": \"%unknown%\" }"));

        // The files are expanded in parallel, so the refusal comes wrapped.
        var error = Assert.Throws<AggregateException>(() => library.MakeSources(Project(), Defines()));
        Assert.IsType<SourceGeneratorException>(error.InnerException);
        // With SkipCheckReplaced defined, %unknown% is left as written.
        Assert.Equal("{ \"value\": \"%unknown%\" }", Text(library.MakeSources(Project(), Defines(("SkipCheckReplaced", "1"))), "extra.json"));
    }

    [Fact]
    public void Align_RoundsUpToTheAlignment()
    {
        // The visitor is built from empty arguments only so that ReplaceAlign can read its replace
        // dictionary.
        var visitor = new SourceGeneratorLeafVisitor([], null!, new Dictionary<string, string>(), new Dictionary<string, IEnumerable<ProjectNodeInternalProgramm>>(), default)
        {
            _replace_dict = new() { ["size"] = "13", ["whole"] = "16", ["index"] = "4", ["size(5)"] = "13" }
        };

        // align8 rounds up to a multiple of 8, so 13 becomes 16 and 16 stays 16; a key that is
        // absent gives an empty string.
        Assert.Equal("16|16|", visitor.ReplaceAlign("%align8.size%|%align8.whole%|%align8.none%"));
        // ^index+^ gives index plus one, 4 + 1 = 5, so size(5) = 13 is read and aligned to 16.
        Assert.Equal("16", visitor.ReplaceAlign("%align8.size(^index+^)%"));
        // An alignment of 3 is refused.
        Assert.Throws<SourceGeneratorException>(() => visitor.ReplaceAlign("%align3.size%"));
    }

    [Fact]
    public void ByteCodes_OfSignedUnsignedAndStringValues()
    {
        var values = new Dictionary<string, string> { ["a"] = "-1", ["b"] = "258", ["c"] = "AB" };

        // -1 as a 2-byte int gives FF FF; 258 is 0x0102 and comes out low byte first as 02 01; AB
        // is padded with zeros to 4 bytes.
        Assert.Equal("16#FF,16#FF", ValueToByteCodesConvert.MakeByteCode(values, "a", "int", 2)["bytecode(*).a"]);
        Assert.Equal("16#02,16#01", ValueToByteCodesConvert.MakeByteCode(values, "b", "uint", 2)["bytecode(*).b"]);
        Assert.Equal("16#41,16#42,16#00,16#00", ValueToByteCodesConvert.MakeByteCode(values, "c", "string", 4)["bytecode(*).c"]);
    }

    [Fact]
    public void ByteCodes_OfRealValuesInAnotherCulture()
    {
        var values = new Dictionary<string, string> { ["r"] = "1.5" };
        var (culture, uiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        try
        {
            // Under de-DE, where the decimal separator is a comma, 1.5 must still read as one and
            // a half: REAL 0x3FC00000 and LREAL 0x3FF8000000000000, both low byte first.
            Assert.Equal("16#00,16#00,16#C0,16#3F", ValueToByteCodesConvert.MakeByteCode(values, "r", "REAL", 4)["bytecode(*).r"]);
            Assert.Equal("16#00,16#00,16#00,16#00,16#00,16#00,16#F8,16#3F", ValueToByteCodesConvert.MakeByteCode(values, "r", "LREAL", 8)["bytecode(*).r"]);
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, uiCulture);
        }
    }

    [Theory]
    [InlineData("int", null, false, 2u)]
    [InlineData("string", null, false, 80u)]
    [InlineData("array [0..9] of int", null, true, 20u)]
    [InlineData("my_struct", 12, false, 12u)]
    public void Sizeof_OfAScalarAStringAnArrayAndAGivenSize(string type, int? typeSize, bool isArray, uint size)
    {
        // int takes 2 bytes, string 80, and array [0..9] of int 10 × 2 = 20 with the array flag
        // set, while my_struct takes the given 12.
        var result = IEC61131_Info.GetIEC61131_Sizeof(type, typeSize);

        Assert.Equal((isArray, size), (result.Item1, result.Item2));
    }

    [Fact]
    public void TypeRange_OfAnUnsigned64BitType()
    {
        string? value = null, min = null, max = null;

        SourceGeneratorLeafVisitor.GetTypeFromInternal("ulint", null, ref value, ref min, ref max);

        // The range comes back as text, from 0 to the largest ulong.
        Assert.Equal(("0", ulong.MaxValue.ToString()), (min, max));
    }

    [Fact]
    public async Task LinkedChannels_GoToTheInputsAndOutputsByMode()
    {
        // Channel 1 becomes Q and channel 2 IQ, and the module gains a sync_output section beside
        // sync_input.
        string module = Read("content/di4.json")
            .Replace("\"Name\": \"DI1\"", "\"Name\": \"DI1\", \"mode\": \"Q\"")
            .Replace("\"Name\": \"DI2\"", "\"Name\": \"DI2\", \"mode\": \"IQ\"")
            .Replace("\"sync_input\": \"sync_input\"", "\"sync_input\": \"sync_input\", \"sync_output\": \"sync_output\"");
        string templates = Read("content/di4.tpl") + "<sync_output>%instance_name%.DO[%channel_id%] := %var_name%;</sync_output>\n";
        var library = await Load(("content/di4.json", module), ("content/di4.tpl", templates),
            ("code/main.st", "in: {%sync_input@Linput_var%}\nout: {%sync_output@Loutput_var%}"));

        string main = Text(library.MakeSources([Module("DI_1", Link(0, "P.a"), Link(1, "P.b"), Link(2, "P.c"))], Defines()), "code/main.st");

        // Channels 0 and 2 reach the input section, and channels 1 and 2 the output section.
        Assert.Equal("in: P.a := DI_1.DI[0];P.c := DI_1.DI[2];\nout: DI_1.DO[1] := P.b;DI_1.DO[2] := P.c;", main);
    }

    [Fact]
    public async Task LinkedChannel_TakesItsOwnSectionBeforeTheComponents()
    {
        string module = Read("content/di4.json").Replace("\"Name\": \"DI1\"", "\"Name\": \"DI1\", \"sections\": { \"sync_input\": \"sync_ch\" }");
        string templates = Read("content/di4.tpl") + "<sync_ch>CH %var_name% <= %instance_name%.%channel_id%;</sync_ch>\n";
        var library = await Load(("content/di4.json", module), ("content/di4.tpl", templates), ("code/main.st", "{%sync_input@Linput_var%}"));

        string main = Text(library.MakeSources([Module("DI_1", Link(0, "P.a"), Link(1, "P.b"))], Defines()), "code/main.st");

        // Channel 1 uses its own sync_ch template, while channel 0 keeps the component's
        // sync_input template.
        Assert.Equal("P.a := DI_1.DI[0];CH P.b <= DI_1.1;", main);
    }
}
