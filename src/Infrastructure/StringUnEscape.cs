using System.Text.RegularExpressions;

namespace SourceGenerator.Infrastructure
{
    internal static class StringUnEscape
    {
        /// <summary>
        /// Turns "\n", "\r" and "\t" into their characters; any other escaped character, such as
        /// "\\", stands for itself.
        /// </summary>
        public static string Unescape(string source)
        {
            return Regex.Replace(source, @"\\(.)", match => match.Groups[1].Value switch
            {
                "n" => "\n",
                "r" => "\r",
                "t" => "\t",
                var other => other
            }, RegexOptions.Singleline);
        }
    }
}
