/*
 * Resolves {#ifdef NAME#}…{#else#}…{#endif#} and {#ifndef NAME#}… blocks in template text, keeping
 * the branch chosen by whether NAME is a key of the dictionary; the dictionary's values are never
 * read. Each call resolves the innermost block that closes at the first {#endif#}. The method then
 * calls itself while any if-tag remains, so nested blocks are resolved from the inside out.
 */
using SourceGenerator.Properties;
using SourceGenerator.PublicComponents.Exceptions;
using System.Text.RegularExpressions;

namespace SourceGenerator.Domain.SourcesGen;

public static partial class IfDefElseParser
{
#pragma warning disable SYSLIB1045 //concurrency troubles not expected
    [GeneratedRegex(@"\{\#if[n]?def\ [a-zA-Z0-9_\.\(\)\^]+\#\}")]
    private static partial Regex IfDefTag();
#pragma warning restore SYSLIB1045

    /// <summary>
    /// For "A{#ifdef X#}B{#else#}C{#endif#}D" the result is "ABD" when X is a key and "ACD"
    /// otherwise. Without an {#else#}, a false condition drops the whole block. If there is no
    /// {#endif#} anywhere, the method raises UnterminatedIFdef.
    /// </summary>
    internal static string ApplyIfDefThisLevel(string sourceTextIn, IReadOnlyDictionary<string, string> dict, CancellationToken token = default)
    {
        bool nestedPresent = false;
        if (string.IsNullOrEmpty(sourceTextIn))
            return sourceTextIn;
        var sourceText = sourceTextIn;
        var theMatch = IfDefTag().Match(sourceText);

        if (!theMatch.Success)
            return sourceText;

        var endIndex = sourceText?.IndexOf("{#endif#}") ?? -1;
        // Moves theMatch past each later "{#if" that still lies before the first {#endif#}. It
        // ends on the last opening tag before that endif, which is the tag that endif closes.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var nestedStart = sourceText?.IndexOf("{#if", theMatch.Index + 1) ?? -1;
            if (nestedStart == -1 || nestedStart >= endIndex)
                break;

            nestedPresent = true;
            theMatch = IfDefTag().Match(sourceText ?? "", theMatch.Index + 1);
        }

        if (endIndex == -1)
            throw new SourceGeneratorException(Strings.UnterminatedIFdef);

        // Only an {#else#} between the chosen tag and its {#endif#} counts, because one further on
        // belongs to an outer block.
        var elseIndex = sourceText?.IndexOf("{#else#}", theMatch.Index, endIndex - theMatch.Index) ?? -1;
        var capture = theMatch.Groups[0].Captures[0];
        // The name lies between the prefix ("{#ifndef " is 9 characters, "{#ifdef " is 8) and the
        // closing "#}".
        var text = capture.Value.StartsWith("{#ifndef") ? capture.Value.Substring(9, capture.Value.IndexOf(@"#}") - 9) : capture.Value.Substring(8, capture.Value.IndexOf(@"#}") - 8);
        if ((capture.Value.StartsWith("{#ifdef") && dict.ContainsKey(text))
             ||
            (capture.Value.StartsWith("{#ifndef") && !dict.ContainsKey(text))
           )
        {
            token.ThrowIfCancellationRequested();
            var end = elseIndex != -1 && elseIndex < endIndex ? elseIndex : endIndex;
            string insertString = "";
            if (capture.Index >= 0 && capture.Length > 0 && end > 0 && sourceText?.Length >= end)
                insertString = sourceText?[(capture.Index + capture.Length)..end] ?? "";
            else
                throw new SourceGeneratorException(Strings.NotCorrectIfElseEndif);
            // Removes everything from the tag through the end of {#endif#}, then inserts the kept
            // branch at the tag's position.
            sourceText = sourceText?.Remove(capture.Index, endIndex + "{#endif#}".Length - capture.Index) ?? "";
            sourceText = sourceText.Insert(capture.Index, insertString);
        }
        else if (elseIndex < endIndex && elseIndex != -1)
        {
            int elseIndexEnd = elseIndex + "{#else#}".Length;
            int endIndexEnd = endIndex + "{#endif#}".Length;
            token.ThrowIfCancellationRequested();
            var insertString = sourceText?[elseIndexEnd..endIndex] ?? "";
            sourceText = sourceText?.Remove(capture.Index, endIndexEnd - capture.Index) ?? "";
            sourceText = sourceText.Insert(capture.Index, insertString);
        }
        else sourceText = sourceText?.Remove(capture.Index, endIndex + "{#endif#}".Length - capture.Index) ?? "";

        // Each recursive call resolves one more outer or following block until no if-tag is left.
        if (nestedPresent || IfDefTag().IsMatch(sourceText))
            return ApplyIfDefThisLevel(sourceText, dict, token);
        return sourceText;
    }

}
