/*
 * Finds {#error N,text#} and {#warning N,text#} tags in generated source text, reports each one to
 * the logger as a Message, and returns the text with every tag removed. Each pass matches from the
 * start of the current text, logs the first tag it finds and cuts that tag out, so the loop ends
 * once no tag is left.
 */
using SourceGenerator.Domain.Logger;
using System.Text.RegularExpressions;

namespace SourceGenerator.Domain.SourcesGen;

public static partial class ErrorOrWarningParser
{
#pragma warning disable SYSLIB1045 //concurrency troubles not expected
    [GeneratedRegex(@"\{\#(error|warning)\ [0-9]{0,4}\,[^#]+\#\}")]
    private static partial Regex ErrorOrWarningTag();
#pragma warning restore SYSLIB1045

    internal static string ApplyErrorOrWarning(string sourceText, string instanceName, ISourceGenLogger logger, CancellationToken token = default)
    {
        if (string.IsNullOrEmpty(sourceText))
            return sourceText;

        while (true)
        {
            token.ThrowIfCancellationRequested();

            var theMatch = ErrorOrWarningTag().Match(sourceText);

            if (!theMatch.Success)
                break;

            var capture = theMatch.Groups[0].Captures[0];
            // 8 and 10 are the lengths of "{#error " and "{#warning ", so the code digits start
            // right after the space. A tag without digits has code 0.
            int startIndex = capture.Value.StartsWith("{#error") ? 8 : 10;
            int endIndex = capture.Value.IndexOf(',');
            // For "{#warning 7,bad#}" the comma is at 11, so the code is "7", the severity is
            // Warning and the text is "bad". The regex forbids '#' in the message, so the message
            // always ends just before the final "#}".
            Message errorOrWarning = new Message()
            {
                Code = Int32.TryParse(capture.Value[startIndex..endIndex], out int code) ? code : 0,
                Servenity = startIndex == 8 ? Serverity.Error : Serverity.Warning,
                Text = capture.Value[(endIndex + 1)..(capture.Value.Length - 2)],
                InstanceName = instanceName,
                Сategory = Category.SourceGenerator
            };
            if (logger != null)
                logger.Log(errorOrWarning);
            sourceText = sourceText.Remove(capture.Index, capture.Length);
        }
        return sourceText;
    }

}
