/*
 * Pairs generated source text with a read-only map of define names to values. Both properties are
 * set only by a constructor, and the parameterless one gives empty text and an empty map instead
 * of nulls.
 */
using System.Collections.Generic;

namespace SourceGenerator.Domain.SourcesGen
{
    /// <summary>
    /// Representation for sources.
    /// Contains generated source.
    /// And Defines-dictionary for DEFINE-statement in source.
    /// </summary>
    public class SourcesAndDefines
    {
        public string Contains { get; private set; }
        public IReadOnlyDictionary<string, string> Defines { get; private set; }
        public SourcesAndDefines(string Contains, IReadOnlyDictionary<string, string> Defines)
        {
            this.Contains = Contains;
            this.Defines = Defines;
        }
        public SourcesAndDefines()
        {
            this.Contains = string.Empty;
            Defines = new Dictionary<string, string>().AsReadOnly();
        }
    }
}
