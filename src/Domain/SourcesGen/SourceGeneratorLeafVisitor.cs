/*
 * Turns one project node and its target component into generated text: a dictionary whose keys are
 * section names, channel sections, link lists and relative file paths, and whose values are the
 * filled-in template text. Visit drives the work. It rebuilds the shared substitution table
 * _replace_dict, adds the component's interfaces and the target templates, and collects byte-code
 * names. It then calls TakeChannalsDictionaries, which calls GetSectionForChannel once per channel
 * and once per subchannel. ApplyForAllSections, ReplaceAlign and the source and header emission
 * follow. Each helper reads and writes _replace_dict, so the order of these steps decides which
 * %key% and ^key^ placeholders can be resolved at each point. The ref counters for channel index
 * and channel count carry state from one Visit call to the next.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using SourceGenerator.Domain.Logger;
using SourceGenerator.Infrastructure.Project;
using SourceGenerator.Infrastructure.Target;
using SourceGenerator.Properties;
using SourceGenerator.PublicComponents.Exceptions;

namespace SourceGenerator.Domain.SourcesGen
{
    internal partial class SourceGeneratorLeafVisitor : IVisitor
    {
        /// <summary>
        /// Task name used when neither the node nor its direct parent is a task, and for linked
        /// variables that have no SyncTask. It is a public static field, so changing it affects
        /// every visitor.
        /// </summary>
        public static string DefaultTaskName = "system_task";
        private ISourceGenLogger _logger;
        private TargetTemplate _target;
        /// <summary>
        /// Read only for the "debug" key; the value "1" turns on the extra log lines in Visit.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _enviroment;
        /// <summary>
        /// Searched by GetProjectNode by node Id.
        /// </summary>
        private readonly IEnumerable<ProjectNodeInternal> _project_leafs;
        /// <summary>
        /// Token from the constructor. It is checked inside the loops of Visit, ApplyForAllSections
        /// and GetNameFileForStCode, and passed to ExtractDefines and the ifdef and error parsers.
        /// ReplaceAlign uses its own optional token instead.
        /// </summary>
        private readonly CancellationToken cancel;
        /// <summary>
        /// Shared substitution table read by ReplaceTemplate2Value as %key% and ^key^. Visit
        /// replaces it with a new dictionary at the start of each call, and every helper below adds
        /// entries to it.
        /// </summary>
        public Dictionary<string, string>? _replace_dict;
        /// <summary>
        /// Program lists keyed by task, taken from the constructor's tasks2programs argument.
        /// </summary>
        public IReadOnlyDictionary<string, IEnumerable<ProjectNodeInternalProgramm>>? KnownPrograms;
        /// <summary>
        /// Set by Visit to the result of GetTaskName for each instanced node.
        /// </summary>
        public string? _current_task;

        public ISourceGenLogger Logger { get => _logger; set => _logger = value; }
        public TargetTemplate Target { get => _target; set => _target = value; }

        /// <summary>
        /// Returns null for a null id or a null Target. SingleOrDefault throws if more than one
        /// leaf in the target tree has this component Id.
        /// </summary>
        internal TargetLeafAndTemlates? GetTargetComponentByID(string id)
        {
            if (id == null) { return null; }
            if (Target == null) { return null; }
            return Target.TargetTree.SingleOrDefault(x => x.Leaf.Component.Id == id);
        }

        /// <summary>
        /// Returns null for a null id or when no leaves were given; throws if two leaves share the
        /// Id.
        /// </summary>
        internal ProjectNodeInternal? GetProjectNode(string _id)
        {
            if (_id == null) { return null; }
            if (_project_leafs == null) { return null; }
            return _project_leafs.SingleOrDefault(x => x.Id == _id);
        }

        /// <summary>
        /// Matches tags of the form %alignN.name%, where N is digits and name may hold letters,
        /// digits, '_', '.', '(', ')', '^' and '+', for example %align4.type_size(^index^)%.
        /// </summary>
        [GeneratedRegex(@"\%align[0-9]+\.[a-zA-Z0-9_\.\(\)\^\+]+\%")]
        private static partial Regex AlignTag();

        /// <summary>
        /// Matches "%bytecode(" followed by '*' or digits, then ")."; Visit takes the text after
        /// the match up to the next '(' as a byte-code name.
        /// </summary>
        [GeneratedRegex(@"\%bytecode\((\*|([0-9])+)\)\.")]
        private static partial Regex ByteCodeRegex();

        /// <summary>
        /// Mask with the low count bits cleared: count 3 gives 0xFFFFFFF8. C# uses only the low
        /// five bits of an int shift count, so a count of 32 gives the full mask again.
        /// </summary>
        private static UInt32 SHL_MASK(uint count)
        {
            return UInt32.MaxValue << (Int32)count;
        }

        /// <summary>
        /// Each pass searches from the start of the text again, because the text changes after
        /// every replacement. Every pass removes one tag or replaces it with digits, which cannot
        /// match again, so the loop ends once no tags remain.
        /// </summary>
        internal string ReplaceAlign(string sourceText, CancellationToken token = default(CancellationToken))
        {
            if (String.IsNullOrEmpty(sourceText))
                return sourceText;

            Match match;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                match = AlignTag().Match(sourceText);

                if (!match.Success) { break; }
                var tag_info = match.Groups[0].Captures[0];
                // Skips the six characters of "%align" and reads up to the first '.':
                // "%align4.size(0)%" gives "4".
                var align_num = tag_info.Value.Substring(6, tag_info.Value.IndexOf('.') - 6);
                // Reads from after the first '.' up to the closing '%'. For "%align4.size(0)%"
                // (length 16, '.' at 7) the start is 8 and the length is 16-2-7=7, which gives
                // "size(0)".
                var value_name = tag_info.Value.Substring(tag_info.Value.IndexOf('.') + 1, tag_info.Value.Length - 2 - tag_info.Value.IndexOf('.'));

                // Resolves placeholders inside the name first; with index=3, "type_size(^index^)"
                // becomes "type_size(3)" before the lookup.
                value_name = ReplaceTemplate2Value(value_name);

                // An unknown name, a non-numeric value or a non-numeric alignment each remove the
                // tag and leave nothing in its place.
                if (!_replace_dict!.TryGetValue(value_name, out var value))
                {
                    sourceText = sourceText.Remove(tag_info.Index, tag_info.Length);
                    continue;
                }
                if (!uint.TryParse(value, out var rawSize))
                {
                    sourceText = sourceText.Remove(tag_info.Index, tag_info.Length);
                    continue;
                }
                if (!uint.TryParse(align_num, out var align))
                {
                    sourceText = sourceText.Remove(tag_info.Index, tag_info.Length);
                    continue;
                }
                // Alignment values must be even, or 1 for no rounding. Another odd value stops
                // generation with an exception instead of producing a wrong size.
                if ((align % 2) != 0 && align != 1)
                    throw new SourceGeneratorException("Unexpected the align is odd!");

                // Math.Log2 yields a whole shift count only when align is a power of two. For
                // other even values, such as 6, the mask no longer matches the alignment. Align 0
                // takes no mask, as it is not rounded.
                UInt32 shl_mask = align == 0 ? 0 : SHL_MASK(Convert.ToUInt32(Math.Log2(align)));

                // Worked example: rawSize 13 and align 8 give shift 3 and mask 0xFFFFFFF8, and
                // (13+7) & mask = 20 & ~7 = 16. An already aligned 16 stays 16. Align 0 or 1 keeps
                // the raw size.
                long newSize = align == 0 || align == 1
                ? rawSize
                : (rawSize + align - 1) & shl_mask;

                sourceText = sourceText.Remove(tag_info.Index, tag_info.Length);
                // The rounded size goes in at the position the tag held, so the text around it
                // keeps its place.
                sourceText = sourceText.Insert(tag_info.Index, newSize.ToString());
            }
            return sourceText;
        }

        /// <summary>
        /// Delegates to SourcesGenInternal.ExtractDefines with this visitor's token. Because the
        /// dictionary is passed by ref, the callee can add entries or put in a new dictionary;
        /// Visit passes _replace_dict itself.
        /// </summary>
        internal string ExtractDefines(string src, ref Dictionary<string, string> _replace_dict_in)
        {
            return SourcesGenInternal.ExtractDefines(src, ref _replace_dict_in, true, cancel);
        }

        /// <summary>
        /// Returns the text between the first &lt;tag&gt; and the first &lt;/tag&gt; in the whole
        /// string. Null text or a missing open tag gives "", and a close tag placed before the open
        /// tag also gives "". An open tag without any close tag throws. Example:
        /// "&lt;a&gt;x&lt;/a&gt;" with tag "a" gives "x".
        /// </summary>
        internal static string ExtractTextForTag(string txt, string tag)
        {
            if (txt == null)
                return "";

            string open_tag = "<" + tag + ">", close_tag = "</" + tag + ">";
            int index_of_open = txt.IndexOf(open_tag);


            if (index_of_open == -1)
                return "";

            int index_of_close = txt.IndexOf(close_tag);
            if (index_of_close == -1)
                throw new SourceGeneratorException(Strings.UnClosedTag + open_tag);

            if (index_of_close - index_of_open - open_tag.Length < 0)
                return "";

            return txt.Substring(index_of_open + open_tag.Length, index_of_close - index_of_open - open_tag.Length);
        }

        /// <summary>
        /// Runs two passes over the table in its enumeration order. First, each entry whose value
        /// parses as an integer replaces ^key^ with the value, ^key+^ with value+1, and so on up to
        /// 15 plus signs: with index=3, "^index++^" becomes "5". Second, every %key% is replaced
        /// with its value. Each pass stops early once its marker character is gone, and each pass
        /// runs once, so a substituted value that holds %other% is resolved only if other comes
        /// later in the enumeration.
        /// </summary>
        internal string ReplaceTemplate2Value(string src)
        {
            if (String.IsNullOrEmpty(src)) return src;

            foreach (var item in _replace_dict)
            {
                if (!src.Contains('^')) break;

                string postfix = "";

                if (Int32.TryParse(item.Value, out var retVal))
                    for (int i = 0; i < 16; i++)
                    {
                        // "^key^" is tried before "^key+^"; the two cannot overlap, because the
                        // first needs '^' right after the key.
                        src = (src).Replace("^" + item.Key + postfix + "^", (retVal + i).ToString());
                        postfix += "+";
                    }
            }

            foreach (var item in _replace_dict)
            {
                if (!src.Contains('%')) break;

                src = src.Replace("%" + item.Key + "%", item.Value);
            }

            return src;
        }

        /// <summary>
        /// Creates an empty _replace_dict so the helpers can run before the first Visit. Logger may
        /// be null, and every later log call uses ?. because of this.
        /// </summary>
        public SourceGeneratorLeafVisitor(IEnumerable<ProjectNodeInternal> project_leafs, TargetTemplate target, IReadOnlyDictionary<string, string> enviroment, IReadOnlyDictionary<string, IEnumerable<ProjectNodeInternalProgramm>> tasks2programs, CancellationToken cancellationToken, ISourceGenLogger? logger = null)
        {
            this.cancel = cancellationToken;
            Logger = logger;
            this._project_leafs = project_leafs;
            _enviroment = enviroment;
            this.Target = target;
            this._replace_dict = new();
            KnownPrograms = tasks2programs;

            if (logger != null)
            {
                logger.Log(Strings.LoggerCreated);
            }
        }

        /// <summary>
        /// Maps IEC 61131-3 type names, ignoring case, to .NET types; "ref_to " and "pointer to "
        /// types count as 64-bit integers. Min and max are read by reflection from static MinValue
        /// and MaxValue fields, so Boolean, and types that expose these as properties, give null.
        /// The default comes from a default instance and is set only when the caller passed null.
        /// Strings and unknown names return false and leave the outputs unchanged.
        /// </summary>
        private static bool IEC61131TypeMinMax(string? in_type, ref string? theMinOfType, ref string? theMaxOfType, ref string? theDefOfType)
        {
            if (null == in_type)
            {
                return false;
            }
            Type? actType = null;
            if (in_type?.StartsWith("ref_to ", StringComparison.OrdinalIgnoreCase) == true || in_type?.StartsWith("pointer to ", StringComparison.OrdinalIgnoreCase) == true)
            {
                actType = typeof(Int64);
            }
            else
            {
                actType = (in_type ?? "").ToLowerInvariant() switch
                {
                    "bool" => typeof(Boolean),

                    "byte" => typeof(Byte),
                    "sint" => typeof(SByte),
                    "usint" => typeof(Byte),

                    "word" => typeof(UInt16),
                    "int" => typeof(Int16),
                    "uint" => typeof(UInt16),

                    "dword" => typeof(UInt32),
                    "dint" => typeof(Int32),
                    "udint" => typeof(UInt32),

                    "real" => typeof(float),

                    "lword" => typeof(UInt64),
                    "lint" => typeof(Int64),
                    "ulint" => typeof(UInt64),

                    "lreal" => typeof(double),

                    "string" => null,
                    "wstring" => null,

                    "time" => typeof(TimeOnly),
                    "tod" => typeof(TimeOnly),
                    "time_of_day" => typeof(TimeOnly),
                    "date" => typeof(DateOnly),
                    "date_and_time" => typeof(DateTime),
                    "dt" => typeof(DateTime),

                    "ltime" => typeof(TimeOnly),
                    "ltod" => typeof(TimeOnly),
                    "ltime_of_day" => typeof(TimeOnly),
                    "ldate" => typeof(DateOnly),
                    "ldate_and_time" => typeof(DateTime),
                    "ldt" => typeof(DateTime),

                    _ => null,
                };
            }
            // "string", "wstring" and unknown names stop here without any reflection.
            if (actType == null)
                return false;

            try
            {
                theMinOfType = actType?.GetField("MinValue")?.GetValue(null)?.ToString();
                theMaxOfType = actType?.GetField("MaxValue")?.GetValue(null)?.ToString();
                if (actType != null && theDefOfType == null)
                {
                    // For numeric types the default text is "0"; for bool it is "False".
                    theDefOfType = System.Activator.CreateInstance(actType ?? typeof(string))?.ToString();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the value text for a channel of typeIn. The linked text is parsed as that type
        /// first; if that fails the default is parsed, and if both fail the type's zero is used.
        /// With treatAsVariable the linked text is a variable name, so only the default counts.
        /// Example for "int": "70000" overflows Int16, so the default "5" gives "5", and a default
        /// of "abc" gives "0". theMin and theMax return the type limits found by
        /// GetTypeFromInternal.
        /// </summary>
        internal static string TakeDefaultValue(TargetLeafAndTemlates targetComponent, string LinkedVarOrValue, bool treatAsVariable, string defautValue, string? typeIn, ref string? theMin, ref string? theMax)
        {
            ArgumentNullException.ThrowIfNull(targetComponent);

            if (treatAsVariable)
                LinkedVarOrValue = defautValue;

            // The type name is lowercased here, so "INT" and "int" take the same branch; time and
            // date types fall to the default branch.
            var type = (GetTypeFromInternal(typeIn, targetComponent, ref defautValue, ref theMin, ref theMax) ?? "").ToLowerInvariant();

            switch (type)
            {
                case "bool":
                    {
                        Boolean tmpBool;
                        if (Boolean.TryParse(LinkedVarOrValue, out tmpBool))
                            return tmpBool.ToString();

                        Boolean.TryParse(defautValue, out tmpBool);
                        return tmpBool.ToString();
                    }
                case "byte":
                case "usint":
                    {
                        Byte tmpByte;
                        if (Byte.TryParse(LinkedVarOrValue, out tmpByte))
                            return tmpByte.ToString();

                        Byte.TryParse(defautValue, out tmpByte);
                        return tmpByte.ToString();
                    }
                case "sint":
                    {
                        SByte tmpSByte;
                        if (SByte.TryParse(LinkedVarOrValue, out tmpSByte))
                            return tmpSByte.ToString();

                        SByte.TryParse(defautValue, out tmpSByte);
                        return tmpSByte.ToString();
                    }
                case "word":
                case "uint":
                    {
                        UInt16 tmpShort;
                        if (UInt16.TryParse(LinkedVarOrValue, out tmpShort))
                            return tmpShort.ToString();

                        UInt16.TryParse(defautValue, out tmpShort);
                        return tmpShort.ToString();
                    }
                case "int":
                    {
                        Int16 tmpShort;
                        if (Int16.TryParse(LinkedVarOrValue, out tmpShort))
                            return tmpShort.ToString();

                        Int16.TryParse(defautValue, out tmpShort);
                        return tmpShort.ToString();
                    }
                case "dword":
                case "udint":
                    {
                        UInt32 tmpInt;
                        if (UInt32.TryParse(LinkedVarOrValue, out tmpInt))
                            return tmpInt.ToString();

                        UInt32.TryParse(defautValue, out tmpInt);
                        return tmpInt.ToString();
                    }
                case "dint":
                    {
                        Int32 tmpInt;
                        if (Int32.TryParse(LinkedVarOrValue, out tmpInt))
                            return tmpInt.ToString();

                        Int32.TryParse(defautValue, out tmpInt);
                        return tmpInt.ToString();
                    }
                case "lword":
                case "ulint":
                    {
                        UInt64 tmpInt;
                        if (UInt64.TryParse(LinkedVarOrValue, out tmpInt))
                            return tmpInt.ToString();

                        UInt64.TryParse(defautValue, out tmpInt);
                        return tmpInt.ToString();
                    }
                case "lint":
                    {
                        Int64 tmpInt;
                        if (Int64.TryParse(LinkedVarOrValue, out tmpInt))
                            return tmpInt.ToString();

                        Int64.TryParse(defautValue, out tmpInt);
                        return tmpInt.ToString();
                    }
                case "real":
                    {
                        float tmpFloat;
                        if (float.TryParse(LinkedVarOrValue, out tmpFloat))
                            return tmpFloat.ToString();

                        float.TryParse(defautValue, out tmpFloat);
                        return tmpFloat.ToString();
                    }
                case "lreal":
                    {
                        Double tmpFloat;
                        if (Double.TryParse(LinkedVarOrValue, out tmpFloat))
                            return tmpFloat.ToString();

                        double.TryParse(defautValue, out tmpFloat);
                        return tmpFloat.ToString();
                    }
                // Enums and strings are passed through as text: the linked value if it is not
                // empty, otherwise the default.
                case "enum":
                case "string":
                case "wstring":
                    {
                        if (!String.IsNullOrEmpty(LinkedVarOrValue))
                            return LinkedVarOrValue;
                        return defautValue ?? "";
                    }
                default:
                    return defautValue ?? String.Empty;

            }
        }

        /// <summary>
        /// Returns theType unchanged; its result is in the ref arguments. Min and max start as the
        /// IEC limits and are overridden by the component's InternalTypes entry whose TypeName
        /// matches exactly (case-sensitive). That entry's Min and Max are used, or else the first
        /// and last of its ValuesSet. A default the caller already set is kept; otherwise the
        /// entry's Default, then the first ValuesSet value, then the IEC default is taken. Example:
        /// an enum with values A, B, C and no Min, Max or Default gives default "A", min "A" and
        /// max "C".
        /// </summary>
        internal static string GetTypeFromInternal(string? theType, TargetLeafAndTemlates? targetComponent, ref string? default_value, ref string? theMin, ref string? theMax)
        {
            string? defValueVal = null;
            theMin = null;
            theMax = null;
            default_value = default_value ?? defValueVal;
            IEC61131TypeMinMax(theType, ref theMin, ref theMax, ref defValueVal);
            // SingleOrDefault throws if two internal types share a name.
            var theConcInternal = targetComponent?.Leaf.Component.InternalTypes?.SingleOrDefault(x => x?.TypeName == theType, null);

            default_value = default_value ?? theConcInternal?.Default?.ToString() ?? theConcInternal?.ValuesSet?.FirstOrDefault()?.Value?.ToString() ?? defValueVal;

            theMin = theConcInternal?.Min?.ToString() ?? theConcInternal?.ValuesSet?.FirstOrDefault()?.Value?.ToString() ?? theMin;
            theMax = theConcInternal?.Max?.ToString() ?? theConcInternal?.ValuesSet?.LastOrDefault()?.Value?.ToString() ?? theMax;

            return theType;
        }

        /// <summary>
        /// Joins with no separator, and null gives "". Callers merge all TEMPLATE files of a
        /// component into one text, so ExtractTextForTag finds the first occurrence of a tag across
        /// all of them.
        /// </summary>
        private static string? ConcatFromStringArray(IEnumerable<string>? arrayOfString)
        {
            return String.Join(String.Empty, arrayOfString ?? Array.Empty<string>());
        }

        /// <summary>
        /// Returns the per-configuration and per-channel section texts plus JSON lists of linked
        /// variables. It also adds interface, channel and byte-code entries to _replace_dict and
        /// moves both ref counters. Programs and file sources get an empty result. A task is copied
        /// into a standard node so it can take the same path; the copy sets only Id, InstanceName,
        /// Properties and Nodes.
        /// </summary>
        internal Dictionary<string, string>? TakeChannalsDictionaries(ProjectNodeInternal? InputNode, TargetLeafAndTemlates? targetComponent, List<string>? askedByteCodes, Boolean isPassive, ref int currentChannellAtSlave, ref int Index)
        {
            var ret = new Dictionary<string, string>();
            if (targetComponent == null)
                throw new WrongTargetException(Strings.GotTheNullTarget);
            if (InputNode == null)
                throw new SourceGeneratorException(Strings.GotNullProdjectLeaf);
            if (InputNode is ProjectNodeInternalProgramm || InputNode is ProjectNodeInternalFileSource)
                return ret;

            ProjectNodeInternal project = InputNode switch
            {
                ProjectNodeInternalStandart x => x,

                ProjectNodeInternalTask x => new ProjectNodeInternalStandart
                {
                    Id = x.Id,
                    InstanceName = x.InstanceName,
                    Properties = x.Properties,
                    Nodes = x.Nodes
                },

                ProjectNodeInternalStandartInstanceless x => x,

                _ => throw new SourceGeneratorException(Strings.UnknowTypeOfProjectNode)
            };

            var VariablesListOfInputs = new List<SourcesGenInternal.VariableLinkInfo>();
            var VariablesListOfOutputs = new List<SourcesGenInternal.VariableLinkInfo>();

            // The bus type stays "none" for nodes without a parent; otherwise TakeLink supplies
            // it, and it is passed down as linkName. The other link flags are discarded.
            var theBusType = "none";
            if (project.Parent != null)
                TargetServices.TakeLink(project.Parent?.Id ?? "", project.Id, Target?.TargetTree, out var isParentOnly, out theBusType, out var isLinkedByParent);

            foreach (var cio in targetComponent.Leaf.Component.IOConfiguration ?? Array.Empty<Cio_configuration>())
            {
                foreach (var section in cio.Sections ?? (new Dictionary<string, string>()).AsReadOnly())
                {
                    // Key "cio(<id>).<section>" holds the text of the tag named by the section's
                    // value, taken from all TEMPLATE files after placeholder substitution.
                    ret[$"cio({cio.Id}).{section.Key}"] = ExtractTextForTag(
                        ReplaceTemplate2Value(
                            ConcatFromStringArray
                            (
                                targetComponent?.FilesContent?.
                                Where(x => x?.TypeOfSource == SourceGenFileEnum.TEMPLATE).
                                Select(x => x.Content)
                            )
                        )
                        ,
                    section.Value);
                }

                foreach (var iter in cio.Interfaces ?? (new Dictionary<string, string>()).AsReadOnly())
                {
                    // Interface entries get %name% set to the component name and %I% set to the
                    // node's instance number. They are stored in _replace_dict so later templates
                    // can use them.
                    var keyLocal = iter.Key.Replace("%name%", targetComponent?.Leaf.Component.Name ?? Strings.UnspecifiedName);
                    var valueLocal = iter.Value.Replace("%name%", targetComponent?.Leaf.Component.Name ?? Strings.UnspecifiedName);

                    keyLocal = keyLocal.Replace("%I%", project.InstanceNumber.ToString());
                    valueLocal = valueLocal.Replace("%I%", project.InstanceNumber.ToString());

                    _replace_dict[keyLocal] = valueLocal;
                }
                // Hidden channel data is used only when ChannelData is null; if both are null this
                // throws. An empty but non-null ChannelData list processes no channels.
                foreach (var channel in (cio.ChannelData ?? cio.HiddenChannelData ?? throw new SourceGeneratorException(Strings.GotEmptyChannalData)).ToList())
                {
                    // After the loop this holds the last visited channel Id plus one, for example
                    // 8 for Ids 0 to 7, not a running total.
                    currentChannellAtSlave = channel.Id;
                    currentChannellAtSlave++;
                    // In passive mode the running Index becomes the "index" key, so
                    // GetSectionForChannel numbers its entries with this counter instead of the
                    // channel Id.
                    if (isPassive)
                        _replace_dict["index"] = Index.ToString();

                    // Counts channels across every configuration of the node.
                    Index++;

                    // Tasks reach here as standard nodes, so their Properties are used as well.
                    var properties = (project as ProjectNodeInternalStandart)?.Properties ?? (project as ProjectNodeInternalStandartInstanceless)?.Properties;

                    foreach (var item in GetSectionForChannel
                        (
                            null,
                            cio,
                            channel,
                            properties,
                            targetComponent ?? throw new SourceGeneratorException(Strings.Unknown_ID_ofComponent),
                            (project as ProjectNodeInternalInstanced)?.InstanceName,
                            project.InstanceNumber,
                            theBusType,
                            ref VariablesListOfInputs, ref VariablesListOfOutputs
                        )
                        )
                    {
                        ret[item.Key] = item.Value;
                    }
                }

            }


            // The link lists go out as JSON only when they are non-empty, under "linkvars_output"
            // and "linkvars_input".
            if (VariablesListOfOutputs.Count > 0)
            {
                var allVarsSString = JsonSerializer.Serialize(VariablesListOfOutputs, typeof(List<SourcesGenInternal.VariableLinkInfo>));
                ret["linkvars_output"] = allVarsSString;
            }

            if (VariablesListOfInputs.Count > 0)
            {
                var allVarsSString = JsonSerializer.Serialize(VariablesListOfInputs, typeof(List<SourcesGenInternal.VariableLinkInfo>));
                ret["linkvars_input"] = allVarsSString;
            }


            // For each requested byte-code name b, looks up "b(i)" for i from 0 through Index. It
            // converts each match with the "type(i)" and "type_size(i)" entries written by
            // GetSectionForChannel, so those two must exist whenever "b(i)" does. Results are
            // added only under keys not already present, so existing entries win.
            foreach (var b in askedByteCodes ?? new List<string>())
            {
                Dictionary<string, string> dict = new();
                for (int i = 0; i <= Index; i++)
                {
                    string key = b + $"({i})";
                    if (_replace_dict.ContainsKey(key))
                    {
                        foreach (var item in ValueToByteCodesConvert.MakeByteCode(_replace_dict, key, _replace_dict[$"type({i})"], Convert.ToUInt32(_replace_dict[$"type_size({i})"])))
                        {
                            dict[item.Key] = item.Value;
                        }
                    }
                }
                foreach (var item in dict)
                {
                    if (!_replace_dict.ContainsKey(item.Key))
                        _replace_dict[item.Key] = item.Value;
                }
            }
            return ret;
        }

        /// <summary>
        /// True only for text holding a '.' that does not start with a digit: "Task1.var" gives
        /// true, while "1.5" and "abc" give false. Such values count as variable paths rather than
        /// literal defaults.
        /// </summary>
        private static bool IsTreatAsVar(string? Value)
        {
            if (Value?.Contains('.') == true)
            {
                return !Char.IsDigit((Value ?? " ")[0]);
            }
            return false;
        }

        /// <summary>
        /// Builds a merged ChannelData from the channel's own fields, the configuration's type and
        /// mode, and the type limits. It files every link for the channel as an input or output
        /// variable. It writes all properties of the merged channel into _replace_dict as
        /// "Prop(ind)", or "sub(&lt;id&gt;).Prop(ind)" for subchannels, and sets the channel's
        /// value. It returns the per-channel section texts. Only a top-level call goes into
        /// subchannels, so nesting is one level deep.
        /// </summary>
        private ReadOnlyDictionary<string, string> GetSectionForChannel(ChannelData? parentChannal, Cio_configuration oneConfiguration, [DisallowNull] ChannelData ChannelDataIterior, IEnumerable<PropertyDataForOneChannel>? LinksForChannel, TargetLeafAndTemlates targetComponent, string? instanceName, int instanceTheNumber, string? linkName, ref List<SourcesGenInternal.VariableLinkInfo> VariablesListOfInputs, ref List<SourcesGenInternal.VariableLinkInfo> VariablesListOfOutputs)
        {
            // The link for the whole channel: same channel Id and no bit number (null or -1).
            // Bit-level links are handled only in the link loop below.
            var LinkForThisChannel = LinksForChannel?.FirstOrDefault(x => x?.IdOfChannal == ChannelDataIterior.Id && (x?.BitNumber ?? -1) == -1);
            var retDictionary = new Dictionary<string, string>();
            var localInd = ChannelDataIterior.Id;
            // ind comes from a numeric "index" entry when there is one, for example 5 in passive
            // mode giving "type(5)"; otherwise the channel Id is used.
            var indexInited = _replace_dict.TryGetValue("index", out var indexStr) && Int32.TryParse(indexStr, out localInd);
            if (!indexInited)
                localInd = ChannelDataIterior.Id;

            string? theMaxOfChannel = null;
            string? theMinOfChannel = null;

            string? defaultValueOfChannel = null;

            // The channel's own type wins over the configuration type; with neither, the exception
            // names the channel.
            string? theType = (ChannelDataIterior?.type ?? oneConfiguration.Type) ?? throw new SourceGeneratorException(String.Format(Strings.NeedTheTypeOfChannal, ChannelDataIterior?.DisplayName ?? ChannelDataIterior?.Name ?? ("id:" + ChannelDataIterior?.Id)));
            var my_type = GetTypeFromInternal(theType, targetComponent, ref defaultValueOfChannel, ref theMinOfChannel, ref theMaxOfChannel);

            // Serializing this object and parsing it back yields JsonElements for ChannelData's
            // min, max and defaultValue. Min and Max are strings, so their elements are JSON
            // strings such as "-32768". Def is null when the link value is a variable path.
            var externalJson = new
            {
                Min = theMinOfChannel,
                Max = theMaxOfChannel,
                linkedDef = defaultValueOfChannel,
                Def = (IsTreatAsVar(LinkForThisChannel?.Value) ? ((string?)(null)) : (LinkForThisChannel?.Value))
            };
            JsonElement? def_elem = null;
            string? attachedJson = JsonSerializer.Serialize(externalJson);
            var jsonElemLocal = JsonDocument.Parse(attachedJson).RootElement;
            // A type default is used only when one was found.
            if (null != externalJson.linkedDef)
                def_elem = jsonElemLocal.GetProperty("linkedDef");

            // The channel's own type_size wins over this computed size.
            var iec61131_sizeof = IEC61131_Info.GetIEC61131_Sizeof(my_type, null).Item2;

            // Channel values come first. subindex is always uint.MaxValue, and a missing mode on
            // both the channel and the configuration throws. defaultValue falls back from the
            // channel's own value to the type default, then the parent channel's default, then the
            // link's literal Def, which may be a JSON null.
            var completeChannelData = new ChannelData()
            {
                DisplayName = ChannelDataIterior?.DisplayName,
                Name = ChannelDataIterior?.Name,
                Id = ChannelDataIterior?.Id ?? -1,
                Description = ChannelDataIterior?.Description,
                type_size = ChannelDataIterior?.type_size ?? iec61131_sizeof,
                type = ChannelDataIterior?.type ?? oneConfiguration.Type,
                min = ChannelDataIterior?.min ?? (theMinOfChannel == null ? default(JsonElement?) : jsonElemLocal.GetProperty("Min")),
                max = ChannelDataIterior?.max ?? (theMaxOfChannel == null ? default(JsonElement?) : jsonElemLocal.GetProperty("Max")),
                default_mode = ChannelDataIterior?.default_mode,
                fix_var_name = ChannelDataIterior?.fix_var_name,
                subindex = uint.MaxValue,



                mode = ChannelDataIterior?.mode ?? oneConfiguration.Mode ?? throw new SourceGeneratorException(Strings.UnknownChannelMode),
                def_var_name = ChannelDataIterior?.def_var_name,
                defaultValue = ChannelDataIterior?.defaultValue ?? def_elem ?? (parentChannal?.defaultValue ?? jsonElemLocal.GetProperty("Def")),


                interfaces = ChannelDataIterior?.interfaces,
                sections = ChannelDataIterior?.sections

            };

            // Every link for this channel Id, bit-level ones included. Mode "Q" goes to outputs
            // and "I" to inputs. Any other mode goes by ForcedAsInput: true gives inputs only,
            // false gives outputs only, and null gives both lists.
            foreach (var linkedVar in LinksForChannel?.Where(x => (x?.IdOfChannal ?? -1) == ChannelDataIterior?.Id) ?? Array.Empty<PropertyDataForOneChannel>())
            {
                var varLocal = new SourcesGenInternal.VariableLinkInfo()
                {
                    CioId = oneConfiguration.Id,
                    Channel_Data = completeChannelData!,
                    Index = !indexInited ? null : localInd,
                    InstanceName = instanceName,
                    InstanceId = instanceTheNumber,
                    IdOfComponent = targetComponent.Leaf.Component.Id,
                    VarName = linkedVar?.Value ?? "",
                    Bitnumber = linkedVar?.BitNumber,
                    FromTaskName = linkedVar?.SyncTask ?? DefaultTaskName,
                    ParentID = parentChannal?.Id,
                };
                switch (varLocal.Channel_Data.mode)
                {
                    case "Q":
                        VariablesListOfOutputs.Add(varLocal);
                        break;
                    case "I":
                        VariablesListOfInputs.Add(varLocal);
                        break;
                    default:
                        if (linkedVar?.ForcedAsInput ?? true)
                            VariablesListOfInputs.Add(varLocal);

                        if (!(linkedVar?.ForcedAsInput ?? false))
                            VariablesListOfOutputs.Add(varLocal);
                        break;
                }
            }

            // Every public property of ChannelData except interfaces and sections becomes text,
            // with null as "", so a new property automatically gets its own template key.
            // JsonElement values give their raw text, without quotes for strings.
            var locPropDict = (completeChannelData ?? throw new SourceGeneratorException(Strings.GotWrongSingleChannal)).GetType().GetProperties().Where(x => x.Name != "interfaces" && x.Name != "sections").ToDictionary(x => x.Name, x => x.GetValue(completeChannelData)?.ToString() ?? "");

            // "I" is the instance number set by Visit; "0" is used when it is missing.
            if (!_replace_dict.TryGetValue("I", out var theCioInterfaceNumber))
                theCioInterfaceNumber = "0";
            foreach (var item in completeChannelData.interfaces ?? Enumerable.Empty<KeyValuePair<string, string>>().ToDictionary(x => x.Key, x => x.Value))
            {
                var keyLocal = item.Key.Replace("%name%", targetComponent?.Leaf.Component.Name ?? Strings.UnspecifiedName).Replace("%I%", theCioInterfaceNumber);
                var valueLocal = item.Value.Replace("%name%", targetComponent?.Leaf.Component.Name ?? Strings.UnspecifiedName).Replace("%I%", theCioInterfaceNumber);

                if (parentChannal != null)
                {
                    // Subchannel keys carry the subchannel Id and the parent's ind, for example
                    // "sub(1).key(3)".
                    _replace_dict["sub(" + (completeChannelData?.Id ?? -1) + ")." + keyLocal + "(" + localInd + ")"] = valueLocal;
                }
                else
                    _replace_dict[keyLocal + "(" + localInd + ")"] = valueLocal;

            }
            // For a channel at ind 3 this writes keys such as "type(3)" and "mode(3)"; for
            // subchannel 1 under it, "sub(1).type(3)".
            foreach (var retVarName in locPropDict.Keys)
            {
                if (parentChannal != null)
                {
                    _replace_dict["sub(" + (completeChannelData?.Id ?? -1) + ")." + retVarName + "(" + localInd + ")"] = locPropDict[retVarName];
                }
                else
                    _replace_dict[retVarName + "(" + localInd + ")"] = locPropDict[retVarName];
            }
            // "Id" holds this channel's Id only while the sections below are filled in, so %Id%
            // resolves inside them; it is removed again after them.
            _replace_dict["Id"] = locPropDict["Id"];

            // For subchannels, the link's DefaultValue overrides the stored defaultValue and the
            // link's Value becomes value. A missing or empty value then falls back to the default.
            if (parentChannal != null)
            {
                if (null != LinkForThisChannel?.DefaultValue)
                    _replace_dict["sub(" + (completeChannelData?.Id ?? -1) + ").defaultValue(" + localInd + ")"] = LinkForThisChannel?.DefaultValue ?? "";

                if (null != LinkForThisChannel?.Value)
                    _replace_dict["sub(" + (completeChannelData?.Id ?? -1) + ").value(" + localInd + ")"] = LinkForThisChannel?.Value ?? "";

                if (!_replace_dict.ContainsKey("sub(" + (completeChannelData?.Id ?? -1) + ").value(" + localInd + ")") ||
                    String.IsNullOrEmpty(_replace_dict["sub(" + (completeChannelData?.Id ?? -1) + ").value(" + localInd + ")"]))
                {
                    if (_replace_dict.ContainsKey("sub(" + (completeChannelData?.Id ?? -1) + ").defaultValue(" + localInd + ")"))
                        _replace_dict["sub(" + (completeChannelData?.Id ?? -1) + ").value(" + localInd + ")"] = _replace_dict["sub(" + (completeChannelData?.Id ?? -1) + ").defaultValue(" + localInd + ")"];
                }
            }
            else
            {
                // With a SyncTask the value is the default, since the variable arrives through
                // task sync; otherwise it is the link's Value or the default. Both branches rely
                // on "defaultValue(ind)" written above from the channel properties.
                if (LinkForThisChannel?.SyncTask != null)
                    _replace_dict["value(" + localInd + ")"] = _replace_dict["defaultValue(" + localInd + ")"];
                else
                    _replace_dict["value(" + localInd + ")"] = LinkForThisChannel?.Value ?? _replace_dict["defaultValue(" + localInd + ")"];


                // Per-channel section keys are "cio(<cio>).ch(<ind>).<key>", and only top-level
                // channels produce them.
                foreach (var section in ChannelDataIterior?.sections ?? (new Dictionary<string, string>()).AsReadOnly())
                {
                    retDictionary[$"cio({oneConfiguration.Id}).ch({localInd}).{section.Key}"] = ExtractTextForTag(
                        ReplaceTemplate2Value(
                            ConcatFromStringArray
                            (
                                targetComponent?.FilesContent?.
                                Where(x => x?.TypeOfSource == SourceGenFileEnum.TEMPLATE).
                                Select(x => x.Content)
                            )
                        )
                        ,
                    section.Value);
                }
            }

            _replace_dict.Remove("Id");

            // Subchannels use the SubProperties of this channel's link and take the merged channel
            // as their parent.
            if (parentChannal == null)
            {
                foreach (var channel in ChannelDataIterior?.subchannels ?? Array.Empty<ChannelData?>())
                {
                    foreach (var item in GetSectionForChannel(completeChannelData, oneConfiguration, channel, LinkForThisChannel?.SubProperties, targetComponent ?? throw new SourceGeneratorException(Strings.Unknown_ID_ofComponent), instanceName, instanceTheNumber, linkName, ref VariablesListOfInputs, ref VariablesListOfOutputs))
                    {
                        retDictionary[item.Key] = item.Value;
                    }
                }
            }

            return retDictionary.AsReadOnly();
        }

        /// <summary>
        /// Walks every channel of every configuration of the component: a non-null channel sets the
        /// result to its Id, and a null entry adds one. Ids 0 to 7 give 7, and Ids 0, 1, 2 followed
        /// by one null give 3. Hidden channel data is not counted, and an unknown id throws.
        /// </summary>
        public int GetUpperChannelIndex(string id)
        {
            int ret = 0;
            foreach (var cio in (GetTargetComponentByID(id) ?? throw new SourceGeneratorException(Strings.Unknown_ID_ofComponent)).Leaf.Component.IOConfiguration ?? Array.Empty<Cio_configuration>())
            {
                foreach (var channel in cio.ChannelData ?? Array.Empty<ChannelData?>())
                {
                    if (null == channel)
                    {
                        ret++;
                    }
                    else
                    {
                        ret = channel?.Id ?? ret;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Produces the generated output for one node, in this order: substitution table, component
        /// interfaces, target templates, byte-code names, channel data, sections, alignment, then
        /// source and header files. Both ref counters are shared with TakeChannalsDictionaries. In
        /// active mode Index goes back to 0, while in passive mode it keeps counting across calls.
        /// </summary>
        public virtual Dictionary<string, string>? Visit(ProjectNodeInternal nod, Boolean isPassive, Boolean HasSubsPassive, List<Dictionary<string, string>> previousSectionsList, ref int CurrentChannelsInSlave, ref int Index)
        {
            var visit_cash = new Dictionary<string, string>();

            // The table starts afresh. Each key that appears in any earlier section dictionary
            // becomes "section(<key>)"="1", so templates can test which sections earlier nodes
            // produced.
            _replace_dict = previousSectionsList.SelectMany(x => x).GroupBy(keyvalue => keyvalue.Key).Select(x => new KeyValuePair<string, string>("section(" + x.Key + ")", "1")).ToDictionary(x => x.Key, x => x.Value);

            // An Id missing from the target tree stops the visit here.
            TargetLeafAndTemlates? tmp = GetTargetComponentByID(nod.Id) ?? throw new SourceGeneratorException(Strings.Unknown_ID_ofComponent);
            TargetTemplate leafTree = Target ?? throw new WrongTargetException();

            var componentInterfaces = tmp?.Leaf.Component.Interfaces ?? Enumerable.Empty<string>().ToDictionary(x => x, x => x);

            IReadOnlyDictionary<string, string> templeteCode;
            foreach (var key in componentInterfaces.Keys)
            {
                cancel.ThrowIfCancellationRequested();

                var new_key = key.Replace("%name%", (tmp ?? throw new SourceGeneratorException(Strings.UnspecifiedName)).Leaf.Component.Name);
                var new_value = componentInterfaces[key].Replace("%name%", (tmp ?? throw new SourceGeneratorException(Strings.UnspecifiedName)).Leaf.Component.Name);

                new_key = new_key.Replace("%I%", nod.InstanceNumber.ToString());
                new_value = new_value.Replace("%I%", nod.InstanceNumber.ToString());

                _replace_dict[new_key] = new_value;
            }

            var to_change_dict = new Dictionary<string, string>();

            var theCurComponent = GetTargetComponentByID(nod.Id);
            // Every output key from this point on goes into visit_cash, which Visit returns.
            visit_cash = new()
                {
                    { "name", theCurComponent?.Leaf.Component.Name ?? throw new SourceGeneratorException(Strings.Unknown_ID_ofComponent) }
                };

            _replace_dict["name"] = visit_cash["name"];

            // "I" and the output "instance" both hold the instance number as text.
            _replace_dict["I"] = visit_cash["instance"] = "" + nod?.InstanceNumber;

            // Label passed to the error and warning parser; instanced nodes use their instance
            // name instead.
            var instanceLabel = "Not instanced of Id:" + (theCurComponent?.Leaf?.Component.Id ?? throw new SourceGeneratorException(Strings.Unknown_ID_ofComponent));
            if (nod is ProjectNodeInternalInstanced)
            {
                // "instance_name" exists only for instanced nodes. GetNameFileForStCode and the
                // instance_name section read it with the indexer, which throws when the key is
                // missing.
                instanceLabel = _replace_dict["instance_name"] = (nod as ProjectNodeInternalInstanced)?.InstanceName ?? "";
                visit_cash.Add("instance_name", (nod as ProjectNodeInternalInstanced)?.InstanceName ?? "");
            }

            // Flags the component's own sections so templates can test for them.
            foreach (var section_name in theCurComponent?.Leaf?.Component?.Sections?.Keys ?? Array.Empty<string>())
            {
                _replace_dict["section(" + section_name + ")"] = "1";
            }

            // Add throws if the key already exists, so "Id" must not come from an earlier step.
            visit_cash.Add("Id", theCurComponent?.Leaf.Component.Id ?? throw new SourceGeneratorException(Strings.Unknown_ID_ofComponent));

            if (nod.Parent is ProjectNodeInternalInstanced)
            {
                visit_cash.Add("parent", ((nod.Parent) as ProjectNodeInternalInstanced)?.InstanceName ?? "");
                _replace_dict["parent"] = visit_cash["parent"];
            }

            // Each target template runs through ExtractDefines first, so its defines can reach
            // _replace_dict before substitution. Defines from earlier templates are therefore
            // visible to later ones. to_change_dict then serves ApplyForAllSections as a set of
            // named sources.
            templeteCode = leafTree.SourceCodeTemplates ?? new Dictionary<string, string>().AsReadOnly();
            foreach (var templateKey in templeteCode.Keys)
            {
                cancel.ThrowIfCancellationRequested();

                to_change_dict[templateKey] = ReplaceTemplate2Value(ExtractDefines(templeteCode[templateKey], ref _replace_dict));
            }

            List<string>? byteCodes = null;
            // Byte-code names are taken from every component file and from each target template
            // whose key appears in any of the component's section specs. For example,
            // "%bytecode(*).crc(" yields "crc".
            if (nod is ProjectNodeInternalStandart || nod is ProjectNodeInternalTask || nod is ProjectNodeInternalStandartInstanceless)
            {
                foreach (var oneSource in theCurComponent?.FilesContent ?? Enumerable.Empty<ComponentSourceContent>())
                {
                    var rm1 = ByteCodeRegex().Match(oneSource.Content);
                    if (rm1.Success)
                    {
                        do
                        {
                            byteCodes ??= new List<string>();
                            byteCodes.Add(oneSource.Content.Substring(rm1.Index + rm1.Length, oneSource.Content.IndexOf('(', (rm1.Index + rm1.Length)) - (rm1.Index + rm1.Length)));
                            rm1 = rm1.NextMatch();
                        } while (rm1.Success);
                    }
                }

                foreach (var keyValue in templeteCode)
                {
                    bool keyInTObject = false;
                    foreach (var sourcesectioneOfComponent in theCurComponent?.Leaf.Component.Sections?.Values ?? Array.Empty<string>())
                    {
                        keyInTObject |= sourcesectioneOfComponent?.Contains(keyValue.Key) ?? false;
                    }
                    if (keyInTObject)
                    {
                        var rm2 = ByteCodeRegex().Match(keyValue.Value);
                        if (rm2.Success)
                        {
                            do
                            {
                                byteCodes ??= new List<string>();
                                byteCodes.Add(keyValue.Value.Substring(rm2.Index + rm2.Length, keyValue.Value.IndexOf('(', (rm2.Index + rm2.Length)) - (rm2.Index + rm2.Length)));
                                rm2 = rm2.NextMatch();
                            } while (rm2.Success);
                        }
                    }
                }
            }

            // Channel entries are added with Add, so a key already in visit_cash throws. In active
            // mode Index is reset each time an entry is added.
            foreach (var item in TakeChannalsDictionaries(nod, theCurComponent ?? throw new SourceGeneratorException(Strings.Unknown_ID_ofComponent), byteCodes, isPassive, ref CurrentChannelsInSlave, ref Index) ?? Enumerable.Empty<KeyValuePair<string, string>>().ToDictionary(x => x.Key, x => x.Value))
            {
                cancel.ThrowIfCancellationRequested();

                if (!isPassive)
                    Index = 0;

                visit_cash.Add(item.Key, item.Value);
            }



            // Component interfaces go into the output after substitution, overwriting earlier
            // keys; instance_name is skipped.
            foreach (var item in theCurComponent?.Leaf.Component.Interfaces ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                cancel.ThrowIfCancellationRequested();
                if (item.Key != "instance_name")
                    visit_cash[ReplaceTemplate2Value(item.Key)] = ReplaceTemplate2Value(item.Value);
            }

            _replace_dict["cur_ch_count"] = CurrentChannelsInSlave.ToString();
            if (_enviroment.TryGetValue("debug", out var debug_str))
            {
                if ((debug_str ?? "") == "1")
                {
                    Logger?.Log("Cur channals in slave:" + CurrentChannelsInSlave.ToString());
                }
            }


            // path_to_file is the directory part of the node's file path, with its trailing
            // separator; path_to_upperfile is one level above it. For "code/components/plc/io/x"
            // these give "code/components/plc/io/" and "code/components/plc/". A name with no
            // separator is used whole for both.
            if (nod is ProjectNodeInternalInstanced)
            {
                // An empty file name makes GetNameFileForStCode end the path with the instance
                // name.
                string nameOfStFile = GetNameFileForStCode(nod as ProjectNodeInternalInstanced, "") ?? "";

                if (nod is ProjectNodeInternalPOU POU_instance)
                {
                    _replace_dict["filename"] = POU_instance?.FileName ?? "";
                }

                if (nameOfStFile.LastIndexOf(Path.DirectorySeparatorChar) != -1)
                    nameOfStFile = nameOfStFile.Substring(0, nameOfStFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                _replace_dict["path_to_file"] = nameOfStFile;

                if (nameOfStFile.LastIndexOf(Path.DirectorySeparatorChar) != -1)
                {
                    var upper = nameOfStFile.Substring(0, nameOfStFile.LastIndexOf(Path.DirectorySeparatorChar));
                    if (upper.LastIndexOf(Path.DirectorySeparatorChar) != -1)
                        upper = upper.Substring(0, upper.LastIndexOf(Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar;

                    _replace_dict["path_to_upperfile"] = upper;
                }
                else
                    _replace_dict["path_to_upperfile"] = nameOfStFile;


                // The task name goes into the table, into the output and into _current_task.
                _replace_dict["task_name"] = visit_cash["task_name"] = _current_task = GetTaskName(nod as ProjectNodeInternalInstanced);
            }



            switch (nod)
            {
                case ProjectNodeInternalFileSource ProjectNodeInternalFileSource:
                    _replace_dict["programm_name"] = ProjectNodeInternalFileSource?.InstanceName ?? "UNKNOWN_FileSource";
                    break;

                case ProjectNodeInternalProgramm ProjectNodeInternalProgramm:
                    _replace_dict["programm_name"] = ProjectNodeInternalProgramm?.InstanceName ?? "UNKNOWN_PLC_PRG";
                    break;
            }

            // Fills each component section after all table entries are in place.
            ApplyForAllSections(tmp, to_change_dict, ref visit_cash);

            // Alignment tags are resolved last, so the sizes they read are final.
            foreach (var item in visit_cash)
            {
                visit_cash[item.Key] = ReplaceAlign(item.Value);
            }

            // Programs emit ".st" files from ST_SOURCE. Standard nodes and tasks emit ".sth" from
            // ST_HEADER and ".st" from ST_SOURCE. Other node kinds emit no file here. Each file is
            // substituted, has its ifdef blocks resolved against the table, and then goes through
            // the error and warning parser; its output key is the relative path plus the
            // extension.
            switch (nod)
            {
                case ProjectNodeInternalProgramm:

                    foreach (var templateSource in theCurComponent?.FilesContent?.Where(t => t.TypeOfSource == SourceGenFileEnum.ST_SOURCE) ?? Enumerable.Empty<ComponentSourceContent>())
                    {
                        var filenameN = nod as ProjectNodeInternalInstanced;
                        var filename = templateSource?.FilenameForInstance ?? throw new SourceGeneratorException(Strings.WrongFileAtTarget);
                        visit_cash[GetNameFileForStCode(filenameN, filename) + ".st"] = ErrorOrWarningParser.ApplyErrorOrWarning(IfDefElseParser.ApplyIfDefThisLevel(ReplaceTemplate2Value(templateSource?.Content ?? ""), _replace_dict.AsReadOnly(), cancel), instanceLabel, Logger, cancel);
                        cancel.ThrowIfCancellationRequested();
                    }
                    break;

                case ProjectNodeInternalStandart or ProjectNodeInternalTask:

                    foreach (var templateHeader in theCurComponent?.FilesContent?.Where(t => t.TypeOfSource == SourceGenFileEnum.ST_HEADER) ?? Enumerable.Empty<ComponentSourceContent>())
                    {
                        var filenameN = nod as ProjectNodeInternalInstanced;
                        var filename = templateHeader?.FilenameForInstance ?? throw new SourceGeneratorException(Strings.WrongFileAtTarget);
                        visit_cash[GetNameFileForStCode(filenameN, filename) + ".sth"] = ErrorOrWarningParser.ApplyErrorOrWarning(IfDefElseParser.ApplyIfDefThisLevel(ReplaceTemplate2Value(templateHeader?.Content ?? ""), _replace_dict.AsReadOnly(), cancel), instanceLabel, Logger, cancel);
                        cancel.ThrowIfCancellationRequested();
                    }
                    foreach (var templateSource in theCurComponent?.FilesContent?.Where(t => t.TypeOfSource == SourceGenFileEnum.ST_SOURCE) ?? Enumerable.Empty<ComponentSourceContent>())
                    {
                        var filenameN = nod as ProjectNodeInternalInstanced;
                        var filename = templateSource?.FilenameForInstance ?? throw new SourceGeneratorException(Strings.WrongFileAtTarget);
                        visit_cash[GetNameFileForStCode(filenameN, filename) + ".st"] = ErrorOrWarningParser.ApplyErrorOrWarning(IfDefElseParser.ApplyIfDefThisLevel(ReplaceTemplate2Value(templateSource?.Content ?? ""), _replace_dict.AsReadOnly(), cancel), instanceLabel, Logger, cancel);
                        cancel.ThrowIfCancellationRequested();
                    }
                    break;
            }
            // debug_str is null when the environment has no "debug" key.
            if ((debug_str ?? "") == "1")
            {
                Logger?.Log($"Visit:{nod.Id} Inst({(nod as ProjectNodeInternalInstanced)?.InstanceName})");
            }

            return visit_cash;
        }

        /// <summary>
        /// Looks only one level up: a program under task "Fast" gives "Fast", while a node two
        /// levels below a task gets the default name.
        /// </summary>
        public static string GetTaskName(ProjectNodeInternalInstanced nod)
        {
            return (nod as ProjectNodeInternalTask)?.InstanceName ??
                    (nod?.Parent as ProjectNodeInternalTask)?.InstanceName ??
                        DefaultTaskName;
        }

        /// <summary>
        /// Each component section spec has the form "&lt;source&gt;|&lt;tag&gt;", and a spec
        /// without '|' means "%Template%|&lt;spec&gt;". A spec with more than one '|' is logged and
        /// skipped. A source named in CurrentCodeSections gives the tag text, substituted and with
        /// ifdefs resolved, plus an unsubstituted "origin." copy. "%Template%" reads the
        /// component's TEMPLATE files instead. Any other source name writes nothing. A component
        /// with no sections is logged and causes an exception.
        /// </summary>
        private void ApplyForAllSections(TargetLeafAndTemlates component, Dictionary<string, string> CurrentCodeSections, ref Dictionary<string, string> actual_sections)
        {
            TargetLeafAndTemlates tmp_component = component ?? throw new System.ArgumentNullException(nameof(component));
            Dictionary<string, string> tmp_ret = CurrentCodeSections ?? throw new System.ArgumentNullException(nameof(CurrentCodeSections));

            if (tmp_component.Leaf.Component.Sections is not null)
                foreach (var file_section in tmp_component.Leaf.Component.Sections.Keys)
                {
                    cancel.ThrowIfCancellationRequested();

                    // Copied straight from the table, so only instanced nodes can have this
                    // section.
                    if (file_section == "instance_name")
                    {
                        actual_sections[file_section] = _replace_dict["instance_name"];
                        continue;
                    }
                    // Placeholders are resolved before splitting, so they can choose the source or
                    // the tag.
                    var local_sec = ReplaceTemplate2Value(tmp_component.Leaf.Component.Sections[file_section] ?? "");
                    if (!local_sec.Contains('|'))
                    {
                        local_sec = "%Template%|" + local_sec;
                    }
                    var file_section_value_arr = local_sec.Split('|');

                    if (file_section_value_arr.Length != 2)
                    {
                        Logger?.Log(String.Format(Strings.UnknownSectionAtCode, tmp_component.Leaf.Component.Id, file_section, tmp_component.Leaf.Component.Sections[file_section]));
                        continue;
                    }

                    if (tmp_ret.TryGetValue(file_section_value_arr[0], out var real_name_file))
                    {
                        actual_sections[file_section] = IfDefElseParser.ApplyIfDefThisLevel(ReplaceTemplate2Value(ExtractTextForTag(real_name_file, file_section_value_arr[1])), _replace_dict.AsReadOnly(), default);
                        actual_sections["origin." + file_section] = IfDefElseParser.ApplyIfDefThisLevel(ExtractTextForTag(real_name_file, file_section_value_arr[1]), _replace_dict.AsReadOnly(), default);
                        continue;
                    }
                    else if (file_section_value_arr[0] == "%Template%")//название секции в исходниках компонента не знаем тк нет ссылки (filename.st%Template%|), просто берем из шаблонов
                    {
                        if (actual_sections.ContainsKey(file_section))
                        {
                            // An existing entry gets a comma and the new text appended, with
                            // ifdefs resolved but without substitution.
                            actual_sections[file_section] = actual_sections[file_section] + "," + IfDefElseParser.ApplyIfDefThisLevel(ExtractTextForTag(ConcatFromStringArray
                                (
                                    component?.FilesContent?.
                                    Where(x => x?.TypeOfSource == SourceGenFileEnum.TEMPLATE).
                                    Select(x => x.Content)
                                ) ?? "", file_section_value_arr[1]), _replace_dict.AsReadOnly(), default);
                            continue;
                        }
                        else
                        {
                            if (file_section.EndsWith('$'))
                            {
                                ///делаем cписок извлекаемых из шаблона компонента автоматом элементов секции с именем    $ - не тег, а имя автомата. Распознаём часть имени автоматов в блоке шаблонов  $1 $2 $3 $4 $5 $N < - - последний элемент блока + 1

                                var tagNumber = 0;
                                while (true)
                                {
                                    cancel.ThrowIfCancellationRequested();

                                    // The section "st$" with tag "state" reads <state0>, <state1>
                                    // and so on into "st$0", "st$1", and stops at the first
                                    // missing or empty tag, or past 10000.
                                    string matchedSection = ExtractTextForTag(ConcatFromStringArray
                                    (
                                        component?.FilesContent?.
                                        Where(x => x?.TypeOfSource == SourceGenFileEnum.TEMPLATE).
                                        Select(y => y.Content)
                                    ) ?? ""
                                    , file_section_value_arr[1] + tagNumber);

                                    if (matchedSection == "" || tagNumber > 10000)
                                        break;
                                    actual_sections["origin." + file_section + tagNumber] =
                                        matchedSection;
                                    actual_sections[file_section + tagNumber] =
                                    ReplaceTemplate2Value(
                                        matchedSection
                                        );
                                    tagNumber++;
                                }
                            }
                            else
                            {
                                //или берем полностью тег из шаблона
                                actual_sections[file_section] = IfDefElseParser.ApplyIfDefThisLevel(ReplaceTemplate2Value(ExtractTextForTag(ConcatFromStringArray
                                    (
                                        component?.FilesContent?.
                                        Where(x => x?.TypeOfSource == SourceGenFileEnum.TEMPLATE).
                                        Select(y => y.Content)
                                    ) ?? "", file_section_value_arr[1])), _replace_dict.AsReadOnly(), default);
                            }
                        }
                    }
                }
            else
            {
                this.Logger?.Log(string.Format(Strings.SectionsMustBeFilled, tmp_component.Leaf.Component.Id));
                throw new WrongTargetException(Strings.ComponentSectionsAreEmpty);
            }
        }



        /// <summary>
        /// Builds "code/components/&lt;ancestors&gt;/&lt;name&gt;" from the instance names of
        /// instanced ancestors, outermost first. The last part is the node's instance name, or the
        /// base of fileNameForComponent when one is given. Example: a node under "plc" then "io1"
        /// with file "dir/drv.st" gives "code/components/plc/io1/drv". A null node gives "", and an
        /// Id missing from the target tree throws.
        /// </summary>
        private string GetNameFileForStCode(ProjectNodeInternalInstanced? NodeOfProject, string? fileNameForComponent = null)
        {
            if (NodeOfProject == null) return string.Empty;

            ProjectNodeInternalInstanced tNodeOfProject = NodeOfProject ?? throw new SourceGeneratorException(Strings.UnknowTypeOfProjectNode);

            IReadOnlyCollection<TargetLeafAndTemlates> tmp_leafTree = (Target ?? throw new NullReferenceException(nameof(Target))).TargetTree;

            if (TargetServices.GetById(tmp_leafTree, tNodeOfProject.Id) is null)
                throw new SourceGeneratorException(Strings.Unknown_ID_ofComponent);

            // A program without a component file name returns its own FileName unchanged, and a
            // file source always does.
            if (tNodeOfProject is ProjectNodeInternalProgramm && fileNameForComponent == null)
                return (tNodeOfProject as ProjectNodeInternalProgramm).FileName;

            if (tNodeOfProject is ProjectNodeInternalFileSource)
                return (tNodeOfProject as ProjectNodeInternalFileSource).FileName;

            string partOfName = _replace_dict["instance_name"];

            string fixedFileName = !string.IsNullOrEmpty(fileNameForComponent) ? fileNameForComponent : Path.DirectorySeparatorChar + " .";

            // Takes the text between the last separator and the last '.': "dir/drv.st" gives
            // "drv".
            if (!string.IsNullOrEmpty(fileNameForComponent))
                partOfName = fixedFileName.Substring(fixedFileName.LastIndexOf(Path.DirectorySeparatorChar) + 1, fixedFileName.LastIndexOf('.') - fixedFileName.LastIndexOf(Path.DirectorySeparatorChar) - 1);

            // The walk stops at the first ancestor that is not instanced; an ancestor missing from
            // the target tree throws.
            for (ProjectNodeInternalInstanced code_upper = tNodeOfProject.Parent as ProjectNodeInternalInstanced; code_upper is not null; code_upper = code_upper.Parent as ProjectNodeInternalInstanced)
            {
                cancel.ThrowIfCancellationRequested();

                if ((TargetServices.GetById(tmp_leafTree, code_upper.Id) ?? throw new SourceGeneratorException(Strings.Unknown_ID_ofComponent)) is null)
                    break;
                partOfName = code_upper.InstanceName + Path.DirectorySeparatorChar + partOfName;
            }

            // %upper_dir% is handled before the placeholders and alignment tags, so paths built
            // from them are not shortened.
            partOfName = ReplaceUpperPath(partOfName);
            partOfName = ReplaceTemplate2Value(partOfName);
            partOfName = ReplaceAlign(partOfName);

            return "code" + Path.DirectorySeparatorChar + "components" + Path.DirectorySeparatorChar + partOfName;
        }

        /// <summary>
        /// Handles only the first %upper_dir% tag in the string; any text without the tag is
        /// returned unchanged.
        /// </summary>
        private static string ReplaceUpperPath(string currentString)
        {
            string tag = "%upper_dir%";
            int index_of_open = currentString.IndexOf(tag);

            if (index_of_open != -1)
            {
                string nameWithSlashes =  currentString.Substring(index_of_open + tag.Length, currentString.Length - (index_of_open + tag.Length));

                // The part before the tag loses its last character, normally the separator, and
                // then its last directory. For example, "a/b/%upper_dir%x" becomes "a/x", and
                // "a/%upper_dir%x" becomes "x". This needs at least one character before the tag.
                currentString = currentString.Substring(0, index_of_open - 1);
                var pos_of_upper = currentString.LastIndexOf(Path.DirectorySeparatorChar);
                if (pos_of_upper != -1)
                {
                    currentString = currentString.Substring(0, pos_of_upper) + Path.DirectorySeparatorChar + nameWithSlashes;
                }
                else
                {
                    currentString = nameWithSlashes;
                }
            }

            return currentString;
        }
    }
}
