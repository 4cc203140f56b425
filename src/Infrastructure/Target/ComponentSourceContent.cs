/*
 * Record of one source file: its source and instance filenames, its kind and its text.
 */
using SourceGenerator.Domain.SourcesGen;

namespace SourceGenerator.Infrastructure.Target
{

    public sealed class ComponentSourceContent
    {
        public required string SourceFilename { get; init; }
        public required string FilenameForInstance { get; init; }
        public SourceGenFileEnum TypeOfSource { get; init; }
        public string Content { get; init; }

        /// <summary>
        /// The required names must still be set by the initializer, while kind stays TEMPLATE and
        /// content stays empty unless given.
        /// </summary>
        public ComponentSourceContent()
        {
            FilenameForInstance = string.Empty;
            SourceFilename = string.Empty;
            TypeOfSource = SourceGenFileEnum.TEMPLATE;
            Content = string.Empty;
        }
    }

}
