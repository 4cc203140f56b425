/*
 * Loads a target package from a zip archive and answers queries about the components it describes.
 * LoadTargetFromZip reads the archive entries one at a time. Component JSON under content/ becomes
 * a TargetLeaf, together with the source files that leaf names. Code sources pass through
 * ExtractDefines, and the remaining entries are kept as text templates or raw bytes. All of it is
 * returned as one TargetTemplate. The static lookup helpers search a list of TargetLeafAndTemlates
 * by id, group or connector, and CanDirectLink and TakeLink combine them to decide whether, and
 * through which connector, an upper component links to a lower one.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Data;
using SourceGenerator.Infrastructure.Target.TargetLoaders;
using SourceGenerator.Domain.Logger;
using SourceGenerator.PublicComponents.Exceptions;
using SourceGenerator.Properties;

namespace SourceGenerator.Infrastructure.Target;
using SourceGenerator.Domain.SourcesGen;

/// <summary>
/// Every member is static, and the only shared state is the read-only JSON options, so no instance
/// is needed.
/// </summary>
public sealed class TargetServices
{
    /// <summary>
    /// Lets component JSON match property names in any case and contain comments and trailing
    /// commas.
    /// </summary>
    internal static readonly JsonSerializerOptions specificJsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    public static bool CanDirectLink(string upperId, Connector? connector, string lowerId, IEnumerable<TargetLeafAndTemlates> TargetComponents)
    {
        // A connector whose default component is the lower id links without any further check,
        // even if the upper id is unknown.
        if (connector?.ConnectedByDefaultComponentID == lowerId) return true;
        // An unknown upper id raises ArgumentNullException, while a known upper component without
        // connectors raises SourceGeneratorException.
        IEnumerable<string> UpperIds = ((GetById(TargetComponents, upperId) ?? throw new ArgumentNullException(nameof(upperId))).Leaf.Component.Connectors ?? throw new SourceGeneratorException(string.Format(Strings.NoLowerOrUpperLinks, "upper", upperId))).Select(x => x.Id);

        if (!UpperIds.Contains(connector?.Id)) return false;
        if (GetById(TargetComponents, lowerId )== null) return false;
        // When the connector is null or has no group, a placeholder group name is looked up
        // instead. The result is the expanded membership from GetByGroup, not just the components'
        // own Groups lists.
        var groupMembers = GetByGroup(TargetComponents, connector?.ConnectionsGroup ?? "nonono", true);
        if (groupMembers == null) return false;

        return groupMembers.Any(x => x.Leaf.Component.Id == lowerId);
    }
    
    /// <summary>
    /// Returns the Type of the first upper connector that accepts the lower component. It also
    /// reports whether that connector is passive, the name of its group ("" if none) and whether it
    /// is visible. Both unknown ids and a missing match throw SourceGeneratorException.
    /// </summary>
    public static string TakeLink(string upperId, string lowerId, IEnumerable<TargetLeafAndTemlates> TargetComponents, out bool is_passive, out string? lowerConnectionName, out bool Visible)
    {
        var upperConnectors = (GetById(TargetComponents, upperId) ?? throw new SourceGeneratorException(string.Format(Strings.NoLowerOrUpperLinks, "upper", upperId))).Leaf.Component.Connectors;
        if (upperConnectors == null) throw new SourceGeneratorException(string.Format(Strings.NoLowerOrUpperLinks, "upper", upperId));
        var lowerComponent = GetById(TargetComponents, lowerId) ?? throw new SourceGeneratorException(string.Format(Strings.NoLowerOrUpperLinks, "lower", lowerId));
        // A lower component without Groups is treated as belonging to no group, so lowerGroup is
        // never null below.
        var lowerGroup = lowerComponent.Leaf.Component.Groups ?? (new List<string>()).AsEnumerable();
        var connectorForSelect = 
            upperConnectors.FirstOrDefault(connectorForSelect => {
                if (connectorForSelect == null) return false;
                var groupMembers = GetByGroup(TargetComponents, connectorForSelect?.ConnectionsGroup ?? "nonono", true);
                // A connector is accepted in three cases: it has no default component and the
                // lower component lists its group directly; its default component is the lower id;
                // or GetByGroup shows the lower id as a member of its group.
                if (!string.IsNullOrEmpty(connectorForSelect?.ConnectedByDefaultComponentID) ||
                    lowerGroup == null || !lowerGroup.Contains(
                        connectorForSelect?.ConnectionsGroup)
                    )
                {
                    if (connectorForSelect?.ConnectedByDefaultComponentID != lowerId)
                    {
                        if (groupMembers == null) return false;
                        return groupMembers.Any(x => x.Leaf.Component.Id == lowerId);
                    }
                }
                return true;
            }) ?? throw new SourceGeneratorException(string.Format(Strings.UnknownLinkOf_IDs, upperId, lowerId));
        is_passive = connectorForSelect.IsPassiveComponent ?? false;
        lowerConnectionName = connectorForSelect?.ConnectionsGroup ?? "";
        // Any Visible value other than "none", including null, counts as visible.
        Visible = connectorForSelect?.Visible != "none";
        // A matching connector that has no Type still fails, with the same unknown-link error.
        return connectorForSelect?.Type ?? throw new SourceGeneratorException(string.Format(Strings.UnknownLinkOf_IDs, upperId, lowerId));
    }

    public static string StripComments(string code)
    {
        // In the line-comment branch the closing line-break character is removed along with the
        // comment.
        string stripPattern = @"(\/\/(.)*[\r\n|\n])|([\s|\t]*\/\*[\t|\s|\w|\W|\d|\.|\r|\n]*\*\/)|(\<[!%][ \r\n\t]*(--([^\-]|[\r\n]|-[^\-])*--[ \r\n\t%]*)\>)";
        // Line comments, block comments and <!-- --> comments are all removed.
        return Regex.Replace(code,stripPattern , "");
    }

    private static async Task<TargetLeaf> TargetLeafFromStream(string NameOfEntry, Stream SourceStream, CancellationToken cancellationToken)
    {
        try
        {
            // A null deserialisation result is turned into an exception, so it is wrapped and
            // reported like malformed JSON.
            return await JsonSerializer.DeserializeAsync<TargetLeaf>(SourceStream, specificJsonOptions, cancellationToken) ?? throw new NoNullAllowedException();
        }
        catch (Exception e)
        {
            // Any failure, including cancellation, is rethrown as SourceGeneratorException
            // carrying the entry name and the original message.
            throw new SourceGeneratorException(string.Format(Strings.UnknownFileContentOfTarget, NameOfEntry, e.Message));
        }
    }

    public static TargetLeafAndTemlates? GetById(IEnumerable<TargetLeafAndTemlates>? data, string id)
    {
        // An empty id never matches. SingleOrDefault throws InvalidOperationException if two
        // components share the id, and null entries in the list are skipped.
        if (string.IsNullOrEmpty(id)) return null;
        return data?.Where(x => {
          if (x == null) return false;
            return x.Leaf.Component.Id == id;
        }).SingleOrDefault();
    }

    public static TargetLeafAndTemlates? GetParentByVisuID(IEnumerable<TargetLeafAndTemlates>? data, string VisuID)
    {
        // Returns the first component that owns a connector with this id. Connector ids that are
        // null are compared as "".
        return data?.Where(x => x.Leaf.Component.Connectors?.Where(y => (y.Id ?? "") == VisuID).Any() ?? false)
                       .FirstOrDefault();
    }

    /// <summary>
    /// With CallLevelOne true, the result joins three sets: components listing group_name in their
    /// own Groups, components whose ids are named by any declaration called group_name, and direct
    /// members of the groups those declarations nest. Nesting is followed one level only, because
    /// the recursive call passes false and then only direct Groups membership counts. For example,
    /// if declaration G nests group H and component X lists H, X is returned for G.
    /// </summary>
    public static IEnumerable<TargetLeafAndTemlates>? GetByGroup(IEnumerable<TargetLeafAndTemlates>? data, string group_name, bool CallLevelOne = true)
    {
        if (CallLevelOne)
        {
            var componentIDSbyGrpEqName =
                data?.SelectMany(grps => grps.Leaf.Component.ComponentGroupDeclarations ?? [])
                    .Where(x => x.Name == group_name) ?? [];
            var grpLinksin = componentIDSbyGrpEqName.SelectMany(take_grp => take_grp.ContainIDofComponents ?? []);
            var grpGroupsIn = componentIDSbyGrpEqName.SelectMany(x => x.ContainIDofGroups ?? []);
            var componentIDsByGrp = grpGroupsIn.SelectMany(x => GetByGroup(data, x, false) ?? [])
                .Select(x => x.Leaf.Component.Id);
            // At the top level the result is never null, even for null data, and Distinct removes
            // a component reached through more than one route. The query is deferred, so it is
            // evaluated each time it is enumerated.
            return 
                (data?.Where(x => x.Leaf.Component.Groups?.Contains(group_name) ?? false) ?? [])
                .Concat(data?.Where(z => (grpLinksin.Any() && grpLinksin.Contains(z.Leaf.Component.Id)) || (componentIDsByGrp.Any() && componentIDsByGrp.Contains(z.Leaf.Component.Id)))
                    ?? [])
            ?.Distinct();
        }
        return data?.Where(x => x.Leaf.Component.Groups?.Contains(group_name) ?? false);
    }

    public static string GetLinkByDefaultComponentId(TargetLeafAndTemlates data, string ConnectedComponentID)
    {
        // Single throws unless exactly one connector has this default component. The method
        // returns "" only when there are no connectors or the match has no Type.
        return data.Leaf.Component.Connectors?.Single(x => x.ConnectedByDefaultComponentID == ConnectedComponentID)?.Type ?? "";
    }

    public static Connector? GetLinkByConnectionId(TargetLeafAndTemlates data, string VisuConnectionID)
    {
        // Returns null when nothing matches, but throws if two connectors of the component share
        // the id.
        return data.Leaf.Component.Connectors?.SingleOrDefault(x => x?.Id == VisuConnectionID);
    }

    public static IEnumerable<Connector>? GetAllConnectionsByVisualId(IEnumerable<TargetLeafAndTemlates>? data, string VisuConnectionId)
    {
        // Yields at most one connector per component, since GetLinkByConnectionId throws on
        // duplicates within a component.
        return data?.Select(x => GetLinkByConnectionId(x, VisuConnectionId)).Where(y => y != null)!;
    }

    public static bool IsPassiveConnection(TargetLeafAndTemlates? parent, IEnumerable<string> TheNodeGroup)
    {
        // Takes the first connector whose group is in TheNodeGroup. Connectors without a group are
        // compared as "??". A missing parent or no match gives false.
        var SeachedConnection = (parent?.Leaf.Component.Connectors?.Where(x => TheNodeGroup.Contains(x.ConnectionsGroup ?? "??")))?.FirstOrDefault();
        return SeachedConnection?.IsPassiveComponent ?? false;
    }

    public static IEnumerable<string> GetGroupsByID(IEnumerable<TargetLeafAndTemlates>? data, string id)
    {
        // The leaf-level Group list comes before the component's own Groups. Duplicates are kept,
        // and an unknown id gives an empty sequence.
        return (GetById(data, id)?.Leaf.Group?.Groups ?? [] ).Concat( GetById(data, id)?.Leaf.Component.Groups ?? []);
    }
    
    /// <summary>
    /// Collects {#define %NAME% VALUE} directives into a name-to-value map. Each directive in the
    /// source is replaced by the same number of spaces, so the offsets of the remaining text are
    /// unchanged.
    /// </summary>
    public static SourcesAndDefines ExtractDefines(string src)
    {
        Dictionary<string, string> Defines = new Dictionary<string, string>();

        // NAME needs at least two characters and VALUE at least one. Both allow only letters,
        // digits and underscores, with one space between the parts.
        const string DefinePattern = @"\{\#define\ \%[A-Za-z_]([A-Za-z0-9_])+\%\ ([A-Za-z0-9_])+\}";
        
        const string NamePattern = @"\%(.)+%";

        var MatchesCollection = Regex.Matches(src, DefinePattern);

        if (MatchesCollection.Count > 0)
        {
            foreach (Match match in from Match? match  in MatchesCollection select match)
            {
                var name = Regex.Matches(match.ToString(), NamePattern);
                if (name.Count == 1)
                {
                    var NameGroup=name[0].ToString();
                    NameGroup = NameGroup.Substring(1, NameGroup.Length - 2);
                    // The name starts after the 10 characters "{#define %" and is followed by "% "
                    // and the value, with "}" at the end. For "{#define %AB% 12}" (17 characters,
                    // name length 2), Substring(14, 17-13-2=2) gives "12".
                    var replacetext = match.ToString().Substring(12 + NameGroup.Length, match.ToString().Length - 13 - NameGroup.Length);
                    // A later directive with the same name overwrites the earlier value.
                    Defines[NameGroup] = replacetext;
                }
                // Blanking instead of deleting keeps later match indices, which were computed on
                // the original string, pointing at their directives.
                src = src.Remove(match.Index, match.Length);
                var tmp = "";
                for (int i = 0; i < match.Length; i++)
                    tmp += " ";
                src = src.Insert(match.Index, tmp);
            }
        }

        return new SourcesAndDefines(src, Defines.AsReadOnly());
    }
    
    /// <summary>
    /// Throws SourceGeneratorException if the file does not exist. An AggregateException is logged
    /// and rethrown; other exceptions pass through unlogged.
    /// </summary>
    public static async Task<TargetTemplate> LoadTargetFromZip(string fileName, ISourceGenLogger logger)
    {
        try
        {
            if (!File.Exists(fileName) )
            {
                throw new SourceGeneratorException(string.Format(Strings.TargetFileNameNotExists, fileName));
            }
            var LoadingTree = new List<TargetLeafAndTemlates>();
            var LoadingTemplates = new Dictionary<string, string>();
            var LoadingCode = new Dictionary<string, SourcesAndDefines>();
            var BinaryContent = new Dictionary<string, byte[]>();
            PredefList? predef = null;
            var ts = new FileStreamOptions()
            {
                Mode = FileMode.Open, 
                Access = FileAccess.Read,
                BufferSize = 32768,
                Options = FileOptions.Asynchronous
            };

            await using var fileStream = new FileStream(fileName, ts);
             
            // The archive leaves the stream open and is declared after it, so it is disposed first
            // and the await-using stream closes the file afterwards.
            using var archive = new ZipArchive(fileStream, ZipArchiveMode.Read, true);
            predef =
                await TargetJsonObjectLoader<PredefList>.LoadJsonObjectFromZip("source_files.json", archive, logger,
                    true);
            // With no source_files.json every code/ entry is taken: an empty pattern matches every
            // name, and an absent or empty exclusion matches none.
            var fileOkRegExp = new Regex(predef?.source_files ?? "", RegexOptions.IgnoreCase|RegexOptions.Compiled);
            // "(?!)" never matches, so with no exclusion pattern nothing is excluded.
            var fileWrongRegExp = new Regex(  string.IsNullOrEmpty(predef?.nosource_files) ? "(?!)" : predef.nosource_files, RegexOptions.IgnoreCase|RegexOptions.Compiled);
            var parallelOptions = new ParallelOptions
                { MaxDegreeOfParallelism = 1 };
            // Because && binds tighter than ||, an entry is taken if it is a .json under content/,
            // a non-directory entry under code_templates/, a code/ entry that passes both
            // patterns, or any entry at the archive root.
            await Parallel.ForEachAsync(archive.Entries.Where(
                    entry => entry.FullName.StartsWith("content/") && entry.Name.Contains(".json") ||
                             entry.FullName.StartsWith("code_templates/") && entry.Name.Length > 0 ||
                             entry.FullName.StartsWith("code/") && 
                             fileOkRegExp.IsMatch(entry.FullName) && !fileWrongRegExp.IsMatch(entry.FullName) ||
                    !entry.FullName.Contains('/')), parallelOptions,
                async (component, token) =>
                {
                    var componentStream = component?.Open() ?? throw new SourceGeneratorException(string.Format(Strings.CantOpenZipEntry, component?.FullName ?? "Unknown name"));
                    try
                    {
                        if (component.FullName.StartsWith("code_templates/"))
                        {
                            using StreamReader reader = new StreamReader(componentStream);
                            var content = await reader.ReadToEndAsync(token);
                            // Templates are keyed by file name only, so equally named templates in
                            // different subfolders overwrite each other.
                            LoadingTemplates[component.Name] = content;
                        }
                        else if (component.FullName.StartsWith("code/") ||
                                 !component.FullName.Contains('/'))
                        {
                            // Root-level entries such as source_files.json also arrive here and,
                            // not being .st or .sth, are stored as raw bytes.
                            var extension = Path.GetExtension(component.FullName);
                            if (extension == ".st" || extension == ".sth")
                            {
                                using StreamReader s_reader = new StreamReader(componentStream);

                                var Sourcecontent = await s_reader.ReadToEndAsync(token);
                                // Structured Text sources are stored with their defines already
                                // extracted, keyed by their full path in the archive.
                                LoadingCode[component.FullName] = TargetServices.ExtractDefines(Sourcecontent);
                            }
                            else
                            {
                                using MemoryStream decompressStream = new MemoryStream();
                                await componentStream.CopyToAsync(decompressStream, token);
                                decompressStream.Seek(0, SeekOrigin.Begin);
                                BinaryContent[component.FullName] = decompressStream.ToArray();

                            }
                        }
                        else
                        {
                            using var reader = new StreamReader(componentStream);
                            var targetLeaf = await TargetLeafFromStream(component.FullName, componentStream, token);
                            var LangSet = new List<SourceGenFileEnum>(3)
                            {
                                SourceGenFileEnum.ST_HEADER,
                                SourceGenFileEnum.ST_SOURCE,
                                SourceGenFileEnum.TEMPLATE
                            };

                            // For each file list of the component, the key is the file's name in
                            // the archive relative to the JSON's folder, and the value is the
                            // output file name with backslashes turned into the platform
                            // separator.
                            IEnumerable<ComponentSourceContent> FilesOfKind(SourceGenFileEnum OneDocumentFileEntry)
                            {
                                switch (OneDocumentFileEntry)
                                {
                                    case  SourceGenFileEnum.ST_HEADER:
                                        return  targetLeaf.Component.Files?.STHeader?.Select(x =>
                                        {
                                            var nameAtZip = GetFileEntryName(x.Key, component.FullName,
                                                targetLeaf.Component.Name);
                                            var content = GetContentForEntry(archive, nameAtZip,
                                                targetLeaf.Component.Name);
                                            return new ComponentSourceContent
                                            {
                                                SourceFilename = x.Key,
                                                FilenameForInstance = x.Value.Replace('\\', Path.DirectorySeparatorChar),
                                                Content = content,
                                                TypeOfSource = OneDocumentFileEntry
                                            };
                                        }) ?? [];
                                    case SourceGenFileEnum.ST_SOURCE:
                                        return targetLeaf?.Component.Files?.STCode?.Select(x =>
                                        {
                                            var nameAtZip = GetFileEntryName(x.Key, component.FullName,
                                                targetLeaf.Component.Name);
                                            var content = GetContentForEntry(archive, nameAtZip,
                                                targetLeaf.Component.Name);
                                            return new ComponentSourceContent
                                            {
                                                SourceFilename = x.Key,
                                                FilenameForInstance = x.Value.Replace('\\', Path.DirectorySeparatorChar),
                                                Content = content,
                                                TypeOfSource = OneDocumentFileEntry
                                            };
                                        }) ?? [];
                                    case SourceGenFileEnum.TEMPLATE:
                                        return targetLeaf?.Component.Files?.Template?.Select(x =>
                                        {
                                            var nameAtZip = GetFileEntryName(x.Key, component.FullName,
                                                targetLeaf.Component.Name);
                                            var content = GetContentForEntry(archive, nameAtZip,
                                                targetLeaf.Component.Name);
                                            return new ComponentSourceContent
                                            {
                                                SourceFilename = x.Key,
                                                FilenameForInstance = x.Value.Replace('\\', Path.DirectorySeparatorChar),
                                                Content = content,
                                                TypeOfSource = OneDocumentFileEntry
                                            };
                                        }) ?? [];
                                    // Unreachable with the three kinds in LangSet.
                                    default:
                                        throw new SourceGeneratorException("Unknown Component");
                                }
                            }


                            LoadingTree.Add(new TargetLeafAndTemlates()
                            {
                                Leaf = targetLeaf ?? throw new SourceGeneratorException(string.Format(Strings.UnknownFileContentOfTarget, component.FullName, "NullTarget")),
                                FilesContent = LangSet.SelectMany(FilesOfKind).ToList().AsReadOnly()
                            });
                        }
                    }
                    finally
                    {
                        componentStream.Dispose();
                    }
                    
                });

            // The remaining JSON files are optional; when any is absent, an empty list, an empty
            // download/upload set or fixed placeholder metadata is used instead.
            return new TargetTemplate
                (
                    LoadingTree.AsReadOnly(),
                    LoadingTemplates.AsReadOnly(),
                    LoadingCode.AsReadOnly(),
                    BinaryContent.AsReadOnly(),
                    (await TargetJsonObjectLoader<IEnumerable<IReadOnlyDictionary<string, string>>>
                        .LoadJsonObjectFromZip("visu_connections.json", archive, logger, true))
                    ?? [],
                    (await TargetJsonObjectLoader<IEnumerable<Modification>>.LoadJsonObjectFromZip(
                        "mod_connections.json", archive, logger))
                    ?? [],
                    await TargetJsonObjectLoader<Files2PLCSet>.LoadJsonObjectFromZip("plcfiles.json", archive,
                        logger)
                    ?? new Files2PLCSet()
                    {
                        Download = [],
                        Upload = []
                    },
                    await TargetJsonObjectLoader<MetadataInfo>.LoadJsonObjectFromZip(
                        "metadata.json", archive, logger)
                    ?? new MetadataInfo
                    {
                        Id = "id",
                        DisplayName = "dn",
                        Producer = "pro",
                        Version = "1"
                    });
        } catch (AggregateException er)
        {
            logger?.Log(er.Message);
            throw;
        }
    }

    /// <summary>
    /// Replaces %name% in the listed file name with the component name and places it beside the
    /// component's JSON. For example, "%name%.st" listed by content/motor.json for component
    /// "Motor" becomes "content/Motor.st". The backslash replacement keeps the result in the
    /// archive's forward-slash form on every platform.
    /// </summary>
    private static string GetFileEntryName(string component_name, string NameAtZipArchive, string Name)
    {
        var tmpDirname = Path.GetDirectoryName(NameAtZipArchive)??string.Empty;
        var tmpWithsep = tmpDirname == Path.DirectorySeparatorChar.ToString() ? "" : tmpDirname + Path.DirectorySeparatorChar;
        var FinalName = tmpWithsep + component_name.Replace("%name%", Name);
        return FinalName.Replace('\\', '/');
    }

    private static string GetContentForEntry(ZipArchive archive, string EntryNameAtArchive, string FullName)
    {
        // Matches the entry's full path exactly and takes the first hit. A missing entry raises
        // SourceGeneratorException naming the component, not the path.
        var streamToEntry = (archive.Entries.FirstOrDefault(x =>
            (x ?? throw new ArgumentNullException(nameof(x))).FullName == EntryNameAtArchive
        ))?.Open() ?? throw new SourceGeneratorException(string.Format(Strings.CantOpenZipEntry, FullName));
        using Stream ZipEntryStream = streamToEntry;
        using StreamReader reader = new StreamReader(ZipEntryStream);

        // The whole entry is read into memory as text.
        return reader.ReadToEnd();
    }
}
