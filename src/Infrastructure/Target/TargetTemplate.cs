/*
 * Holds everything loaded for a target: the tree of target leaves with their file contents, source
 * templates and sources keyed by string, binary contents, visual component descriptions,
 * modifications, metadata and a Files2PLCSet. The constructor stores each argument as given, and
 * nothing here changes them afterwards.
 */
using SourceGenerator.Domain.SourcesGen;
using System.Collections.ObjectModel;

namespace SourceGenerator.Infrastructure.Target
{

    public sealed class TargetTemplate
    {
        public IReadOnlyCollection<TargetLeafAndTemlates> TargetTree { get; init; }

        public IReadOnlyDictionary<string, string> SourceCodeTemplates { get; init; }

        public IReadOnlyDictionary<string, SourcesAndDefines> SourceCodes { get; init; }

        public IReadOnlyDictionary<string, byte[]> BinContent { get; init; }

        public IEnumerable<IReadOnlyDictionary<string, string>> VisualComponents { get; init; }
        public IEnumerable<Modification> Modifications { get; init; }
        public MetadataInfo Metadata { get; init; }
        public Files2PLCSet Files2PLCSets { get; init; }

        /// <summary>
        /// Keeps each reference as passed without copying, so later changes to collections behind
        /// these interfaces show through. The last two parameters come as files set and then
        /// metadata.
        /// </summary>
        public TargetTemplate(
            IReadOnlyCollection<TargetLeafAndTemlates> _TargetTree,
            IReadOnlyDictionary<string, string> _SourceCodeTemplates,
            IReadOnlyDictionary<string, SourcesAndDefines> _SourceCodes,
            IReadOnlyDictionary<string, byte[]> _BinContent,
            IEnumerable<IReadOnlyDictionary<string, string>> _VisuComponentsList,
            IEnumerable<Modification> _Modifications,
            Files2PLCSet _files2PLC,
            MetadataInfo _Metadata
            )
        {
            TargetTree = _TargetTree;
            SourceCodes = _SourceCodes;
            SourceCodeTemplates = _SourceCodeTemplates;
            BinContent = _BinContent;
            VisualComponents = _VisuComponentsList;
            Modifications = _Modifications;
            Files2PLCSets = _files2PLC;

            this.Metadata = _Metadata;
        }

    }

    /// <summary>
    /// One leaf of the target tree together with the files that belong to it.
    /// </summary>
    public class TargetLeafAndTemlates
    {
        /// <summary>
        /// Must be set in every object initializer, whereas FilesContent stays null unless given.
        /// </summary>
        public required TargetLeaf Leaf { get; init; }
        //Название файла и содержимое.!!! Если файл является бинарным, то в строке структура ее названия.
        public ReadOnlyCollection<ComponentSourceContent> FilesContent { get; init; }
    }

}
