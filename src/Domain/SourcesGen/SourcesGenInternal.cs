/*
 * Expands a code generator's templates into output files. MakeSources checks that no instance name
 * repeats and that no program instance is called twice within or across tasks, visits the project
 * through SourceGeneratorLeafVisitor into a list of per-component section dictionaries, and hands
 * that list to SaveAllSources. SaveAllSources first builds the shared lookup tables: link
 * variables per task, and ascending and descending section tables. It then expands each component
 * section, each target source file and each JSON or DAT entry through ReplaceCodeSection, which
 * parses {%...%} tags with CheckExtractSectionFromString and fills them through ApplyResultString.
 * Expanded component sections are written back into the shared list, so components are processed
 * one at a time, while GetTargetTree and PrepareFullTreeBasedOnTarget build the internal project
 * tree from the target's connectors.
 */
#pragma warning disable CA1819 // Свойства не должны возвращать массивы

using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

using SourceGenerator.Domain.Logger;
using SourceGenerator.Domain.SourcesGen;
using SourceGenerator.Infrastructure;
using SourceGenerator.Infrastructure.Project;
using SourceGenerator.Infrastructure.Target;
using SourceGenerator.PublicComponents;
using SourceGenerator.PublicComponents.Exceptions;
using SourceGenerator.Properties;

namespace SourceGenerator.Domain.SourcesGen
{
    internal partial class SourcesGenInternal
    {
        /// <summary>
        /// ленивая инициализация
        /// </summary>
        internal IReadOnlyDictionary<string, IEnumerable<string>> AscendedSortedSectionsDictionary = new Dictionary<string, IEnumerable<string>>().AsReadOnly();

        /// <summary>
        /// ленивая инициализация
        /// </summary>
        internal IReadOnlyDictionary<string, IEnumerable<string>> DescendedSortedSectionsDictionary = new Dictionary<string, IEnumerable<string>>().AsReadOnly();

        /// <summary>
        /// ленивая инициализация
        /// </summary>
        internal IReadOnlyDictionary<string, List<VariableLinkInfo>>? Task2listOfInputVariablesAtAll;

        /// <summary>
        /// ленивая инициализация
        /// </summary>
        internal IReadOnlyDictionary<string, List<VariableLinkInfo>>? Task2listOfOutputVariablesAtAll;

        /// <summary>
        /// Does nothing; a caller sets Target and, if wanted, Logger through the properties before
        /// MakeSources, SaveAllSources or PrepareFullTreeBasedOnTarget, which read them.
        /// </summary>
        public SourcesGenInternal()
        {
        }

        /// <summary>
        /// Optional sink for progress messages; every use goes through a null-conditional call, so
        /// leaving it null only silences logging.
        /// </summary>
        public ISourceGenLogger? Logger { get; set; }

        /// <summary>
        /// Target template whose source codes, binary content and component tree drive generation;
        /// MakeSources and SaveAllSources throw WrongTargetException when it is null, and
        /// CheckCorrectTarget treats null as an empty tree.
        /// </summary>
        public TargetTemplate? Target { get; set; }

        /// <summary>
        /// Used as the current component when ReplaceCodeSection gets an index outside the list, as
        /// it does with -1 for target files and binary content; the one instance is shared by every
        /// such call, so nothing may add keys to it.
        /// </summary>
        private readonly Dictionary<string, string> EmptyStringDictionary = [];

        /// <summary>
        /// Replaces each %key% of src with its value, one key at a time in the dictionary's
        /// enumeration order, then lets IfDefElseParser.ApplyIfDefThisLevel process the result with
        /// the same dictionary. For example "x=%a%;" with a mapped to 5 gives "x=5;". Because keys
        /// are applied in turn, a value that itself contains %b% is replaced as well if b comes
        /// later in the enumeration, but not if b came earlier.
        /// </summary>
        internal static string ReplaceTemplate2Value(string src, IReadOnlyDictionary<string, string> replace_dict, CancellationToken token)
        {
            // Null or empty input is returned as it is, without the if-def pass.
            if (string.IsNullOrEmpty(src))
            {
                return src;
            }

            foreach (KeyValuePair<string, string> k in replace_dict)
            {
                token.ThrowIfCancellationRequested();

                //перестраховка, чтобы разаз впустую цикл не повторялся
                if (!src.Contains('%'))
                {
                    // Once no percent sign is left, the remaining keys can't match, so the loop
                    // stops early; the if-def pass below still runs.
                    break;
                }

                // The two-argument string.Replace compares ordinally, so keys are case-sensitive
                // and every occurrence of the tag is replaced at once.
                src = src.Replace("%" + k.Key + "%", k.Value);
            }

            // Runs after all keys are applied, so the if-def parser sees the replaced text.
            src = IfDefElseParser.ApplyIfDefThisLevel(src, replace_dict, token);

            return src;
        }

        /// <summary>
        /// Returns the names of all %tag% occurrences that RegExTagInPercent finds, in order and
        /// with duplicates; for example "%a%, %b(1)%" gives a and b(1). Text without tags gives an
        /// empty list.
        /// </summary>
        internal static List<string> TakeTheDefines(string delimeter)
        {
            return RegExTagInPercent().Matches(delimeter)
                .Select(a =>
                {
                    string e = a.Value;
                    // Drops the leading and trailing percent sign of the match.
                    return e[1..(e.Length - 1)];
                }).ToList() ?? [];
        }

        //Применяем к разделителю контекст
        internal static List<string> ApplyContextSeparator(string separator, int count, IReadOnlyDictionary<string, IEnumerable<string>> aSectionsDictionary, CancellationToken cancellation)
        {
            // Builds count copies of the separator, one per output element: in copy i each %tag%
            // becomes the i-th value stored for that tag in aSectionsDictionary, or the text
            // "unknown tag (tag)" when the table lacks it. For example separator ", %id%", count 2
            // and id holding 3 and 7 give ", 3" and ", 7". The table's sequence for a tag must
            // hold at least count values, or the array index throws.
            List<string> appliedSeparator = [];

            //Сначала получаем шаблон, имена тэгов. (Ибо любой тэг заменяем эелементом из последовательности.)
            List<string> listOfNeededKeys2Replay = TakeTheDefines(separator);

            // Reused for every copy and cleared after each, so values chosen for element i never
            // reach element i+1.
            Dictionary<string, string> curenKey2Define = [];
            //Делаем интерполяцию с каждым объектов из набора 
            for (int i = 0; i < count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                foreach (string key in listOfNeededKeys2Replay)
                {
                    cancellation.ThrowIfCancellationRequested();

                    // The sequence is materialised for each element, so the i-th value follows the
                    // order in which the sorted table holds that tag's values.
                    if (aSectionsDictionary.TryGetValue(key, out IEnumerable<string>? proxyForKeyValue))
                    {
                        //шаблонизируем 
                        curenKey2Define[key] = proxyForKeyValue.ToArray()[i];
                    }
                    else
                    {
                        //шаблонизируем 
                        curenKey2Define[key] = "unknown tag (" + key + ")";
                    }
                }

                // Goes through ReplaceTemplate2Value, so if-def blocks inside the separator are
                // also resolved per element.
                appliedSeparator.Add(ReplaceTemplate2Value(separator, curenKey2Define.AsReadOnly(), cancellation));
                curenKey2Define.Clear();
            }

            return appliedSeparator;
        }

        /// <summary>
        /// Joins the values, wrapping the i-th one in the i-th prefix and postfix; the first prefix
        /// is dropped unless isNeedFirstDelimeter is set and the last postfix unless
        /// isNeedLastDelimeter is set. For values a and b, prefixes "(" and postfixes ")", with
        /// both flags false, the result is "a)(b". Both lists need an entry for each value; a null
        /// SourcesList gives an empty string.
        /// </summary>
        internal static string ApplyPragmaList(IEnumerable<string>? SourcesList, List<string> PrefixDelimetersWithDefines, List<string> PostfixDelimetersWithDefines, bool isNeedFirstDelimeter, bool isNeedLastDelimeter)
        {
#pragma warning disable IDE0072 // Действительно ForEach
            return string.Join("", (SourcesList ?? []).Select((OneString, Iterator) =>
            {
                string beginDelim = (isNeedFirstDelimeter || Iterator != 0) ? (PrefixDelimetersWithDefines?[Iterator] ?? "") : "";
                // The last index is SourcesList.Count() - 1, so with a single value and
                // isNeedLastDelimeter false that value gets no postfix at all.
                string endDelim = (!isNeedLastDelimeter && Iterator == ((SourcesList?.Count() ?? 0) - 1)) ? "" : PostfixDelimetersWithDefines?[Iterator] ?? "";

                return beginDelim + OneString + endDelim;
            }
                ));
#pragma warning restore IDE0072 // Действительно ForEach
        }

        /// <summary>
        /// Cuts the first and last character, the bracket pair of a [..] or &lt;..&gt; match, and
        /// passes the inner text to StringUnEscape.Unescape; callers pass only regex matches, which
        /// are at least three characters long.
        /// </summary>
        internal static string SeparatorUnEscape(string InputSeparator)
        {
            //Вырезать " и [ ]
            return Infrastructure.StringUnEscape.Unescape(InputSeparator[1..^1]);
        }

        //Вычленяет секции исходников
        internal static Dictionary<string, List<AllSectionInfo>>? CheckExtractSectionFromString(string src, string _atTask)
        {
            // Blank input yields null, the same result as text without any section tag.
            if (string.IsNullOrWhiteSpace(src))
            {
                return null;
            }

            // SectionRegexp matches {%, an optional [..] or <..>, a name of word characters, # and
            // dots, an optional $, any number of @A, @O, @D, @P, @U or @L followed by lowercase
            // letters and underscores, another optional [..] or <..>, and %}.
            MatchCollection matchedSectionLiterals = SectionRegexp().Matches(src);
            // Created only when the first tag is found, so a non-blank text with no tag also
            // returns null and callers skip the expansion.
            Dictionary<string, List<AllSectionInfo>>? sectionName_2_valueDictinary = null;

            foreach (Match? OneMatch in matchedSectionLiterals.Cast<Match>())
            {
                //initialize
                sectionName_2_valueDictinary ??= [];

                // A fresh struct per tag, with empty separators and the caller's task name, which
                // the Programm and Task links later compare against task_name and instance_name.
                var currentSectionInfo = new AllSectionInfo
                {
                    atTask = _atTask,
                    PrefixSeparator = "",
                    PostfixSeparator = ""
                };

                //Process separators in []
                bool isLivesDetectedPrefix = false;

                //Квадратные скобочки
                string pattern1 = @"\[[^\]]+\]";
                // Square-bracket separators set the need flags to true: two brackets give prefix
                // and postfix, and a single bracket is a prefix when it starts before offset 4,
                // right after {%, and a postfix otherwise. For example {%[, ]id%} has its bracket
                // at 2 and sets the prefix ", ", while {%id[;]%} has it at 4 and sets the postfix
                // ";".
                MatchCollection matches = Regex.Matches(OneMatch.ToString(), pattern1);

                if (matches.Count == 2)
                {
                    currentSectionInfo.PrefixSeparator = SeparatorUnEscape(matches[0].Value);
                    currentSectionInfo.isNeedFirstPrefixSeparator = true;
                    isLivesDetectedPrefix = true;

                    currentSectionInfo.PostfixSeparator = SeparatorUnEscape(matches[1].Value);
                    currentSectionInfo.isNeedLastPostfixSeparator = true;
                }

                if (matches.Count == 1)
                {
                    if (matches[0].Index < 4)
                    {
                        currentSectionInfo.PrefixSeparator = SeparatorUnEscape(matches[0].Value);
                        currentSectionInfo.isNeedFirstPrefixSeparator = true;
                        isLivesDetectedPrefix = true;
                    }
                    else
                    {
                        currentSectionInfo.PostfixSeparator = SeparatorUnEscape(matches[0].Value);
                        currentSectionInfo.isNeedLastPostfixSeparator = true;
                    }
                }

                //Угловые 
                string pattern = @"\<[^\>]+\>";
                // Angle brackets follow the same positions but set the need flags to false, so
                // their separators go only between elements; being checked after the square ones,
                // they overwrite any square-bracket separator in the same tag.
                MatchCollection matches2 = Regex.Matches(OneMatch.ToString(), pattern);

                if (matches2.Count == 2)
                {
                    currentSectionInfo.PrefixSeparator = SeparatorUnEscape(matches2[0].Value);
                    currentSectionInfo.isNeedFirstPrefixSeparator = false;
                    isLivesDetectedPrefix = true;

                    currentSectionInfo.PostfixSeparator = SeparatorUnEscape(matches2[1].Value);
                    currentSectionInfo.isNeedLastPostfixSeparator = false;
                }

                if (matches2.Count == 1)
                {
                    if (matches2[0].Index < 4)
                    {
                        currentSectionInfo.PrefixSeparator = SeparatorUnEscape(matches2[0].Value);
                        currentSectionInfo.isNeedFirstPrefixSeparator = false;
                        isLivesDetectedPrefix = true;
                    }
                    else
                    {
                        currentSectionInfo.PostfixSeparator = SeparatorUnEscape(matches2[0].Value);
                        currentSectionInfo.isNeedLastPostfixSeparator = false;
                    }
                }

                //Get params after templated detectors $,@, [] or <>

                currentSectionInfo.is_once = OneMatch.ToString().ToLower().Contains("@o", StringComparison.CurrentCulture);
                // The flags come from searching the lowercased text of the whole tag rather than
                // from regex groups.
                currentSectionInfo.is_unique = OneMatch.ToString().ToLower().Contains("@u", StringComparison.CurrentCulture);
                currentSectionInfo.is_descent = OneMatch.ToString().ToLower().Contains("@d", StringComparison.CurrentCulture);
                currentSectionInfo.has_path = OneMatch.ToString().ToLower().Contains("@p", StringComparison.CurrentCulture);
                currentSectionInfo.has_link = OneMatch.ToString().ToLower().Contains("@l", StringComparison.CurrentCulture);
                string section_name = OneMatch.ToString();

                // This is the offset of the section name: past "{%" and the prefix as the template
                // writes it, up to its closing bracket. For example "{%[\n]abc%}" gives 6, which
                // points at 'a'.
                int useful_part_index = isLivesDetectedPrefix ? section_name.IndexOf(section_name[2] == '<' ? '>' : ']') + 1 : 2;
                section_name = section_name[useful_part_index..]; //уберем {%[]

                // Tags without @L keep the Component link, which ApplyResultString does not
                // inspect because has_link is false.
                currentSectionInfo.link = CodeGenLinkType.Component;
                if (currentSectionInfo.has_link)
                {
                    // The link name runs from just after @l, found case-insensitively, to the next
                    // anyOfArray character; in "abc@Lchild%}" that is "child", which
                    // TryGetEnumByDescription maps to Child through its Description attribute.
                    int offset_position_of_link = section_name.IndexOf("@l", StringComparison.CurrentCultureIgnoreCase) + "@l".Length;
                    int index1 = section_name.IndexOfAny(anyOfArray, offset_position_of_link);

                    // A link name that matches no Description stops the whole generation with
                    // SourceGeneratorException.
                    if (!EnumReflection.TryGetEnumByDescription<CodeGenLinkType>(section_name[offset_position_of_link..index1], out CodeGenLinkType l))
                    {
                        throw new SourceGeneratorException(Strings.UnknownEnumValue);
                    }

                    currentSectionInfo.link = l;
                }

                // name keeps the exact tag text, which ReplaceCodeSection later replaces in the
                // source; pos and size record where the match sat.
                currentSectionInfo.size = OneMatch.Length;
                currentSectionInfo.pos = OneMatch.Index;
                currentSectionInfo.name = OneMatch.ToString();

                //Resolved sublist
                section_name = section_name[..section_name.IndexOfAny(anyOfArray)];
                // The name stops at the first anyOfArray character, so "abc@U%}" leaves abc, and
                // since '$' is not in that set a trailing $ stays part of the name. A name with
                // '#' is split into parts that become the keys of sections2values, for example
                // "a#b" gives a and b, while the entry stays filed under the whole name.
                if (section_name.Contains('#'))
                {
                    currentSectionInfo.has_split = true;
                    string[] splitted = section_name.Split('#');

                    currentSectionInfo.sections2values = [];
                    foreach (string? k in splitted)
                    {
                        currentSectionInfo.sections2values[k] = "";
                    }

                    // Tags with the same name collect in one list, in the order they appear in the
                    // text.
                    if (sectionName_2_valueDictinary.TryGetValue(section_name, out List<AllSectionInfo>? keyValue))
                    {
                        keyValue.Add(currentSectionInfo);
                    }
                    else
                    {
                        sectionName_2_valueDictinary[section_name] = [currentSectionInfo];
                    }
                }
                else
                {
                    currentSectionInfo.has_split = false;
                    if (sectionName_2_valueDictinary.TryGetValue(section_name, out List<AllSectionInfo>? value))
                    {
                        value.Add(currentSectionInfo);
                    }
                    else
                    {
                        sectionName_2_valueDictinary[section_name] = [currentSectionInfo];
                    }
                }
            }

            return sectionName_2_valueDictinary;
        }

        /// <summary>
        /// Counts the sections whose name equals currentSectionName that come before the first one
        /// whose instance_name is the current instance, and writes that count in place of
        /// %nameOfTag%. With three sections named valve holding instances v1, v2 and v3 in that
        /// order, instance v3 gets 2. TakeWhile also stops at a matching section without
        /// instance_name, and when the current instance is absent every matching section is
        /// counted.
        /// </summary>
        internal static string ReplaceNTag(string nameOfTag, string sourceText, string currentSectionName, string currentSectionInstanceName, IEnumerable<Dictionary<string, string>> code_sections)
        {
            int a = code_sections.Where(
             x => x.TryGetValue("name", out string? name) &&
             (name ?? "??") == currentSectionName)
            .TakeWhile(y => y.TryGetValue("instance_name", out string? instance_name) && instance_name != currentSectionInstanceName).Count();

            return sourceText
                .Replace("%" + nameOfTag + "%", a.ToString());
        }

        /// <summary>
        /// Replaces each {#num_of(%key%)} tag with the number of keys, over all given sections,
        /// that start with key; key in counts in, in2 and input alike. The text is matched again
        /// after each replacement until no tag is left.
        /// </summary>
        internal static string ReplaceNumOf(string sourceText, ReadOnlyCollection<Dictionary<string, string>> code_sections, CancellationToken cancel = default)
        {
            Regex reg = NumOfRegExp();

            while (reg.Match(sourceText).Success)
            {
                cancel.ThrowIfCancellationRequested();
                Match regex = reg.Match(sourceText);

                // The key is the match without its first ten characters, "{#num_of(%", and its
                // last three, "%)}".
                string key_for_count = regex.ToString()[10..^3];

                //можно оптимизировать, так как только со всеми смотрим
                int count = 0;

                foreach (Dictionary<string, string> section in code_sections)
                {
                    foreach (KeyValuePair<string, string> OneSection in section ?? throw new SourceGeneratorException(Strings.GotEmptySectionOfProcessed))
                    {
                        // A prefix test, not an exact one, and culture-sensitive because
                        // StartsWith(string) uses the current culture.
                        if (OneSection.Key.StartsWith(key_for_count))
                        {
                            count++;
                        }
                    }
                }
                // All copies of this tag are replaced at once and the result is digits, which the
                // pattern can't match, so each pass removes at least one tag and the loop ends.
                sourceText = sourceText.Replace(regex.ToString(), count.ToString(), StringComparison.CurrentCulture);
            }

            return sourceText;
        }

        /// <summary>
        /// Replaces each {#sum_of(%key%)} tag with the sum of the values of keys exactly equal to
        /// key, over all given sections; values 2 and 5 give 7. A value that is not an integer
        /// stops generation with an exception naming that value.
        /// </summary>
        internal static string ReplaceSumOf(string sourceText, ReadOnlyCollection<Dictionary<string, string>> code_sections, CancellationToken cancel = default)
        {
            Regex reg = SumOfRegExp();

            while (reg.Match(sourceText).Success)
            {
                cancel.ThrowIfCancellationRequested();
                Match regex = reg.Match(sourceText);

                string key_for_sum = regex.ToString()[10..^3];

                //можно оптимизировать, так как только со всеми смотрим
                int count = 0;

                foreach (Dictionary<string, string> section in code_sections)
                {
                    foreach (KeyValuePair<string, string> OneSection in section ?? throw new SourceGeneratorException(Strings.GotEmptySectionOfProcessed))
                    {
                        // Unlike the count, the key has to match exactly and ordinally.
                        if (OneSection.Key.Equals(key_for_sum))
                        {
                            if (int.TryParse(OneSection.Value, out int resval))
                            {
                                count += resval;
                            }
                            else
                            {
                                throw new SourceGeneratorException($"SumOF one member [{OneSection.Value}] Convert to int error");
                            }
                        }
                    }
                }

                sourceText = sourceText.Replace(regex.ToString(), count.ToString(), StringComparison.CurrentCulture);
            }

            return sourceText;
        }

        /// <summary>
        /// Collects {#define %name% value} tags into predefined_and_return, a later tag of the same
        /// name overwriting an earlier one, and with doRemoveTag blanks each tag out. The regex
        /// needs a name of at least two characters starting with a letter or underscore, one space,
        /// a value of letters, digits and underscores, and no space before the closing brace.
        /// </summary>
        internal static string ExtractDefines(string src, ref Dictionary<string, string> predefined_and_return, bool doRemoveTag, CancellationToken cancel)
        {
            //Find Extract defines
            //
            //Syntax: 
            //
            //{#define %xx% XX }
            string regexp_of_define = @"\{\#define\ \%[A-Za-z_]([A-Za-z0-9_])+\%\ ([A-Za-z0-9_])+\}";

            foreach (ValueMatch OneDefine in Regex.EnumerateMatches(src, regexp_of_define))
            {
                cancel.ThrowIfCancellationRequested();

                //Process define strings
                string pattern1 = @"\%(.)+\%";
                string matchOneDefineLiteral = src.Substring(OneDefine.Index, OneDefine.Length);
                // Only the %name% part contains percent signs, so exactly one match is expected.
                MatchCollection matchedSectionLiterals = Regex.Matches(matchOneDefineLiteral, pattern1);

                if (matchedSectionLiterals.Count == 1)
                {
                    string varName = matchedSectionLiterals[0].ToString();
                    varName = varName[1..^1];//trim %%
                    // The value starts after "{#define %% " plus the name and stops before the
                    // brace. For "{#define %ab% 12}", 17 characters long, it starts at 12 + 2 = 14
                    // and runs 17 - (13 + 2) = 2 characters, giving 12.
                    string varDefinition = matchOneDefineLiteral.Substring(("{#define %% ".Length + varName.Length), matchOneDefineLiteral.ToString().Length - ("{#define %% }".Length + varName.Length));

                    predefined_and_return[varName] = varDefinition;
                }

                //Remove defines, after replacement 
                #region remove_old_defines
                if (doRemoveTag)
                {
                    // The tag is replaced by as many spaces as it had characters, so the text
                    // keeps its length and the indexes of later matches, taken from the text as it
                    // was when enumeration began, still point at the right places.
                    src = src.Remove(OneDefine.Index, OneDefine.Length);

                    string spaces = "";
                    for (int i = 0; i < OneDefine.Length; i++)
                    {
                        spaces += " ";
                    }

                    src = src.Insert(OneDefine.Index, spaces);
                }
                #endregion
            }

            return src;
        }

        /// <summary>
        /// Compares the section's parent when FindParent is set and its instance_name otherwise; a
        /// missing key gives false.
        /// </summary>
        private static bool IsEQNameOrParent(Dictionary<string, string> TheSection, string TheName, bool FindParent)
        {
            if (FindParent)
            {
                return TheSection.TryGetValue("parent", out string? parentName) && (parentName ?? "??") == TheName;
            }

            return TheSection.TryGetValue("instance_name", out string? name) && (name ?? "??") == TheName;
        }

        /// <summary>
        /// Sections without instance_name report "??", which the exclusion list below normally
        /// lacks, so such sections are kept.
        /// </summary>
        private static string InstanceNameForSection(Dictionary<string, string> TheSection)
        {
            return TheSection.TryGetValue("instance_name", out string? name) ? name ?? "??" : "??";
        }

        //
        // Summary:
        //     Находит все инстансы кроме как внуки и брадера того, в котором мы сейчас находимся;
        // Parameters:
        //   TheCurrentInstance:
        //     Иннстанс, в котором мы сейчас находимся
        //
        //   InSections:
        //     Section of components
        // Returns:
        //     An array of Dictionary section1:instance
        private static ReadOnlyCollection<Dictionary<string, string>> GetAllExceptBrothersAndTheirsChildren(string TheCurrentInstance, List<Dictionary<string, string>> InSections, CancellationToken cancel)
        {
            //В разных ветвях могут быть одинаковые инстансы (например, "PLC_PRG1", поэтому фильтруем только в пределах одной ветки 
            //нам нужен предок
            var OutArray = new Collection<Dictionary<string, string>>();
            // Gathers the current instance and all its descendants first, then excludes the whole
            // subtree of its parent (brothers and their descendants, which include the current
            // branch) and appends every other section. With root R over A and B and A over A1,
            // current A yields A, A1 and R, while B is left out. When the current instance is not
            // found, the list comes back whole.
            var exclude = new List<string>();

            //Узнаем предка 
            string? ParentOfCurrentInstance = null;
            var InstancesAtMyParent = new List<string>();

            // Only the first section with the current instance name is used; the break below ends
            // the search.
            foreach (Dictionary<string, string> OneComponentSectionList in InSections)
            {
                //Находим эту секцию
                if (IsEQNameOrParent(OneComponentSectionList, TheCurrentInstance ?? "::nonono", false))
                {
                    OutArray.Add(OneComponentSectionList);
                    string MyInstanceName = OneComponentSectionList["instance_name"];
                    InstancesAtMyParent.Add(MyInstanceName);

                    bool goAgain = true;

                    // Each pass scans the whole list for one section whose parent is already
                    // collected and whose instance is new, adds it and starts over, so the loop
                    // ends when a full pass finds nothing new.
                    while (goAgain)
                    {
                        cancel.ThrowIfCancellationRequested();

                        goAgain = false;

                        //Возьмем всех деток своего родителя
                        foreach (Dictionary<string, string> OneSectionFromComponents in InSections)
                        {
                            cancel.ThrowIfCancellationRequested();

                            foreach (string OneBrotherInstance in InstancesAtMyParent)
                            {
                                cancel.ThrowIfCancellationRequested();

                                OneSectionFromComponents.TryGetValue("instance_name", out string? OneInstancName);

                                if (IsEQNameOrParent(OneSectionFromComponents, OneBrotherInstance, true) && OneInstancName != null && !InstancesAtMyParent.Contains(OneInstancName))
                                {
                                    OutArray.Add(OneSectionFromComponents);
                                    InstancesAtMyParent.Add(OneSectionFromComponents["instance_name"]);
                                    goAgain = true;
                                    break;
                                }
                            }
                        }
                    }

                    //Предок имя определились
                    OneComponentSectionList.TryGetValue("parent", out ParentOfCurrentInstance);

                    if (string.IsNullOrEmpty(ParentOfCurrentInstance))
                    {
                        exclude.Add(OneComponentSectionList["instance_name"]);
                    }

                    exclude.AddRange(InstancesAtMyParent);

                    break;
                }
            }

            // TakeAllForThisParent returns every descendant of the parent, which covers the
            // brothers, their children and the current branch already placed at the front.
            if (!string.IsNullOrEmpty(ParentOfCurrentInstance))
            {
                exclude.AddRange(TakeAllForThisParent(ParentOfCurrentInstance, InSections.AsReadOnly()));
            }

            // Sections are kept in list order; those already placed at the front are in the
            // exclusion list, so nothing appears twice.
            foreach (Dictionary<string, string> InputSection in InSections)
            {
                if (!exclude.Contains(InstanceNameForSection(InputSection)))
                {
                    OutArray.Add(InputSection);
                }
            }

            return OutArray.AsReadOnly();
        }

        /// <summary>
        /// Walks the parent links depth first: each section whose parent is parent_id contributes
        /// its instance_name, followed at once by all of its own descendants. With R over A and B
        /// and A over A1, the result for R is A, A1, B. Parent links must form a tree, since a
        /// cycle would recurse without end.
        /// </summary>
        internal static IEnumerable<string> TakeAllForThisParent(string parent_id, ReadOnlyCollection<Dictionary<string, string>> previosDeclaredSections_in)
        {
            var OutListFound = new List<string>();

            foreach (Dictionary<string, string> OneSection in previosDeclaredSections_in)
            {
                if (OneSection.TryGetValue("parent", out string? ParentName))
                {
                    if (parent_id == (ParentName ?? "") && OneSection.TryGetValue("instance_name", out string? InstanceName))
                    {
                        OutListFound.Add(InstanceName);
                        OutListFound.AddRange(TakeAllForThisParent(InstanceName, previosDeclaredSections_in));
                    }
                }
            }

            return OutListFound.AsEnumerable();
        }

        //фактически метод обрабатывает случай исходников без тэгов ссылки, но используется рекурсивно
        internal string ReplaceCodeSection(string current_task, string? current_instance, int numberAtInSources, string InputSectionName, bool isTask, string sourceText, ref List<Dictionary<string, string>> InSourcesCodeSections, ISourceGenLogger? logger = null, CancellationToken token = default)
        {
            // The component whose section is being expanded; an index outside the list, such as
            // -1, means there is none.
            Dictionary<string, string> currentDictionaryOfSections = (numberAtInSources >= 0 && numberAtInSources < InSourcesCodeSections.Count) ? InSourcesCodeSections[numberAtInSources] : EmptyStringDictionary;

            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            // Picks the sections the tags may read: only the current one when no instance is
            // given, the whole list for a task, and otherwise the current branch plus everything
            // outside its parent's subtree.
            ReadOnlyCollection<Dictionary<string, string>> AllOtherExceptMyChildrenAndMyBrothers = current_instance is null ?
                new List<Dictionary<string, string>>() { currentDictionaryOfSections }.AsReadOnly() :
                    (isTask ? InSourcesCodeSections.AsReadOnly() : GetAllExceptBrothersAndTheirsChildren(current_instance, InSourcesCodeSections, token));

            // Empty text is returned before defines are read or anything is written back.
            if (string.IsNullOrEmpty(sourceText))
            {
                return sourceText;
            }

            //Find Extract defines
            //
            //Syntax: 
            //
            //{#define %xx% XX }
            Dictionary<string, string>? predefined_and_return = [];
            // Define tags are blanked only when the index is outside the list; inside a component
            // section they stay in the text.
            sourceText = ExtractDefines(sourceText, ref predefined_and_return, numberAtInSources < 0 || !(numberAtInSources < InSourcesCodeSections.Count), token);

            List<Dictionary<string, string>>? AllOtherExceptMyChildrenAndMyBrothers_in = null;

            //Думаем что будут ссылки на родителей, их детей, и для детей эти родители, после которых нам нужно будет фильтровать детей, их загонять 
            //Ищем среди то что уже отфильтровали! 
            //Ищем среди родителей детей
            var parent_id = InSourcesCodeSections.FirstOrDefault(s => s?.TryGetValue("instance_name", out string? name) == true && (name ?? "??") == current_instance)?.TryGetValue("parent", out string? parentName) == true ? (parentName ?? "??") : "??";

            //Найдем всех брата
            IEnumerable<string> BrothersInstances = TakeAllForThisParent(parent_id, (InSourcesCodeSections ?? []).AsReadOnly());
            // Every section in the subtree of the current instance's parent, the current one
            // included; %N% counts positions among these. Without a parent the id is "??", which
            // matches only sections whose parent is literally that text.
            IEnumerable<Dictionary<string, string>>? AllBrothers = InSourcesCodeSections?.Where(s => s?.TryGetValue("instance_name", out string? name) == true && BrothersInstances.Contains(name ?? "??")) ?? [];

            // The component type of the current instance, read from its name key, or "??" when the
            // instance is not in the list.
            string MyName = InSourcesCodeSections?.FirstOrDefault(s => s?.TryGetValue("instance_name", out string? name) == true && (name ?? "??") == current_instance)?.TryGetValue("name", out string? y) == true ? y ?? "" : "??";

            // For a component other than a task, the context is narrowed further below.
            if (!string.IsNullOrEmpty(current_instance) && !isTask)
            {
                // SingleOrDefault throws if the context holds two sections with the current
                // instance name.
                Dictionary<string, string>? first = AllOtherExceptMyChildrenAndMyBrothers?.SingleOrDefault(y => IsEQNameOrParent(y ?? [], current_instance, false));

                if (first != null)
                {
                    // When the parent subtree has members, only those and the direct children of
                    // the current instance are kept; otherwise the whole context is kept.
                    AllOtherExceptMyChildrenAndMyBrothers_in = (BrothersInstances.Any()) ? AllOtherExceptMyChildrenAndMyBrothers?.Where(x => (x.TryGetValue("instance_name", out string? name) && BrothersInstances.Contains(name ?? "")) || (x.TryGetValue("parent", out string? p) && p == current_instance)).ToList() : AllOtherExceptMyChildrenAndMyBrothers?.ToList();

                    bool cond = true;
                    if (!first.TryGetValue("name", out string? TheNameOfFirstInstance)) //(\"instance_name\":\"(.)+\")(\"name\":\"(.)+\")
                    {
                        throw new SourceGeneratorException(Strings.UnknownSectionName);
                    }

                    // A kept section reached here without a name key makes the indexer throw. The
                    // current section is appended only when no kept section shares its component
                    // name.
                    foreach (Dictionary<string, string>? item in AllOtherExceptMyChildrenAndMyBrothers_in ?? [])
                    {
                        token.ThrowIfCancellationRequested();

                        if (item["name"] == TheNameOfFirstInstance)
                        {
                            //отдельный случай если уже есть сущность
                            cond = false;
                            break;
                        }
                    }

                    if (cond)
                    {
                        AllOtherExceptMyChildrenAndMyBrothers_in = (AllOtherExceptMyChildrenAndMyBrothers_in ?? []).Concat(new List<Dictionary<string, string>>() { first ?? [] }).ToList();
                    }
                }
                else
                {
                    // When the current instance is not in the context, the context is used as it
                    // is.
                    AllOtherExceptMyChildrenAndMyBrothers_in = (AllOtherExceptMyChildrenAndMyBrothers != null) ? AllOtherExceptMyChildrenAndMyBrothers.ToList() : null;
                }
            }
            else
            {
                AllOtherExceptMyChildrenAndMyBrothers_in = AllOtherExceptMyChildrenAndMyBrothers?.ToList();
            }

            //Allocations
            Dictionary<string, string> SimpleSectionToValues = [];
            Dictionary<string, string> UniqueSectionsWithReplacers = [];

            MatchCollection sectionsCollection = SectionRegexp().Matches(sourceText);
            foreach (object? item in sectionsCollection)
            {
                token.ThrowIfCancellationRequested();

                string? section_name_whole = item?.ToString() ?? throw new SourceGeneratorException(Strings.NoMatchDeclaredSections);

                //Take Section from template
                string section_key_imidiateTakeIt = section_name_whole;
                int indexOfFirstDivider = section_name_whole.IndexOfAny(anyOfArray, 2);


                int begin_of_section_name = 2;

                if (!section_key_imidiateTakeIt.Contains("@L", StringComparison.CurrentCulture))
                {
                    SimpleSectionToValues[section_key_imidiateTakeIt[begin_of_section_name..indexOfFirstDivider]] = "";
                    if ((indexOfFirstDivider + 1) + 2 >= section_key_imidiateTakeIt.Length)
                    {
                        UniqueSectionsWithReplacers[section_key_imidiateTakeIt[begin_of_section_name..indexOfFirstDivider]] = " ";
                    }
                    else
                    {
                        int begin_of_section_replace = indexOfFirstDivider + 1;
                        UniqueSectionsWithReplacers[section_key_imidiateTakeIt[begin_of_section_name..indexOfFirstDivider]] = section_key_imidiateTakeIt[begin_of_section_replace..^3]; //обрезаем /%}
                    }
                }
            }

            //NumofRegular
            Dictionary<string, List<AllSectionInfo>>? sectionsForReplacementsAll = null;

            // Counts and sums are taken over the narrowed context before section tags are
            // expanded, so they see the values as stored in the sections.
            sourceText = ReplaceNumOf(sourceText, (AllOtherExceptMyChildrenAndMyBrothers_in ?? []).ToList().AsReadOnly(), token);
            sourceText = ReplaceSumOf(sourceText, (AllOtherExceptMyChildrenAndMyBrothers_in ?? []).ToList().AsReadOnly(), token);

            //k - strings , v - section with the same name
            string temp_src;
            // Tags are expanded in passes until a pass leaves the text unchanged, so a replacement
            // that brings in new tags is expanded in the next pass.
            do
            {
                temp_src = sourceText;
                token.ThrowIfCancellationRequested();

                // The text is parsed again on each pass, because replacements shift positions and
                // may add tags.
                sectionsForReplacementsAll = CheckExtractSectionFromString(sourceText, current_task);
                //перебираем все секции - но в том порядке, в котором их предложил шаблон
                if (sectionsForReplacementsAll != null)
                {
                    //Сначала работаем с переменными, потом с тем, кто копирует...
                    //ограниечение - одна уже отработанная секция не должна копирватьяи
                    // particular sections
                    foreach (string AllOfSectionName in sectionsForReplacementsAll.Keys)
                    {
                        token.ThrowIfCancellationRequested();

                        foreach (AllSectionInfo AllOfOneSectionInstances in sectionsForReplacementsAll[AllOfSectionName])
                        {
                            token.ThrowIfCancellationRequested();

                            //Разделитель и данные , кроме unique section. Unique split value not allowed (to simplify)
                            string OneValueForReplace = "";

                            //Текущая обработанная секция - лежит в AllOfSectionName (не чистить!)
                            //Поддержка ссылок пока только для себя, для родителя и для переменной
                            if (AllOfOneSectionInstances.has_link)
                            {
                                // Input and output variable links take the link list stored for
                                // the current task in the tables that SaveAllSources builds;
                                // without those tables the list is empty and the placeholder
                                // comment below is used.
                                if ((AllOfOneSectionInstances.link == CodeGenLinkType.InputVariable) || (AllOfOneSectionInstances.link == CodeGenLinkType.OutputVarible))
                                {
                                    List<VariableLinkInfo>? val = null;
                                    if (AllOfOneSectionInstances.link == CodeGenLinkType.InputVariable)
                                    {
                                        _ = Task2listOfInputVariablesAtAll?.TryGetValue(current_task, out val);
                                    }
                                    else
                                    {
                                        _ = Task2listOfOutputVariablesAtAll?.TryGetValue(current_task, out val);
                                    }

                                    // Each link whose source task is the current task adds one
                                    // expansion, made for the link's own instance; @O stops after
                                    // the first.
                                    foreach (VariableLinkInfo OneLink in val ?? [])
                                    {
                                        token.ThrowIfCancellationRequested();

                                        if (current_task != OneLink.FromTaskName)
                                        {
                                            continue;
                                        }

                                        OneValueForReplace += ApplyResultString(OneLink.InstanceName, AllOfSectionName, AllOfOneSectionInstances, AllOfOneSectionInstances.PrefixSeparator, AllOfOneSectionInstances.PostfixSeparator, AllOtherExceptMyChildrenAndMyBrothers_in, OneLink, AllOfOneSectionInstances.isNeedFirstPrefixSeparator, AllOfOneSectionInstances.isNeedLastPostfixSeparator, token);

                                        if (AllOfOneSectionInstances.is_once)
                                        {
                                            break;
                                        }
                                    }

                                    // An empty result becomes a visible comment in the output
                                    // instead of vanishing.
                                    if (OneValueForReplace == "")
                                    {
                                        OneValueForReplace = $"(*not found section {AllOfSectionName} Link Variable *)";
                                    }
                                }

                                // The Programm, Child and Task links make the same call;
                                // ApplyResultString chooses the behaviour from the link stored in
                                // the section info.
                                if (AllOfOneSectionInstances.link == CodeGenLinkType.Programm)
                                {
                                    OneValueForReplace += this.ApplyResultString(current_instance, AllOfSectionName, AllOfOneSectionInstances, AllOfOneSectionInstances.PrefixSeparator, AllOfOneSectionInstances.PostfixSeparator, AllOtherExceptMyChildrenAndMyBrothers_in, null, AllOfOneSectionInstances.isNeedFirstPrefixSeparator, AllOfOneSectionInstances.isNeedLastPostfixSeparator, token);

                                    if (OneValueForReplace == "")
                                    {
                                        OneValueForReplace = $"(*not found section {AllOfSectionName} Link Program* *)";
                                    }
                                }

                                if (AllOfOneSectionInstances.link == CodeGenLinkType.Child)
                                {
                                    OneValueForReplace += this.ApplyResultString(current_instance, AllOfSectionName, AllOfOneSectionInstances, AllOfOneSectionInstances.PrefixSeparator, AllOfOneSectionInstances.PostfixSeparator, AllOtherExceptMyChildrenAndMyBrothers_in, null, AllOfOneSectionInstances.isNeedFirstPrefixSeparator, AllOfOneSectionInstances.isNeedLastPostfixSeparator, token);

                                    if (OneValueForReplace == "")
                                    {
                                        OneValueForReplace = "(*not found section content Link Child*)";
                                    }
                                }

                                if (AllOfOneSectionInstances.link == CodeGenLinkType.Task)
                                {
                                    OneValueForReplace += this.ApplyResultString(current_instance, AllOfSectionName, AllOfOneSectionInstances, AllOfOneSectionInstances.PrefixSeparator, AllOfOneSectionInstances.PostfixSeparator, AllOtherExceptMyChildrenAndMyBrothers_in, null, AllOfOneSectionInstances.isNeedFirstPrefixSeparator, AllOfOneSectionInstances.isNeedLastPostfixSeparator, token);

                                    if (OneValueForReplace == "")
                                    {
                                        OneValueForReplace = "(*not found section content Task Child*)";
                                    }
                                }
                            }
                            else
                            {
                                // Without a link, the value comes from the context list according
                                // to the @U, @O, @D, @P and split flags. The result then replaces
                                // every copy of this exact tag text, so a later entry for the same
                                // text finds nothing left to replace.
                                OneValueForReplace += this.ApplyResultString(current_instance, AllOfSectionName, AllOfOneSectionInstances, AllOfOneSectionInstances.PrefixSeparator, AllOfOneSectionInstances.PostfixSeparator, AllOtherExceptMyChildrenAndMyBrothers_in, null, AllOfOneSectionInstances.isNeedFirstPrefixSeparator, AllOfOneSectionInstances.isNeedLastPostfixSeparator, token);
                            }

                            // Final  string replace 
                            sourceText = sourceText.Replace(AllOfOneSectionInstances.name, OneValueForReplace);
                        }
                    }
                }
            }
            while (temp_src != sourceText);

            //Предопределенные тэги нам не нужны
            sourceText = ReplaceNTag("N", sourceText, MyName, current_instance ?? "::nonono", AllBrothers);
            // %N% has just been set to the position among same-named components in the parent's
            // subtree, and %NN% is set to the position among all sections, so two components of
            // one type, each alone under a different parent, both get %N% 0 while their %NN%
            // differ.
            sourceText = ReplaceNTag("NN", sourceText, MyName, current_instance ?? "::nonono", (InSourcesCodeSections ?? []).AsReadOnly());

            // Writes the expanded text back into the shared list when the key exists, so later
            // sections and later components read the expanded value; ElementAt throws when the
            // index is past the end of the list.
            if ((numberAtInSources >= 0) && !string.IsNullOrEmpty(InputSectionName))
            {
                if (InSourcesCodeSections?.ElementAt(numberAtInSources)?.ContainsKey(InputSectionName) == true)
                {
                    //updated current section
                    InSourcesCodeSections[numberAtInSources][InputSectionName] = sourceText;
                }
            }

            return sourceText;
        }

        /// <summary>
        /// Characters that end a section name inside a tag.
        /// </summary>
        internal static readonly char[] anyOfArray = [' ', '@', '[', '%', '<'];

        /// <summary>
        /// Нужен сеьчас, потому что мы вычленяем переменные, чтобы в них кинуть лишь необходимые комбинации Можно сделать набор из VariableLinkInfo
        /// </summary>
        internal static string? TakeSectionThisLevelOrUpper(string sectionName, List<Dictionary<string, string>>? CodeSections, IReadOnlyDictionary<string, string>? currentComponent, VariableLinkInfo? currentLink, out string? from_instance)
        {
            ArgumentException.ThrowIfNullOrEmpty(nameof(sectionName));
            ArgumentException.ThrowIfNullOrEmpty(nameof(CodeSections));

            // Stays null unless a value is found; it then names the component that held the value.
            from_instance = null;

            // The component is the given one, else the section whose instance_name is the link's
            // instance, else the section whose Id and instance match the link's component id and
            // instance id.
            IReadOnlyDictionary<string, string>? myCurrentComponent = currentComponent ??
                CodeSections?.FirstOrDefault(x => x.TryGetValue("instance_name", out string? instance_name) && instance_name == (currentLink?.InstanceName ?? "")) ??
                CodeSections?.FirstOrDefault(x => x.TryGetValue("Id", out string? id) && id == currentLink?.IdOfComponent.ToString() && x.TryGetValue("instance", out string? instanceID) && instanceID == (currentLink?.InstanceId ?? -1).ToString());

            //Ищем среди своих имён.

            //Подсекции для массивов
            //sectionName + ".bit."
            //[sectionName][instanceID]
            //[sectionName].bit  из записи этого объекта => (должно быть поддержано с Input)
            //.bit.номер в полученной переменной
            //[.bit.номер] (укороченнный вариант)

            string? returndValue = null;
            // With a bit number, "name.bit" and then "name.bit.N" win over every other key; for
            // section val and bit 3 that is val.bit, then val.bit.3.
            if ((currentLink?.Bitnumber ?? -1) != -1)
            {
                if (myCurrentComponent?.TryGetValue(sectionName + ".bit", out returndValue) == true)
                {
                    myCurrentComponent?.TryGetValue("instance_name", out from_instance);
                    return returndValue;
                }
                else if (myCurrentComponent?.TryGetValue(sectionName + ".bit." + (currentLink?.Bitnumber ?? -1).ToString(), out returndValue) == true)
                {
                    myCurrentComponent?.TryGetValue("instance_name", out from_instance);
                    return returndValue;
                }
            }

            // With a bit number and an IO configuration, CioId 7, channel 39 and bit 3 try
            // cio(7).ch(39).val.bit.3 and then cio(7).ch(39).val.bit; a link without channel data
            // uses channel -1 in these keys.
            if ((currentLink?.Bitnumber ?? -1) != -1)
            {
                if ((currentLink?.CioId ?? -1) != -1)
                {
                    if ((currentLink?.CioId ?? -1) != -1)
                    {
                        if (myCurrentComponent?.TryGetValue("cio(" + (currentLink?.CioId ?? -1) + ").ch(" + (currentLink?.Channel_Data?.Id ?? -1) + ")." + sectionName + ".bit." + (currentLink?.Bitnumber ?? -1), out returndValue) == true)
                        {
                            myCurrentComponent?.TryGetValue("instance_name", out from_instance);
                            return returndValue;
                        }
                        else if (myCurrentComponent?.TryGetValue("cio(" + (currentLink?.CioId ?? -1) + ").ch(" + (currentLink?.Channel_Data?.Id ?? -1) + ")." + sectionName + ".bit", out returndValue) == true)
                        {
                            myCurrentComponent?.TryGetValue("instance_name", out from_instance);
                            return returndValue;
                        }
                    }
                }
            }

            // With an IO configuration and a channel, a key that starts with that channel's sub
            // prefix and ends with the name is tried first, then the channel key, then the
            // configuration key: for CioId 7, channel 39 and name sid, for example
            // cio(7).ch(39).sub0.sid, then cio(7).ch(39).sid, then cio(7).sid.
            if ((currentLink?.CioId ?? -1) != -1)
            {
                if ((currentLink?.Channel_Data?.Id ?? -1) != -1)
                {//sub в имени это плохо по замыслу, я тоже так считаю
                  //cio(7). ch(39). sub0.sid ==> cio(7).  ch(39).s ***************************** returned
                  //этот вызов должен быть до остальных
                    var keys = myCurrentComponent?.Keys.Where(x => x.StartsWith("cio(" + (currentLink?.CioId ?? -1) + ").ch(" + (currentLink?.Channel_Data?.Id ?? -1) + ").sub") && x.EndsWith(sectionName));
                    // Only an end match is required, so the first such key in the dictionary's
                    // enumeration order is taken, even one that ends in a longer name.
                    if (keys != null && keys.Count() >= 1)
                    {
                        myCurrentComponent?.TryGetValue(keys.First(), out returndValue);
                        myCurrentComponent?.TryGetValue("instance_name", out from_instance);
                        return returndValue;//""
                    }

                    if (myCurrentComponent?.TryGetValue("cio(" + (currentLink?.CioId ?? -1) + ").ch(" + (currentLink?.Channel_Data?.Id ?? -1) + ")." + sectionName, out returndValue) == true)
                    {
                        myCurrentComponent?.TryGetValue("instance_name", out from_instance);
                        return returndValue;
                    }

                    if (myCurrentComponent?.TryGetValue("cio(" + (currentLink?.CioId ?? -1) + ")." + sectionName, out returndValue) == true)
                    {
                        myCurrentComponent?.TryGetValue("instance_name", out from_instance);
                        return returndValue;
                    }
                }

                //Это хитрость, чтобы не искать у родителей какой то конретный канал cio =>(XI_1=>origin ? Опять же это должно сработать до следующей проверки) 
                //
                //cio(0)    ch(101) . Variable
                //cio(0)    --   . Variable
                //else handle just pattern
            }

            // An "origin." copy of the name wins over the plain key.
            if (myCurrentComponent?.TryGetValue("origin." + sectionName, out string? returndValue2) == true)
            {
                myCurrentComponent?.TryGetValue("instance_name", out from_instance);
                return returndValue2;
            }


            //Ищем среди родителей объекта
            //Этот объект
            if (myCurrentComponent?.TryGetValue(sectionName, out string? returndValueNow) == true)
            {
                // A value stored on the component itself is used before any parent's.
                myCurrentComponent?.TryGetValue("instance_name", out from_instance);
                return returndValueNow;
            }
            else if (myCurrentComponent?.TryGetValue("parent", out string? MyParent) == true)
            {
                // Otherwise the search moves to the component named in parent; when that parent is
                // not in the list, the result is null.
                Dictionary<string, string>? ParentComponent = CodeSections?.FirstOrDefault(x => x.TryGetValue("instance_name", out string? instanceName) && (instanceName ?? "") == MyParent);

                if (ParentComponent != null)
                {
                    // The parent is searched without the link, so only its "origin." and plain
                    // keys are tried, and the search climbs further until a value or a component
                    // without parent is reached.
                    return TakeSectionThisLevelOrUpper(sectionName, CodeSections, ParentComponent?.AsReadOnly(), null, out from_instance);
                }

                return null;
            }
            return null;
        }

        /// <summary>
        /// Keeps the values for which exactly one key of the sorted table starts with code, the
        /// separator and components, and ends with that value.
        /// SingleOrDefault throws if more than one key matches.
        /// </summary>
        private static List<string> AskComponentsSections(IEnumerable<string> source, IReadOnlyDictionary<string, IEnumerable<string>> allSection)
        {
            List<string> OutputListToBeFilled = [];

            // Values keep their order; the keys come from the sorted tables, so with '/' as
            // separator a value valve survives when a single key such as code/components/valve
            // exists.
            OutputListToBeFilled.AddRange(source.Where(OneSectionName => allSection.Keys.SingleOrDefault(x => x.StartsWith("code" + Path.DirectorySeparatorChar + "components") && x.EndsWith(OneSectionName)) != null) ?? []); //короткое подстановочное имя. ., которое характерно для компонент кодсгена
            return OutputListToBeFilled;
        }

        internal string ApplyResultString(string? fromInstance, string foundInSourceSection, AllSectionInfo sectionInfoFoundAtSource, string templatePrefixSeparator, string templatePostfixSeparator, List<Dictionary<string, string>>? CodeSections, VariableLinkInfo? variableLinkInfo = null, bool needFirstSeparator = false, bool needLastSeparator = false, CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(foundInSourceSection);
            ArgumentNullException.ThrowIfNull(sectionInfoFoundAtSource);

            //Output string
            string OutputValue = "";

            // Gives separators and values %channel_id% and %index%; index falls back to the
            // channel id, and both are 0 without a link.
            var MyDict = new Dictionary<string, string>
                        {
                            { "channel_id", (variableLinkInfo?.Channel_Data.Id ?? 0).ToString() },
                            { "index", ((variableLinkInfo?.Index) ?? variableLinkInfo?.Channel_Data.Id ?? 0).ToString() }
                        };

            // The section of the instance the tag is expanded for, or null when that name is
            // missing or not in the list.
            Dictionary<string, string>? fromInstanceDictionary = fromInstance != null ? CodeSections?.Where(x => x.TryGetValue("instance_name", out string? instanceName) && (instanceName ?? "::nonono") == (fromInstance ?? "::nonono")).FirstOrDefault() : null;


            //Before <>[], если на объекте или в родителе определен своуйствп - оно будет взято дитя или переменная будут проигнорированы
            //Проверить на обращение к себе
            if (sectionInfoFoundAtSource.has_link)
            {
                // Child collects the value from every section in the list that has the name, in
                // list order; the tag's own need flags decide whether the first prefix and last
                // postfix appear, and both separators and values are expanded with %channel_id%
                // and %index%.
                if (sectionInfoFoundAtSource.link == CodeGenLinkType.Child)
                {
                    IEnumerable<string>? val = CodeSections?.Where(x => x.ContainsKey(foundInSourceSection)).Select(x => x[foundInSourceSection]);

                    if (val != null && val.Any())
                    {
                        string DataPoint = "";

                        int c = 0;
                        foreach (string? OneValue in val ?? [])
                        {
                            // With values a and b, postfix ";" and no need for the last postfix,
                            // this yields "a;b".
                            DataPoint += (((c == 0 && !sectionInfoFoundAtSource.isNeedFirstPrefixSeparator) ? "" : ReplaceTemplate2Value(sectionInfoFoundAtSource.PrefixSeparator, MyDict.AsReadOnly(), token)) + ReplaceTemplate2Value(OneValue, MyDict.AsReadOnly(), token) + ((((c) == (val.Count() - 1)) && !sectionInfoFoundAtSource.isNeedLastPostfixSeparator) ? "" : ReplaceTemplate2Value(sectionInfoFoundAtSource.PostfixSeparator, MyDict.AsReadOnly(), token)));
                            c++;
                        }

                        return DataPoint;
                    }

                    return "(* undefined section:" + foundInSourceSection + " Variable: " + (variableLinkInfo?.VarName ?? "?") + " Instance: " + (variableLinkInfo?.InstanceName ?? "no") + " *)" + sectionInfoFoundAtSource.PostfixSeparator;
                }

                // Programm collects from the sections whose task_name is the tag's task; a section
                // without the name adds an empty value, which still gets its separators.
                if (sectionInfoFoundAtSource.link == CodeGenLinkType.Programm)
                {
                    IEnumerable<string?>? val = CodeSections?.Where(x => x.TryGetValue("task_name", out string? taskName) && (taskName ?? "::nonono") == sectionInfoFoundAtSource.atTask).Select(z => z.TryGetValue(foundInSourceSection, out string? retVal) ? retVal ?? "" : "");

                    // The placeholder is used only when no section of that task exists, and then
                    // the loop below adds nothing.
                    string HardCodeOfVal = (val != null && val.Any())
                        ? ""
                        : ("(* undefined section:" + foundInSourceSection + " for programm(s)*)");


                    int c = 0;
                    foreach (string? OneValue in val ?? [])
                    {
                        HardCodeOfVal += (((c == 0 && !sectionInfoFoundAtSource.isNeedFirstPrefixSeparator) ? "" : ReplaceTemplate2Value(sectionInfoFoundAtSource.PrefixSeparator, MyDict.AsReadOnly(), token)) + ReplaceTemplate2Value(OneValue, MyDict.AsReadOnly(), token) + ((((c) == ((val?.Count()) - 1)) && !sectionInfoFoundAtSource.isNeedLastPostfixSeparator) ? "" : ReplaceTemplate2Value(sectionInfoFoundAtSource.PostfixSeparator, MyDict.AsReadOnly(), token)));
                        c++;
                    }

                    return HardCodeOfVal;
                }

                // Task with @O returns the value held by the section whose instance_name is the
                // tag's task, followed by the postfix; a missing section or value gives just the
                // postfix.
                if (sectionInfoFoundAtSource.link == CodeGenLinkType.Task)
                {
                    //id_TASK_WMS
                    //Ищем инстанс как надо, но только в Таске(докручиваем абстракцию)

                    if (sectionInfoFoundAtSource.is_once)
                    {
                        string? MyValue_f = CodeSections?.FirstOrDefault(x => x.TryGetValue("instance_name", out string? instanceName) && (instanceName ?? "::nonono") == sectionInfoFoundAtSource.atTask)?.TryGetValue(foundInSourceSection, out string? retVal2) == true ? retVal2 : "";

                        return ReplaceTemplate2Value(MyValue_f ?? "", MyDict.AsReadOnly(), token) + ReplaceTemplate2Value(sectionInfoFoundAtSource.PostfixSeparator, MyDict.AsReadOnly(), token);
                    }

                    // Строка или массиз строк
                    // <instance_1₺instance_1> == dos + <?> 
                    // #
                    // <$instance_1#instance_2₺instance_1> 
                    IEnumerable<string>? val_ar = CodeSections?.Where(x => x.TryGetValue("task_name", out string? taskName) && (taskName ?? "::nonono") == sectionInfoFoundAtSource.atTask).Select(z => z.TryGetValue(foundInSourceSection, out string? retVal) ? retVal ?? "" : "").Where(y => !string.IsNullOrEmpty(y));

                    // Without @O, empty values are dropped and each remaining value gets both
                    // separators, whatever the need flags say.
                    if (val_ar != null && val_ar.Any())
                    {
                        string DataPoint = "";
                        foreach (string? OneVal in val_ar ?? [])
                        {
                            DataPoint += ReplaceTemplate2Value(sectionInfoFoundAtSource.PrefixSeparator, MyDict.AsReadOnly(), token) + ReplaceTemplate2Value(OneVal, MyDict.AsReadOnly(), token) + ReplaceTemplate2Value(sectionInfoFoundAtSource.PostfixSeparator, MyDict.AsReadOnly(), token);
                        }
                        return DataPoint;

                    }

                    return "(* undefined Task section:" + foundInSourceSection + " *)" + sectionInfoFoundAtSource.PostfixSeparator;
                }

                // The remaining links need the variable being linked; without it a comment is
                // returned.
                if (variableLinkInfo == null)
                {
                    OutputValue = "(* Unknown variable for " + foundInSourceSection + "*)";
                    return OutputValue;
                }

                //Копию словаря, чтобы не портить оригинал !
                //https://stackoverflow.com/questions/14631438/how-to-create-a-copy-of-a-dictionarystring-string 
                Dictionary<string, string> tempDictionaryForSources = variableLinkInfo.Channel_Data.GetType().GetProperties().Where(x => x.GetValue(variableLinkInfo.Channel_Data) != null && x.Name != "sections").ToDictionary(x => x.Name, x => x.GetValue(variableLinkInfo.Channel_Data)?.ToString() ?? "");

                // The table starts as the channel data's non-null public properties, keyed by
                // property name and turned into strings, leaving out the sections property; the
                // instance's parent is added when it has one.
                if (fromInstanceDictionary?.TryGetValue("parent", out string? parent) == true)
                {
                    tempDictionaryForSources["parent"] = parent ?? "";
                }


                // Present only when the channel data has a non-null property with exactly that
                // name.
                tempDictionaryForSources.TryGetValue("subindex", out string? index_sub);

                //Разворачиваем на самом деле вариабл3
                foreach (KeyValuePair<string, string> OneTempDict in variableLinkInfo.Channel_Data.sections ?? new Dictionary<string, string>().AsReadOnly())
                {
                    //Если есть сабиндекс, то это поиск среди подсекций родительской секции
                    if (index_sub != null)
                    {
                        // Only the keys of the channel's sections are used, their values come from
                        // the instance: with subindex S a key K is read from the instance's
                        // "subS.K", so subindex 2 and key addr look up sub2.addr; without a
                        // subindex K is read as it is; a missing value becomes a comment.
                        if (fromInstanceDictionary != null)
                        {
                            if (fromInstanceDictionary.TryGetValue("sub" + (index_sub ?? "-1") + "." + OneTempDict.Key, out string? v))
                            {
                                tempDictionaryForSources[OneTempDict.Key] = v;
                                continue;
                            }
                        }

                        tempDictionaryForSources[OneTempDict.Key] = "(* unknown section:" + OneTempDict.Key + "*)";
                        continue;
                    }

                    if (fromInstanceDictionary?.TryGetValue(OneTempDict.Key, out string? vy) == true)
                    {
                        tempDictionaryForSources[OneTempDict.Key] = vy;
                        continue;
                    }

                    tempDictionaryForSources[OneTempDict.Key] = "(* unknown section:" + OneTempDict.Key + "*)";
                }

                // These keys are set after the reflected ones and override any property of the
                // same name; bitnumber is -1 when the link has none.
                tempDictionaryForSources["var_name"] = variableLinkInfo.VarName;
                tempDictionaryForSources["instance_name"] = variableLinkInfo?.InstanceName ?? "";
                tempDictionaryForSources["channel_id"] = (variableLinkInfo?.Channel_Data.Id ?? 0).ToString();
                tempDictionaryForSources["index"] = ((variableLinkInfo?.Index) ?? variableLinkInfo?.Channel_Data.Id ?? 0).ToString();
                tempDictionaryForSources["bitnumber"] = (variableLinkInfo?.Bitnumber ?? -1).ToString();

                if (fromInstanceDictionary?.TryGetValue("instance", out string? findedInstance) == true)
                {
                    tempDictionaryForSources["instance"] = tempDictionaryForSources["I"] = findedInstance ?? "-1";
                }
                else
                {
                    findedInstance = null;
                    tempDictionaryForSources["instance"] = tempDictionaryForSources["I"] = "-1";
                }

                //Проверка на то, нужно ли удалить из пути один или несклько подуровней (\[\w+,\s*(\d+)\]):(\w+) \[,2\]:1
                if (sectionInfoFoundAtSource.has_split)
                {
                    // For a split name each part is looked up through the link, walking up
                    // parents, and the parts are joined with nothing between them; each part is
                    // expanded with %instance_name% set to the component where a value was last
                    // found, the prefix is not used and one postfix ends the result.
                    foreach (string section_name_for_split in sectionInfoFoundAtSource.sections2values.Keys)
                    {
                        // No component is passed, so the lookup starts from the component found
                        // through the link's instance name or ids.
                        string? valIntermediate = TakeSectionThisLevelOrUpper(section_name_for_split, CodeSections, null, variableLinkInfo, out string? from_instance);

                        if (from_instance != null)
                        {
                            tempDictionaryForSources["instance_name"] = from_instance ?? tempDictionaryForSources["instance_name"];
                        }

                        OutputValue += ReplaceTemplate2Value(valIntermediate ?? "(* undefined section " + section_name_for_split + " *)", tempDictionaryForSources.AsReadOnly(), token);
                    }

                    return OutputValue + ReplaceTemplate2Value(sectionInfoFoundAtSource.PostfixSeparator, tempDictionaryForSources.AsReadOnly(), token);
                }

                //Проверка на то, нужно ли извлекать его из переменных
                string? section_name_value = null;
                string? INeeded_from_instance = null;
                // The channel's own expanded section is read first, then the IO configuration's,
                // then the component's and its parents'.
                section_name_value = TakeSectionThisLevelOrUpper(foundInSourceSection, CodeSections, fromInstanceDictionary?.AsReadOnly() ?? new Dictionary<string, string>().AsReadOnly(), variableLinkInfo, out INeeded_from_instance);

                // %instance_name% then names the component that actually held the value, which may
                // be a parent.
                if (INeeded_from_instance != null)
                {
                    tempDictionaryForSources["instance_name"] = INeeded_from_instance ?? tempDictionaryForSources["instance_name"];
                }

                // Here both separators are always added, whatever the need flags say.
                if (section_name_value != null)
                {
                    return ReplaceTemplate2Value(sectionInfoFoundAtSource.PrefixSeparator, tempDictionaryForSources.AsReadOnly(), token) + ReplaceTemplate2Value(section_name_value ?? "", tempDictionaryForSources.AsReadOnly(), token) + ReplaceTemplate2Value(sectionInfoFoundAtSource.PostfixSeparator, tempDictionaryForSources.AsReadOnly(), token);
                }

                return "(* undefined section:" + foundInSourceSection + " Variable: " + (variableLinkInfo?.VarName ?? "?") + "  Instance: " + (variableLinkInfo?.InstanceName ?? "?") + " *)" + sectionInfoFoundAtSource.PostfixSeparator;
            }

            // The non-link flags are checked in the order @U, @O, @D, then the default, and only
            // one of these branches runs; inside @U the list branches below run even after a split
            // and replace the split result if a section holds the full name.
            if (sectionInfoFoundAtSource.is_unique)
            {
                if (sectionInfoFoundAtSource.has_split)
                {
                    // With a split name, @U takes the first section, in list order, that has every
                    // part.
                    OutputValue = AskSplittedSection(CodeSections ?? [], sectionInfoFoundAtSource.sections2values.Keys, templatePostfixSeparator, needLastSeparator, false, true, token);
                }

                if (sectionInfoFoundAtSource.is_descent)
                {
                    // @U with @D takes the values in reverse list order and, with @P, filters them
                    // through AskComponentsSections against the descending table; Distinct then
                    // keeps the first copy of each, so a, b, a gives a, b.
                    IEnumerable<string?>? retval = CodeSections?.Where(x => x.ContainsKey(foundInSourceSection)).Select(x => x[foundInSourceSection])?.Reverse();

                    if (retval != null && retval.Any())
                    {
                        List<string?>? valsList = (!sectionInfoFoundAtSource.has_path) ? [.. retval] : AskComponentsSections(retval, this.DescendedSortedSectionsDictionary);

                        List<string?>? finalList = [];
                        finalList.AddRange(valsList.Distinct());
                        OutputValue = ApplyPragmaList(finalList, ApplyContextSeparator(templatePrefixSeparator, finalList.Count, this.DescendedSortedSectionsDictionary, token), ApplyContextSeparator(templatePostfixSeparator, finalList.Count, this.DescendedSortedSectionsDictionary, token), needFirstSeparator, needLastSeparator);
                    }
                }
                else
                {
                    // Without @D the values stay in list order and the ascending table supplies
                    // the per-element separators.
                    IEnumerable<string>? retval = CodeSections?.Where(x => x.ContainsKey(foundInSourceSection)).Select(x => x[foundInSourceSection]) ?? [];

                    if (retval != null && retval.Any())
                    {
                        List<string?>? valsList = (!sectionInfoFoundAtSource.has_path) ? [.. retval] : AskComponentsSections(retval, AscendedSortedSectionsDictionary);

                        List<string?>? finalList = [];
                        finalList.AddRange(valsList.Distinct());

                        OutputValue = ApplyPragmaList(finalList, ApplyContextSeparator(templatePrefixSeparator, finalList.Count, AscendedSortedSectionsDictionary, token), ApplyContextSeparator(templatePostfixSeparator, finalList.Count, AscendedSortedSectionsDictionary, token), needFirstSeparator, needLastSeparator);
                    }

                }
            }
            else if (sectionInfoFoundAtSource.is_once)
            {
                // @O takes one value: the first complete section for a split name, otherwise the
                // value on the instance itself, then the first section in the list that has it; a
                // non-split value is returned without separators or % expansion.
                if (sectionInfoFoundAtSource.has_split)
                {
                    OutputValue = AskSplittedSection(CodeSections ?? [], sectionInfoFoundAtSource.sections2values.Keys, templatePostfixSeparator, needLastSeparator, false, true, token);
                }
                else
                {
                    string tempvar;
                    //Еще раз проверим переменные
                    if (fromInstanceDictionary?.TryGetValue(foundInSourceSection, out tempvar) == true)
                    {
                        return tempvar;
                    }

                    if (CodeSections?.Where(x => x.ContainsKey(foundInSourceSection)).FirstOrDefault()?.TryGetValue(foundInSourceSection, out tempvar) == true)
                    {
                        return tempvar;
                    }

                    return "(* undefined section " + foundInSourceSection + " *)";
                }


            }
            else if (sectionInfoFoundAtSource.is_descent)
            {
                // @D alone lists every value in reverse order, duplicates included; a split name
                // uses every complete section, starting from the end.
                if (sectionInfoFoundAtSource.has_split)
                {
                    OutputValue = AskSplittedSection(CodeSections ?? [], sectionInfoFoundAtSource.sections2values.Keys, templatePostfixSeparator, needLastSeparator, true, false, token);
                }
                else
                {
                    IEnumerable<string>? retval = CodeSections?.Where(x => x.ContainsKey(foundInSourceSection)).Select(x => x[foundInSourceSection])?.Reverse();

                    if (retval != null && retval.Any())
                    {
                        List<string?>? valsList = (!sectionInfoFoundAtSource.has_path) ? [.. retval] : AskComponentsSections([.. retval], this.DescendedSortedSectionsDictionary);

                        OutputValue = ApplyPragmaList(valsList, ApplyContextSeparator(templatePrefixSeparator, valsList.Count, this.DescendedSortedSectionsDictionary, token), ApplyContextSeparator(templatePostfixSeparator, valsList.Count, this.DescendedSortedSectionsDictionary, token), needFirstSeparator, needLastSeparator);
                    }
                }


            }
            else
            {
                // Without flags every value is listed in list order with duplicates, and a split
                // name uses every complete section.
                if (sectionInfoFoundAtSource.has_split)
                {
                    OutputValue = AskSplittedSection(CodeSections ?? [], sectionInfoFoundAtSource.sections2values.Keys, templatePostfixSeparator, needLastSeparator, false, false, token);
                }
                else
                {
                    IEnumerable<string?>? retval = CodeSections?.Where(x => x.ContainsKey(foundInSourceSection)).Select(x => x[foundInSourceSection]) ?? [];

                    if (retval != null && retval.Any())
                    {
                        List<string?>? valsList = (!sectionInfoFoundAtSource.has_path) ? [.. retval] : AskComponentsSections(retval, AscendedSortedSectionsDictionary);

                        OutputValue = ApplyPragmaList(valsList, ApplyContextSeparator(templatePrefixSeparator, valsList.Count, AscendedSortedSectionsDictionary, token), ApplyContextSeparator(templatePostfixSeparator, valsList.Count, AscendedSortedSectionsDictionary, token), needFirstSeparator, needLastSeparator);
                    }
                }
            }

            // When no section holds the name, the @U, @D and default cases give an empty string,
            // so the tag disappears from the text.
            return OutputValue;
        }

        /// <summary>
        /// Concatenates, for each section in order or reversed, the value of every key followed by
        /// the delimiter, but only for sections that hold all the keys; doItOnce stops after the
        /// first such section. The trailing delimiter is cut unless needLastDelim is set. With keys
        /// a and b, delimiter "," and sections {a:1, b:2} and {a:3}, the first gives "1,2,", the
        /// second is dropped, and the result is "1,2".
        /// </summary>
        internal static string AskSplittedSection(IEnumerable<Dictionary<string, string>> CodeSections, IEnumerable<string> section4split, string delimeter = "", bool needLastDelim = false, bool needRevese = false, bool doItOnce = false, CancellationToken cancellationToken = default)
        {
            string OutValue = "";

            string OneCycleValue = "";

            //split value and delimeting
            foreach (Dictionary<string, string>? x in !needRevese ? CodeSections : CodeSections.Reverse())
            {
                // Each section starts as complete; a missing key marks it incomplete, while the
                // other keys are still appended to the text that is then thrown away.
                bool isCorrect = true;
                foreach (string key4InterpretCollection in section4split)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (x.TryGetValue(key4InterpretCollection, out string? value4InterpretCollection))
                    {
                        OneCycleValue += value4InterpretCollection + delimeter;
                    }
                    else
                    {
                        isCorrect = false;
                    }
                }

                // A section missing any key contributes nothing, not even the keys it has.
                if (isCorrect)
                {
                    OutValue += OneCycleValue;
                    if (doItOnce)
                    {
                        break;
                    }
                }

                // Cleared after every section, whether its text was kept or not.
                OneCycleValue = "";
            }

            //delete last delim
            return (OutValue.Length == 0 || needLastDelim)
                ? OutValue
                : OutValue.Substring(0, OutValue.Length - delimeter.Length);
        }

        /// <summary>
        /// Matched by ReplaceNumOf, which strips the first ten and last three characters of each
        /// match to get the key.
        /// </summary>
        [GeneratedRegex(@"\{\#num_of\(\%([\(A-Zda-z0-9)+[\]]|[\<(a-zA-Z0-9_)+\>])+(\$)?\%\)\}")]
        private static partial Regex NumOfRegExp();


        [GeneratedRegex(@"\{\#sum_of\(\%([\(A-Zda-z0-9)+[\]]|[\<(a-zA-Z0-9_)+\>])+(\$)?\%\)\}")]
        private static partial Regex SumOfRegExp();


        /// <summary>
        /// Leftover ^name^ tags count as unreplaced in CheckHasReplacedTags.
        /// </summary>
        [GeneratedRegex(@"\^[a-zA-z0-9_]+\^")]
        private static partial Regex RegExTagInCarets();

        /// <summary>
        /// Throws at the first %tag%, then at the first ^tag^, left in expanded text, naming the
        /// tag and the file or section key.
        /// </summary>
        private static void CheckHasReplacedTags(string filename, string src)
        {
            //test not-found caret tags 
            {
                Match? k = RegExTagInPercent().Match(src);
                if (k.Success)
                {
                    throw new SourceGeneratorException(string.Format(Strings.ErrorNotFullReplacedTags, k.Value, filename));
                }
            }

            {
                Match? k = RegExTagInCarets().Match(src);
                if (k.Success)
                {
                    throw new SourceGeneratorException(string.Format(Strings.ErrorNotFullReplacedTags, k.Value, filename));
                }
            }
        }

        /// <summary>
        /// Reads, from each component that has the section_name key, a JSON list of
        /// VariableLinkInfo and groups the links by their source task name. Components without the
        /// key add nothing, so the result is empty when none has it; a JSON null also adds nothing.
        /// </summary>
        internal static Dictionary<string, List<VariableLinkInfo>> Links2TaskDictionary(string section_name, List<Dictionary<string, string>> AllComponentsSectionsList, CancellationToken token = default)
        {
            var out_variables = new Dictionary<string, List<VariableLinkInfo>>();

            foreach (Dictionary<string, string>? OneListComponentSections in AllComponentsSectionsList ?? [])
            {
                token.ThrowIfCancellationRequested();

                var MyTempLinkList = new List<VariableLinkInfo>();

                if (OneListComponentSections.TryGetValue(section_name, out string? LinkedVariables))
                {
                    // System.Text.Json throws JsonException for malformed text or a missing
                    // required property, and by default matches property names case-sensitively.
                    MyTempLinkList.AddRange(JsonSerializer.Deserialize<List<VariableLinkInfo>>(LinkedVariables)?.AsEnumerable() ?? []);
                    foreach (VariableLinkInfo? OneLink in MyTempLinkList ?? [])
                    {
                        // The list for a task keeps links in component order and then in each
                        // component's own list order.
                        if (out_variables.TryGetValue(OneLink.FromTaskName, out List<VariableLinkInfo>? v))
                        {
                            out_variables[OneLink.FromTaskName]?.Add(OneLink);
                        }
                        else
                        {
                            out_variables[OneLink.FromTaskName] = [OneLink];
                        }
                    }
                    MyTempLinkList?.Clear();
                }
            }
            //Всегда будет возвращен кортеж с интересующим имененм, щначит одним из двух вариантов если Variables пуст или он будет заполнен соответсвтвующими данными
            return out_variables;
        }

        /// <summary>
        /// Maps each section key to its non-empty values over all components, in list order when
        /// isAscent is set and reversed otherwise. A key with a trailing $ is then merged into the
        /// key without it, and numbered keys of the form path$0, path$1 and so on are folded under
        /// path.
        /// </summary>
        internal static IReadOnlyDictionary<string, IEnumerable<string>> TransformComponentSections2SortedDictionary(List<Dictionary<string, string>> AllComponentsSectionsList, bool isAscent, CancellationToken token = default)
        {
            var ComponentsSectionsDictionarySorted = new Dictionary<string, IEnumerable<string>>();//None order to undercover

            //важно сначала добавить дочерние секции
            foreach (Dictionary<string, string>? OneDictionaryAtList in isAscent ? (AllComponentsSectionsList ?? []).AsEnumerable() : Enumerable.Reverse(AllComponentsSectionsList ?? []))
            {
                foreach (string? OneKeyInDictinary in OneDictionaryAtList.Keys)
                {
                    token.ThrowIfCancellationRequested();

                    // Empty values never enter the table, so they get neither an element nor a
                    // separator.
                    if (string.IsNullOrEmpty(OneDictionaryAtList[OneKeyInDictinary]))
                    {
                        continue;
                    }

                    if (ComponentsSectionsDictionarySorted.TryGetValue(OneKeyInDictinary, out IEnumerable<string>? Concater))
                    {
                        ComponentsSectionsDictionarySorted[OneKeyInDictinary] = ComponentsSectionsDictionarySorted[OneKeyInDictinary].Concat(new string[] { OneDictionaryAtList[OneKeyInDictinary] });
                    }
                    else
                    {
                        //Нам здесь не нужно обновлять список, так как он хранится по ссылке, по памяти, хорошо конкатенация изменяет в списке значение -> которое меняется
                        ComponentsSectionsDictionarySorted[OneKeyInDictinary] = (new List<string>() { OneDictionaryAtList[OneKeyInDictinary] }).AsEnumerable();
                    }
                }
            }

            //restore $section this is 2 section become in one in dictionary)
            foreach (string? k in new List<string>(ComponentsSectionsDictionarySorted.Keys))
            {
                // For example a holding 1 and a$ holding 2 become a holding 1 then 2, and a$ is
                // removed.
                if (ComponentsSectionsDictionarySorted.TryGetValue((k + "$"), out IEnumerable<string>? concatinator))
                {

                    ComponentsSectionsDictionarySorted[k] = ComponentsSectionsDictionarySorted[k].Concat(concatinator);
                    ComponentsSectionsDictionarySorted.Remove((k + "$")); //old need be removed 
                }
                //del programm from the path
                int index = 0;
                // Only keys with a '$' after the first character and not starting with "origin."
                // have a path part; the others skip the loop.
                string building_fullpath = k.IndexOf('$') > 0 && k.IndexOf('$') < k.Length && !k.StartsWith("origin.") ? k.Substring(0, k.IndexOf('$')) : "";

                while (building_fullpath.Length > 0)
                {
                    token.ThrowIfCancellationRequested();

                    // The loop walks path$0, path$1 and on until a number is missing; the first
                    // one found becomes path when path has no values yet, and every numbered key
                    // is removed, so for path$0 and path$1 only the values of path$0 are kept.
                    if (!ComponentsSectionsDictionarySorted.TryGetValue((building_fullpath + "$" + index), out IEnumerable<string>? section))
                    {
                        break;
                    }


                    if (!ComponentsSectionsDictionarySorted.TryGetValue(building_fullpath, out IEnumerable<string>? out_val))
                    {
                        ComponentsSectionsDictionarySorted[building_fullpath] = section ?? [];
                    }

                    ComponentsSectionsDictionarySorted.Remove((building_fullpath + "$" + index));
                    index++;
                }

            }

            return ComponentsSectionsDictionarySorted.AsReadOnly();
        }

        //От наследника не зависит
        internal IReadOnlyCollection<SourceFile> SaveAllSources(List<Dictionary<string, string>> AllComponentsSectionsList, IReadOnlyDictionary<string, string>? enviroment, CancellationToken token)
        {
            if (Target == null)
            {
                throw new WrongTargetException();
            }

            ArgumentNullException.ThrowIfNull(AllComponentsSectionsList);

            string? debug = null;

            _ = enviroment?.TryGetValue("debug", out debug);
            // Debug output, one log line per component file added, is on only when the environment
            // holds debug with the value 1.
            bool debugEnabled = ((debug ?? "") == "1");

            var AllFiles = new List<SourceFile>();
            //End Allocations

            //Variable table
            Task2listOfInputVariablesAtAll = Links2TaskDictionary("linkvars_input", AllComponentsSectionsList, token);
            // The four tables are rebuilt from this list on every call, replacing those of an
            // earlier call; they are read while sections are expanded, so they are set before any
            // pass starts and hold the values as they were before expansion.
            Task2listOfOutputVariablesAtAll = Links2TaskDictionary("linkvars_output", AllComponentsSectionsList, token);
            AscendedSortedSectionsDictionary = TransformComponentSections2SortedDictionary(AllComponentsSectionsList, true, token);
            DescendedSortedSectionsDictionary = TransformComponentSections2SortedDictionary(AllComponentsSectionsList, false, token);
            //НЕ ИЗМЕНЯТЬ!!!!!!!!!


            //Parallelfor
            var parallelListOfSources = new ConcurrentBag<SourceFile>();

#pragma warning disable CA1849, CA2016// Вызовите асинхронные методы, когда они доступны

            // Three sequential passes fill one ConcurrentBag: component sections, then target
            // source files, then binary content; each pass is blocked on with Wait(token), so a
            // pass finishes before the next starts and the lazily built tables above are complete
            // before any worker reads them. The component pass takes one component at a time, in
            // list order, because each writes its expanded sections back where the others read.
            Parallel.ForEachAsync(AllComponentsSectionsList, new ParallelOptions { MaxDegreeOfParallelism = 1 }, async (OneComponentSectionsList, token) =>
            {
                await Task.Run(() =>
                {
                    //Пути начинающийся с "origin." по значения родные

                    string s_val = "";
                    // A component without instance_name passes null, which makes
                    // ReplaceCodeSection use only that component's own sections as context.
                    OneComponentSectionsList.TryGetValue("instance_name", out string? instance_name);

                    string CodevValue = string.Empty;
                    // A component named task gets the whole list as context in ReplaceCodeSection.
                    bool TaskCondition = OneComponentSectionsList.TryGetValue("name", out string? name) == true && (name ?? "::nonono") == "task";
                    OneComponentSectionsList.TryGetValue("task_name", out string? task_name);

                    foreach (KeyValuePair<string, string> Section in OneComponentSectionsList)
                    {
                        // Values are kept verbatim for origin. keys, for keys mentioning
                        // sync_input or sync_output, and for values with neither a %tag% nor a
                        // {%section%} tag; everything else is expanded.
                        if ((Section.Key.StartsWith("origin.") ||
                            Section.Key.Contains("sync_input") || Section.Key.Contains("sync_output"))
                            || !(RegExTagInPercent().Match(Section.Value).Success || SectionRegexp().Match(Section.Value).Success))
                        {
                            CodevValue = Section.Value;
                        }
                        else
                        {
                            //Разварачиваем все тэги [#num_of(%id%)]
                            CodevValue = this.ReplaceCodeSection(task_name ?? "", instance_name, AllComponentsSectionsList.IndexOf(OneComponentSectionsList), Section.Key, TaskCondition, Section.Value, ref AllComponentsSectionsList, Logger, token);

                            // The index passed above comes from IndexOf, which finds this very
                            // dictionary by reference, so the expanded value lands back in it. The
                            // leftover-tag check is skipped when the environment holds
                            // SkipCheckReplaced with 1, and keys starting with is_ are never
                            // checked.
                            if (enviroment?.TryGetValue("SkipCheckReplaced", out s_val) == true && (s_val ?? "") == "1")
                            {
                                Logger?.Log("Skipped check replaced tags");
                            }
                            //Витащили переменные из секций среди компонентов, над каждой инстансью теперь в секции есть ее переменная
                            else if (!Section.Key.StartsWith("is_"))
                            {
                                CheckHasReplacedTags(Section.Key, CodevValue);
                            }
                        }

                        // Only keys that start with code, the separator and components become
                        // output files; a name already in the bag is not added twice.
                        if (Section.Key.StartsWith("code" + Path.DirectorySeparatorChar + "components") && !parallelListOfSources.Any(x => x.Name == Section.Key))
                        {
                            // A verbatim value under such a key still becomes a file.
                            parallelListOfSources.Add(new SourceFile(Section.Key, new UTF8Encoding(true).GetBytes(CodevValue)));
                            if (debugEnabled)
                            {
                                Logger?.Log(" add file:" + Section.Key);
                            }
                        }
                    }
                }, token);
            }).Wait(token);


            //Project's source codes
            //BIN content
            Parallel.ForEachAsync(Target.SourceCodes.Keys, async (s_code, token) =>
            {
                string CodevValue;
                // Files ending in .a or .so are copied as text without expansion, but still get
                // the path_to_file replacement and the leftover check below.
                if (s_code.EndsWith(".a") || s_code.EndsWith(".so"))
                {
                    CodevValue = Target.SourceCodes[s_code].Contains;
                }
                else
                {
                    // Each file starts from its own copy of the environment, so defines of one
                    // file can't reach files handled by other workers.
                    Dictionary<string, string>? allDefines = enviroment?.ToDictionary() ?? [];
                    //Поиск дефайнов и их применение
                    bool doRemoveTag = false;
                    // Index -1 means no current component: the defines in the file are blanked
                    // during this call, nothing is written back, and with instance "" the context
                    // is the whole list unless some section has an empty instance name.
                    CodevValue = this.ReplaceCodeSection(SourceGeneratorLeafVisitor.DefaultTaskName, "", -1, string.Empty, doRemoveTag, Target.SourceCodes[s_code].Contains, ref AllComponentsSectionsList, Logger, token);
                    CodevValue = ExtractDefines(CodevValue, ref allDefines, doRemoveTag: true, token);

                    // The file's own defines override environment entries of the same name, and
                    // the environment is written again afterwards, so on a clash the environment
                    // value wins.
                    foreach (KeyValuePair<string, string> keyvalDef in Target.SourceCodes[s_code].Defines)
                    {
                        allDefines[keyvalDef.Key] = keyvalDef.Value;
                    }


                    foreach (KeyValuePair<string, string> keyvalEnv in enviroment ?? ((Dictionary<string, string>)[]).AsReadOnly())
                    {
                        allDefines[keyvalEnv.Key] = keyvalEnv.Value;
                    }

                    CodevValue = ReplaceTemplate2Value(CodevValue, allDefines.AsReadOnly(), token);
                }

                //path replace
                string path = s_code;
                // path_to_file is the file's folder with its trailing separator, for example src/
                // for src/main.c with '/' as separator, or empty for a file at the top level.
                if (path.LastIndexOf(Path.DirectorySeparatorChar) != -1)
                {
                    path = path[..(path.LastIndexOf(Path.DirectorySeparatorChar) + 1)];
                }
                else
                {
                    path = "";
                }
                // Each worker builds its own path_to_file key, so files in other folders can't
                // change it.
                var file_keys = new Dictionary<string, string>() { { "path_to_file", path } };
                // Target sources are checked for leftover tags even when SkipCheckReplaced is set.
                CodevValue = ReplaceTemplate2Value(CodevValue, file_keys.AsReadOnly(), token);

                //Check if not replaced
                CheckHasReplacedTags(s_code, CodevValue);

                //add for write
                parallelListOfSources.Add(new SourceFile(s_code, new UTF8Encoding(true).GetBytes(CodevValue)));

            }).Wait(token);

            // Binary entries are handled in parallel too; only .json and .dat are treated as text,
            // the others are copied byte for byte.
            Parallel.ForEachAsync(Target.BinContent, async (bin_data, token) =>
            {
                if (bin_data.Key.EndsWith(".json") || bin_data.Key.EndsWith(".dat"))
                {
                    // Encoding.Default is UTF-8 on .NET Core and later.
                    string CodevValue = Encoding.Default.GetString(bin_data.Value);
                    CodevValue = this.ReplaceCodeSection(SourceGeneratorLeafVisitor.DefaultTaskName, "", -1, string.Empty, false, CodevValue, ref AllComponentsSectionsList, Logger, token);
                    CodevValue = ReplaceTemplate2Value(CodevValue, enviroment ?? ((Dictionary<string, string>)[]).AsReadOnly(), token);
                    // %|% becomes the platform's directory separator, after the environment keys
                    // are applied.
                    CodevValue = ReplaceTemplate2Value(CodevValue, new Dictionary<string, string>() { { "|", Convert.ToString(Path.DirectorySeparatorChar) } }.AsReadOnly(), token);
                    if (enviroment?.TryGetValue("SkipCheckReplaced", out string? debug2) == true && (debug2 ?? "") == "1")
                    {
                        Logger?.Log("Skipped check replaced tags");
                    }
                    else
                    {
                        CheckHasReplacedTags(bin_data.Key, CodevValue);
                    }

                    parallelListOfSources.Add(new SourceFile(bin_data.Key, new UTF8Encoding(true).GetBytes(CodevValue)));
                }
                else
                {
                    // Other binary entries go out unchanged, with no tag check.
                    parallelListOfSources.Add(new SourceFile(bin_data.Key, bin_data.Value));
                }

            }).Wait(token);

            // A ConcurrentBag keeps no order, so the order of the files can differ between runs.
            AllFiles.AddRange(parallelListOfSources.ToList());

#pragma warning restore CA1849, CA2016// Вызовите асинхронные методы, когда они доступны
            Logger?.Log(Strings.SrcGenComplete);
            return AllFiles.AsReadOnly();
        }

        /// <summary>
        /// Breaks long text into lines: from character 80 on, the next comma ends a line, keeping
        /// the comma, followed by a newline. With 85 letters, a comma and bb, the first line holds
        /// 86 characters and bb follows on the next; commas before position 80 never break a line,
        /// and a remainder with no later comma is appended as it is.
        /// </summary>
        internal static string FormatByLengthOnSemma(string LongInputString)//Def creating semma. For formatted output
        {
            if (string.IsNullOrEmpty(LongInputString))
            {
                throw new ArgumentException($"\"{nameof(LongInputString)}\" не может быть неопределенным или пустым.", nameof(LongInputString));
            }

            string retVal = "";
            while (LongInputString.Length > 0)
            {
                int num = Math.Min(80, LongInputString.Length);

                // The scan starts at position 80 or at the end, so a line is never cut before 80
                // characters.
                for (; (num < LongInputString.Length) && (LongInputString[num] != ','); num++) { }

                if (num >= LongInputString.Length)
                {
                    retVal += LongInputString;
                    break;
                }

                retVal += (LongInputString.Substring(0, num + 1) + "\n");

                LongInputString = LongInputString[(num + 1)..];
            }

            return retVal;
        }

        /// <summary>
        /// Collects the program nodes that sit directly under a task, anywhere in the tree: the
        /// children of this node whose parent is a task, then the same search under each child. A
        /// null node gives an empty sequence.
        /// </summary>
        internal static IEnumerable<ProjectNodeInternalProgramm> ProgramsAtTasks(ProjectNodeInternalInstanced? currentRoot)
        {
            var Dependencies = currentRoot?.Nodes?.Where(x => x.Parent is ProjectNodeInternalTask && x is ProjectNodeInternalProgramm)
               .Select(x => x as ProjectNodeInternalProgramm) ?? [];

            var Dependencies_by_task = currentRoot?.Nodes?.SelectMany(
                    z => ProgramsAtTasks(z as ProjectNodeInternalInstanced) ?? []) ?? [];

            return Dependencies.Concat(Dependencies_by_task);
        }

        /// <summary>
        /// Removes, at every level, program nodes that are not under a task but whose instance name
        /// matches a program under some task, so a program placed in a task is not also kept
        /// elsewhere. The node is changed through SetNodes and returned.
        /// </summary>
        internal static ProjectNodeInternal? RemoveProgramsWithoutOwnerTask(IEnumerable<ProjectNodeInternalProgramm> ProgramsAtTasks, ProjectNodeInternalInstanced? currentRoot)
        {
            IEnumerable<ProjectNodeInternal?>? NodesAfterRemove = currentRoot?.Nodes?
                .Where(x =>
                        !(
                            (x is ProjectNodeInternalProgramm) &&
                           !(x.Parent is ProjectNodeInternalTask) &&
                           ProgramsAtTasks.Any(y => y is ProjectNodeInternalProgramm { InstanceName : { } n } && n.Equals((x as ProjectNodeInternalInstanced)?.InstanceName ?? ""))
                           ))
               .Where(z => z != null);

            currentRoot?.SetNodes(NodesAfterRemove ?? []);

            // The recursion runs over the nodes left after filtering.
            foreach (var Node in currentRoot?.Nodes ?? [])
            {
                RemoveProgramsWithoutOwnerTask(ProgramsAtTasks, Node as ProjectNodeInternalInstanced);
            }

            return currentRoot;
        }


        /// <summary>
        /// Requires the first leaf to be a ProjectNodeInternalStandart, removes duplicate programs
        /// from it and returns a new root whose children are ordered by OrderBy on "is task": false
        /// sorts first, so non-task nodes come before tasks, each group keeping its order.
        /// </summary>
        internal static IReadOnlyCollection<ProjectNodeInternal> SortNodesTasksGoTop(IReadOnlyCollection<ProjectNodeInternal> projectLeafs)
        {
            if (projectLeafs == null || projectLeafs.Count == 0)
            {
                throw new ArgumentException(null, nameof(projectLeafs));
            }

            var Project = projectLeafs.FirstOrDefault() as ProjectNodeInternalStandart ?? throw new SourceGeneratorException(Strings.UnknowTypeOfProjectNode);

            // RemoveProgramsWithoutOwnerTask changes the given project in place, so later calls
            // see the filtered tree.
            ProjectNodeInternal? ProjectWithProgrammsRemoved = RemoveProgramsWithoutOwnerTask(ProgramsAtTasks(Project), Project);

            // Only the exact type passes; a derived type is rejected.
            if (ProjectWithProgrammsRemoved?.GetType() != typeof(ProjectNodeInternalStandart))
            {
                throw new SourceGeneratorException(Strings.UnknowTypeOfProjectNode);
            }

            var ProjectFixed = (ProjectNodeInternalStandart)ProjectWithProgrammsRemoved;
            // The new root carries only the Id, properties, reordered children and the first
            // original leaf's instance name.
            var projectRange = new List<ProjectNodeInternal>()
            {
                new ProjectNodeInternalStandart()
                {
                     Id = ProjectFixed.Id ,
                     Properties = ProjectFixed.Properties,
                     InstanceName = (projectLeafs.FirstOrDefault() as ProjectNodeInternalInstanced)?.InstanceName ?? "::nonono",
                     Nodes = ProjectFixed.Nodes == null ? null : (ProjectFixed.Nodes ?? [] ).OrderBy(x => x is ProjectNodeInternalTask).AsEnumerable()
                }
            };

            return projectRange.AsReadOnly();
        }

        /// <summary>
        /// Checks every IO configuration of every target leaf: channel ids must differ across its
        /// visible and hidden channels taken together, while the same id may appear in different
        /// configurations. The first duplicate throws.
        /// </summary>
        internal void CheckCorrectTarget()
        {
            foreach (TargetLeafAndTemlates leaf in Target?.TargetTree ?? [])
            {
                foreach (Cio_configuration IO_config in leaf.Leaf?.Component.IOConfiguration ?? [])
                {
                    List<int> AllIds = [];

                    foreach (ChannelData OneChil in IO_config.ChannelData ?? [])
                    {
                        int id = OneChil.Id;
                        if (AllIds.Contains(id))
                        {
                            throw new SourceGeneratorException(string.Format(Strings.HasDoubledChannalIndex, id, OneChil.Id, leaf.Leaf?.Component?.Name ?? "no name"));
                        }
                        AllIds.Add(id);
                    }

                    foreach (ChannelData OneChil in IO_config.HiddenChannelData ?? [])
                    {
                        int id = OneChil.Id;
                        if (AllIds.Contains(id))
                        {
                            throw new SourceGeneratorException(string.Format(Strings.HasDoubledChannalIndex, id, OneChil.Id, leaf.Leaf?.Component?.Name ?? "Component name unknown"));
                        }
                        AllIds.Add(id);
                    }
                }
            }
        }

        //main ////////////
        public IReadOnlyCollection<SourceFile> MakeSources(ReadOnlyCollection<ProjectNodeInternal> projectLeafs, IReadOnlyDictionary<string, string>? enviroment, CancellationToken token)
        {
            // Checks the project, visits it into a list of section dictionaries and turns that
            // list into files with SaveAllSources.
            ArgumentNullException.ThrowIfNull(projectLeafs);

            if (Target == null)
            {
                throw new WrongTargetException(Strings.GotTheNullTarget);
            }


            Logger?.Log(Strings.SourceGenStarts);

            var RangeAsList = SortNodesTasksGoTop(projectLeafs);
            ProjectNodeInternalInstanced? instancedRoot = RangeAsList.FirstOrDefault() as ProjectNodeInternalInstanced;
            IEnumerable<ProjectNodeInternalTask>? taskCollection = instancedRoot?.Nodes?.Where(x => x is ProjectNodeInternalTask)
                    .Select(x => x as ProjectNodeInternalTask);
            foreach (ProjectNodeInternalTask? oneTask in taskCollection ?? [])
            {
                // Within one task, an instance name used twice stops generation, naming the first
                // repeat.
                var repeatedInstances = (oneTask.Nodes?.Select(x => (x as ProjectNodeInternalInstanced)?.InstanceName ?? "").Where(x => !string.IsNullOrEmpty(x)) ?? []).Repeated() ?? [];

                if (repeatedInstances.Any())
                {
                    throw new SourceGeneratorException(string.Format(Strings.MultiCallOneProgFromOneTask, repeatedInstances.First(), oneTask?.InstanceName));
                }
            }

            //Making repeatet by programm instance instance from all task mash
            var instances_of_programs_from_tasks = new Dictionary<string, List<string?>>();

            // Records, for each program instance, every task that lists it; an instance listed by
            // two tasks stops generation with the tasks named.
            foreach (ProjectNodeInternalTask? taskNode in taskCollection ?? [])
            {
                foreach (ProjectNodeInternalProgramm OneProgrmNode in (taskNode?.Nodes ?? []).OfType<ProjectNodeInternalProgramm>())
                {
                    if (instances_of_programs_from_tasks.TryGetValue(OneProgrmNode.InstanceName, out List<string?>? val))
                    {
                        val?.Add(taskNode?.InstanceName ?? "");
                    }
                    else
                    {
                        instances_of_programs_from_tasks[OneProgrmNode.InstanceName] = [taskNode?.InstanceName ?? ""];
                    }
                }
            }

            //Check the multi-using the same instance of program at different tasks
            foreach (string programInstance in instances_of_programs_from_tasks.Keys)
            {
                if (instances_of_programs_from_tasks[programInstance].Count > 1)
                {
                    throw new SourceGeneratorException(string.Format(Strings.MultiCallOneProgFromManyTasks, programInstance, "'" + string.Join("','", (instances_of_programs_from_tasks[programInstance])) + "'"));
                }
            }

            // Repeated instance names anywhere in the original leaves also stop generation, all of
            // them listed.
            var faults_for_test_instance = VisitHelper.ProjectTreeToListOnInstances(projectLeafs).Repeated();
            if (faults_for_test_instance.Any())
            {
                throw new SourceGeneratorException(Strings.FoundDubledInstances + ":" + string.Join(",", faults_for_test_instance));
            }

            //programms of the root program tasks
            Dictionary<string, IEnumerable<ProjectNodeInternalProgramm>> programs_of_tasks = (projectLeafs.FirstOrDefault() as ProjectNodeInternalInstanced)?.Nodes?
                .Where(is_task => is_task is ProjectNodeInternalTask)
                .Select(task => task as ProjectNodeInternalTask)
                .Select(task => new KeyValuePair<string, IEnumerable<ProjectNodeInternalProgramm>>(
                    SourceGeneratorLeafVisitor.GetTaskName(task ?? throw new SourceGeneratorException("Never")),
                    task.Nodes?.Select(z => z as ProjectNodeInternalProgramm)?.Where(k => k != null)))
                .ToList()
                .ToDictionary(t => t.Key, t => t.Value) ?? [];

            // The map goes from task name to its program children; the default task name is
            // reserved for the root programs added next, so a task using it is rejected. Two tasks
            // with the same name make ToDictionary throw.
            if (programs_of_tasks.ContainsKey(SourceGeneratorLeafVisitor.DefaultTaskName))
            {
                throw new SourceGeneratorException(string.Format(Strings.DepricatedTaskName, SourceGeneratorLeafVisitor.DefaultTaskName));
            }

            // Programs placed directly under the root run in the default task.
            programs_of_tasks[SourceGeneratorLeafVisitor.DefaultTaskName] = (projectLeafs.FirstOrDefault() as ProjectNodeInternalInstanced)?.Nodes?.Where    //this is root program
                (x => x is ProjectNodeInternalProgramm)
                .Select((x) => x as ProjectNodeInternalProgramm);

            // SortNodesTasksGoTop is called again on the original leaves; the root it sees was
            // already filtered by the first call.
            var visitor = new SourceGeneratorLeafVisitor(SortNodesTasksGoTop(projectLeafs), Target, enviroment, programs_of_tasks.AsReadOnly(), token, Logger);

            int iteratorTask = 0;
            int iteratorProgramm = 0;
            // VisitAll walks the target and the sorted root with the visitor and returns the list
            // of section dictionaries that SaveAllSources expands; the counters are passed by
            // reference and start at 0.
            var visitedSections = new VisitHelper(token).VisitAll(Target ?? throw new WrongTargetException(Strings.GotTheNullTarget), RangeAsList.First(), visitor, [], false, ref iteratorTask, ref iteratorProgramm);

            Logger?.Log("Генерация файлов");
            return SaveAllSources(visitedSections, enviroment, token);
        }

        /// <summary>
        /// Matches %name% with letters, digits, underscores and parentheses; used for define names,
        /// leftover checks and deciding which component values need expansion.
        /// </summary>
        [GeneratedRegex("%[a-zA-Z0-9_\\(\\)]+%")]
        private static partial Regex RegExTagInPercent();

        //Target handle
        private static ProjectNodeInternal ProjectNodeToProjectNodeInternal(ProjectNodeContainer? sourceNode, ProjectNodeInternal? parent = null)
        {
            // Maps each public node type to its internal one; a null or unknown node throws, since
            // null falls through to the discard case.
            return sourceNode switch
            {
                ProjectNodeTask sourceTaskNode => new ProjectNodeInternalTask(sourceTaskNode, int.MaxValue, parent),
                ProjectNodeStandart sourceNodeStandart => new ProjectNodeInternalStandart(sourceNodeStandart, int.MaxValue, parent),
                ProjectNodePassiveComponent sourceNodeStandart => new ProjectNodeInternalStandartInstanceless(sourceNodeStandart, int.MaxValue, parent),
                ProjectNodeProgram sourceNodeProgramm => new ProjectNodeInternalProgramm(sourceNodeProgramm, int.MaxValue, parent),
                ProjectNodePOU sourceNodeFileSource => new ProjectNodeInternalFileSource(sourceNodeFileSource, int.MaxValue, parent),
                _ => throw new SourceGeneratorException(Strings.UnknowTypeOfProjectNode),
            };
        }

        /// <summary>
        /// Copies channel properties one level deep: sub-properties get no sub-properties of their
        /// own and no default value. Null input gives null.
        /// </summary>
        internal static IReadOnlyCollection<PropertyDataForOneChannel>? ProjectNodePropertiesToProjectNodeInternalProperties(IReadOnlyCollection<ChannelProperty>? Properties)
        {
            return Properties?.Select(OneProperty => new PropertyDataForOneChannel()
            {
                IdOfChannal = OneProperty.Id,
                Value = OneProperty.Value,
                SyncTask = OneProperty.SyncTask,
                DefaultValue = OneProperty.DefaultValue,
                BitNumber = OneProperty.BitNumber,
                ForcedAsInput = OneProperty.ForcedAsInput,
                SubProperties = OneProperty.SubProperties == null ? null : OneProperty.SubProperties?.Select(OneSubProperty => new PropertyDataForOneChannel()
                {
                    IdOfChannal = OneSubProperty.Id,
                    SyncTask = OneSubProperty.SyncTask,
                    Value = OneSubProperty.Value,
                    BitNumber = OneSubProperty.BitNumber,
                    ForcedAsInput = OneSubProperty.ForcedAsInput,
                    SubProperties = null,
                }).ToList()?.AsReadOnly(),
            })
                    .ToList()
                    .AsReadOnly();
        }

        //
        //Section where generated tree IS
        //

        public static ProjectNodeInternal? GetTargetTree(string prefix, TargetLeafAndTemlates? CurrentRoot, IEnumerable<TargetLeafAndTemlates>? TargetLeafsData, ref List<ProjectNodeContainer> projectLeafs, ref int iterator)
        {
            //tree wihtout subtree
            //First call inpossible with Isolated nonextistent null component        
            if (string.IsNullOrEmpty(prefix))
            {
                // The prefix must be non-empty; recursive calls pass "[type]:" with the connector
                // type.
                throw new SourceGeneratorException(Strings.UnknownRootNode);
            }

            // A missing root or target tree gives null.
            if (CurrentRoot == null)
            {
                return null;
            }

            if (TargetLeafsData == null)
            {
                return null;
            }

            //Берем из проекта - учавствуют ли они дальше в сборке (перельный признак), и устанавливаем по слотам и фиксам в целевое дерево объекты
            if (CurrentRoot.Leaf.Component.Connectors != null)
            {
                // A component with a connectors list gets children: var connectors take every
                // project leaf that can link to them, fix connectors and slots with a default
                // component take one project leaf or else build the default component.
                var returnChildrenList = new List<ProjectNodeInternal>();
                if (CurrentRoot.Leaf.Component.Connectors?.Any() == true)
                {
                    foreach (Connector Connector in CurrentRoot.Leaf.Component.Connectors)
                    {
                        // A var connector accepts any number of project leaves.
                        if (Connector.Type == "var")
                        {
                            //Поиск в проекте компонент и добавление их в корень + отрезание от остального проекта
                            List<ProjectNodeInternal>? ListInternalTmp = ImplementLeafsFromUserSubTree(CurrentRoot, Connector ?? throw new SourceGeneratorException(Strings.UndefinedConnectionGroup), TargetLeafsData, ref projectLeafs);
                            returnChildrenList.AddRange(ListInternalTmp ?? []);
                        }

                        // A slot without a default component id enters neither branch and adds no
                        // child.
                        if (Connector.Type == "fix" || (Connector.Type == "slot" && Connector.ConnectedByDefaultComponentID != null))
                        {
                            //Поиск компоненты по умолчанию и добавление его сразу в корень
                            TargetLeafAndTemlates? ConectedByDefaultComponentInserted = TargetServices.GetById(TargetLeafsData, Connector?.ConnectedByDefaultComponentID ?? "");

                            // A default id that names no target leaf stops generation.
                            if (!string.IsNullOrEmpty(Connector?.ConnectedByDefaultComponentID) && ConectedByDefaultComponentInserted == null)
                            {
                                throw new SourceGeneratorException(string.Format(Strings.UnknownDefaultComponent, Connector?.Id ?? "Unknown", CurrentRoot.Leaf.Component.Id));
                            }

                            if (ConectedByDefaultComponentInserted != null)
                            {
                                //ConnectorType.SLOT -----------------
                                //Вначале из проекта аналогично fix
                                List<ProjectNodeInternal>? NodesForAddToSlotOrFix = ImplementLeafsFromUserSubTree(CurrentRoot, Connector ?? throw new SourceGeneratorException(Strings.UndefinedConnectionGroup), TargetLeafsData, ref projectLeafs);

                                // Project leaves take precedence over the default; more than one
                                // on a fix or slot is ambiguous and throws.
                                if (NodesForAddToSlotOrFix?.Count > 0)
                                {
                                    ThrowIfMoreThenOne(CurrentRoot.Leaf.Component.DisplayName ?? "Unknown", Connector?.DisplayName ?? "\"Unknown\"", NodesForAddToSlotOrFix);
                                    returnChildrenList.AddRange(NodesForAddToSlotOrFix);
                                }
                                else
                                {
                                    // The counter is shared by reference, so instance suffixes
                                    // keep rising across the whole tree.
                                    ProjectNodeInternal? elseChild = GetTargetTree("[" + Connector?.Type + "]:", ConectedByDefaultComponentInserted, TargetLeafsData, ref projectLeafs, ref iterator);

                                    returnChildrenList.Add(elseChild ?? throw new SourceGeneratorException($"Не удается создать компоненты соедения [\"{Connector?.DisplayName ?? "Unknown"}\"] в родителе для {ConectedByDefaultComponentInserted?.Leaf.Component.DisplayName ?? "Unknown"}"));
                                }
                            }
                        }
                    }

                    // The suffix is consumed here even when a project node is used below instead
                    // of a new one.
                    string InstanceNameOverbuild = CurrentRoot.Leaf.Component.Name + "_" + (iterator++);

                    // When the project holds a node with this component's Id, the first such node
                    // is converted, given the collected children when it is an instanced node, and
                    // removed from the project leaves so no other connector links it again.
                    if (projectLeafs?.Where(x => x.Id == CurrentRoot.Leaf.Component.Id).Any() == true)
                    {
                        ProjectNodeContainer? userNode = projectLeafs?.Where(x => x.Id == CurrentRoot.Leaf.Component.Id)?.First();
                        userNode ??= new ProjectNodeStandart() { Id = "::nonono", InstanceName = "nononon" };
                        ProjectNodeInternal userNodeInternal = ProjectNodeToProjectNodeInternal(userNode, null);
                        (userNodeInternal as ProjectNodeInternalInstanced)?.SetNodes(returnChildrenList);
                        _ = projectLeafs?.Remove(userNode);
                        return userNodeInternal;
                    }
                    else
                    {
                        //v <= VISU source, Editor has no paht info! N
                        string? editor = CurrentRoot.Leaf.Component.Editor;
                        // An editor with at least two dots loses everything up to the first one,
                        // so a.programm_editor.plugin becomes programm_editor.plugin, while
                        // task_editor.plugin stays as it is.
                        int idx = editor.IndexOf('.');
                        if (idx != -1 && editor.IndexOf('.', idx + 1) != -1)
                        {
                            editor = editor[(idx + 1)..];
                        }
                        switch (editor)
                        {
                            // A program node takes no children, while task and other nodes take
                            // the collected ones.
                            case "programm_editor.plugin":
                                {
                                    var forreturn = new ProjectNodeInternalProgramm
                                    {
                                        Id = CurrentRoot.Leaf.Component.Id,
                                        InstanceName = InstanceNameOverbuild,
                                    };
                                    return forreturn;
                                }

                            case "task_editor.plugin":
                                {
                                    var forreturn = new ProjectNodeInternalTask
                                    {
                                        Id = CurrentRoot.Leaf.Component.Id,
                                        InstanceName = InstanceNameOverbuild,

                                        Nodes = [.. returnChildrenList],
                                    };

                                    return forreturn;
                                }

                            default:
                                {
                                    var forreturn = new ProjectNodeInternalStandart
                                    {
                                        Id = CurrentRoot.Leaf.Component.Id,
                                        InstanceName = InstanceNameOverbuild,
                                        Nodes = [.. returnChildrenList],
                                    };

                                    return forreturn;
                                }
                        }
                    }
                }
            }

            //Конец создания и выдача плоского компонента (не фиксы ми слоты)

            string InstanceName = CurrentRoot.Leaf.Component.Name + "_" + (iterator++);

            // A component with no connectors list becomes a leaf: the matching project node when
            // there is one, otherwise a new node named from the component and counter, chosen by
            // the same editor rule.
            if (projectLeafs?.Where(x => x.Id == CurrentRoot.Leaf.Component.Id).Any() == true)
            {
                ProjectNodeContainer? userNode = projectLeafs?.Where(x => x.Id == CurrentRoot.Leaf.Component.Id)?.First();
                userNode ??= new ProjectNodeStandart() { Id = "::nonono", InstanceName = "nononon" };
                ProjectNodeInternal userNodeInternal = ProjectNodeToProjectNodeInternal(userNode, null);
                _ = projectLeafs?.Remove(userNode);

                return userNodeInternal;
            }
            else
            {

                //v <= VISU source, Editor has no paht info! N
                string editor = CurrentRoot.Leaf.Component.Editor;
                int idx = editor.IndexOf('.');
                if (idx != -1 && editor.IndexOf('.', idx + 1) != -1)
                {
                    editor = editor[(idx + 1)..];
                }
                switch (editor)
                {
                    case "programm_editor.plugin":
                        {
                            var forreturn = new ProjectNodeInternalProgramm
                            {
                                Id = CurrentRoot.Leaf.Component.Id,
                                InstanceName = InstanceName,
                            };
                            return forreturn;
                        }

                    case "task_editor.plugin":
                        {
                            var forreturn = new ProjectNodeInternalTask
                            {
                                Id = CurrentRoot.Leaf.Component.Id,
                                InstanceName = InstanceName,
                                Nodes = [],
                            };

                            return forreturn;
                        }

                    default:
                        {
                            var forreturn = new ProjectNodeInternalStandart
                            {
                                Id = CurrentRoot.Leaf.Component.Id,
                                InstanceName = InstanceName,
                                Nodes = [],
                            };
                            return forreturn;
                        }
                }
            }

        }

        /// <summary>
        /// Throws when more than one node competes for one fix or slot, listing their instance
        /// names separated by commas.
        /// </summary>
        private static void ThrowIfMoreThenOne(string fromComponentName, string connectionName, List<ProjectNodeInternal> NodesForAddToSlotOrFix)
        {
            if (NodesForAddToSlotOrFix?.Count > 1)
            {
                string instsances = "";

                foreach (ProjectNodeInternal? OneInstance in NodesForAddToSlotOrFix ?? [])
                {
                    instsances += ((OneInstance as ProjectNodeInternalInstanced)?.InstanceName + ",");
                }

                // Drops the trailing comma.
                instsances = instsances[..^1];

                throw new SourceGeneratorException(string.Format(Strings.FoundAmbiguousConnections, fromComponentName, connectionName, instsances));
            }
        }

        //projectLiafs - project tree's data
        private static List<ProjectNodeInternal>? ImplementLeafsFromUserSubTree(TargetLeafAndTemlates CurrentRoot, Connector connector, IEnumerable<TargetLeafAndTemlates> TargetLeafsData, ref List<ProjectNodeContainer> projectLeafs)
        {
            //Проверка на вакантность слотов
            var RetProjectList = new List<ProjectNodeInternal>();
            // Each project leaf is checked for a direct link to this connector; otherwise the
            // target component that parents the leaf's VisuId is tried, and if it can link and
            // TakeLink returns a non-empty link, the leaf goes under an intermediate node. Linked
            // leaves leave the project list only after the loop, since removing them during the
            // enumeration would throw.
            var DeleteFromProjectList = new List<ProjectNodeContainer>();
            //Расставляем всех кто подключается к слотам в нашем компоненте
            foreach (ProjectNodeContainer? thenode in projectLeafs)
            {
                //Дочерний компонент может протянуть связь 
                if (TargetServices.CanDirectLink(CurrentRoot.Leaf.Component.Id, connector, thenode.Id, TargetLeafsData))
                {
                    // A leaf that links directly becomes a child of this connector as it is.
                    RetProjectList.Add(ProjectNodeToProjectNodeInternal(thenode));
                    DeleteFromProjectList.Add(thenode);
                }
                else
                {
                    //внучек может подключить через родителя
                    TargetLeafAndTemlates? BetweenComponent = TargetServices.GetParentByVisuID(TargetLeafsData, thenode.VisuId ?? "::nonono");
                    //offset создание промежуточного уровня 
                    if (BetweenComponent != null)
                    {
                        //берём кто отвечает 1000000_2_1, возвращает 1000000_2, чтобы проверить,  потомсу что они тоже могут проткунуть связь
                        if (TargetServices.CanDirectLink(CurrentRoot.Leaf.Component.Id, connector, BetweenComponent?.Leaf.Component.Id ?? "::nonono", TargetLeafsData) &&
                            TargetServices.TakeLink(CurrentRoot.Leaf.Component.Id, BetweenComponent?.Leaf.Component.Id ?? "::nonono", TargetLeafsData, out _, out _, out _) != "")
                        {
                            //даже если он есть мы добавим еще одного будет не определен при номере инстанса 1000000 ct version, for dxception
                            ProjectNodeInternal? existingBetweenNode = RetProjectList.Where(x => x.Id == BetweenComponent?.Leaf.Component.Id).FirstOrDefault();

                            // Leaves behind the same intermediate component share one node, found
                            // by Id among those already returned; a new one gets the component
                            // name with 1000000 appended and instance number 1000000.
                            ProjectNodeInternal? betweenNode = existingBetweenNode ?? new ProjectNodeInternalStandart
                            {
                                Id = BetweenComponent?.Leaf.Component.Id ?? "",
                                InstanceName = BetweenComponent?.Leaf.Component.Name + (1000000),
                                InstanceNumber = 1000000,
                                Nodes = [],
                            };

                            List<ProjectNodeInternal>? betweenNodeChildren = (betweenNode as ProjectNodeInternalInstanced)?.Nodes?.ToList();
                            if (!(betweenNodeChildren != null))
                            {
                                betweenNodeChildren = [];
                            }

                            betweenNodeChildren?.Add(ProjectNodeToProjectNodeInternal(thenode));

                            (betweenNode as ProjectNodeInternalInstanced)?.SetNodes(betweenNodeChildren != null ? betweenNodeChildren.AsEnumerable() : null);
                            // The intermediate node is added to the result only once.
                            if (!RetProjectList.Contains((betweenNode ?? new ProjectNodeInternalStandart
                            {
                                Id = "nono",
                                InstanceNumber = 1,
                                InstanceName = "",
                                Nodes = [],
                            })))
                            {
                                RetProjectList.Add((betweenNode ?? new ProjectNodeInternalStandart
                                {
                                    Id = "nono",
                                    InstanceNumber = int.MaxValue,
                                    InstanceName = "",
                                    Nodes = [],
                                }));
                            }

                            if ((betweenNode as ProjectNodeInternalInstanced)?.Nodes == null)
                            {
                                continue;
                            }

                            // Every child of the intermediate node gets it as parent.
                            foreach (ProjectNodeInternal OneNode in (betweenNode as ProjectNodeInternalInstanced)?.Nodes ?? [])
                            {
                                OneNode?.SetParent(betweenNode);
                            }

                            // The leaf is marked for removal only after it is placed; a leaf that
                            // finds no link stays for other connectors.
                            DeleteFromProjectList.Add(thenode);
                        }
                    }
                }
            }

            //Удаление того, что нам не нужно, чтобы не дублироваться с другими компонентами
            foreach (ProjectNodeContainer OneDeleting in DeleteFromProjectList)
            {
                // Removed leaves are no longer offered to other connectors, and any leaf still
                // left is reported by PrepareFullTreeBasedOnTarget.
                _ = projectLeafs.Remove(OneDeleting);
            }

            return RetProjectList;
        }

        /// <summary>
        /// Adds the node and, recursively, every descendant to Id2Nodes, grouped by Id in
        /// pre-order; a null Id is filed under "::nonono" and a null node adds nothing.
        /// </summary>
        private static void Tree2DictionaryId2Instance(ProjectNodeInternal? RootComponent, ref Dictionary<string, List<ProjectNodeInternal>> Id2Nodes)
        {
            if (RootComponent == null)
            {
                return;
            }

            if (Id2Nodes.TryGetValue(RootComponent?.Id ?? "::nonono", out List<ProjectNodeInternal>? v))
            {
                v.Add(RootComponent);
            }
            else
            {
                Id2Nodes[RootComponent?.Id ?? "::nonono"] = [RootComponent];
            }

            foreach (ProjectNodeInternal? OneChildComponent in (RootComponent as ProjectNodeInternalInstanced)?.Nodes ?? [])
            {
                Tree2DictionaryId2Instance(OneChildComponent, ref Id2Nodes);
            }

            return;
        }

        /// <summary>
        /// Builds the full tree from the first leaf TargetServices.GetByGroup returns for the PLC
        /// group, consuming project leaves as connectors claim them, removes from the
        /// id_POU_ARGEGATOR node the instances already placed under tasks, and throws when project
        /// leaves remain unlinked.
        /// </summary>
        public ProjectNodeInternal? PrepareFullTreeBasedOnTarget(IEnumerable<ProjectNodeContainer> projectLeafs)
        {
            int iterator = 0;

            // The counter starts at 0 on each call, so instance suffixes restart.
            TargetLeafAndTemlates rootComponent = TargetServices.GetByGroup(Target?.TargetTree, "PLC", false)?.First() ?? throw new SourceGeneratorException(Strings.UnknownRootComponent);
            List<ProjectNodeContainer> leafsToLink = projectLeafs.ToList() ?? [];

            // Connectors remove the leaves they claim from leafsToLink as the tree is built top
            // down.
            ProjectNodeInternalInstanced? fullTreeRoot = (GetTargetTree("[root]:", rootComponent, Target?.TargetTree, ref leafsToLink, ref iterator) as ProjectNodeInternalInstanced);
            //check not-unisted instances
            IEnumerable<string> InstancesOfProgramOrGVL2Remove = fullTreeRoot?.Nodes?.Where(x => x is ProjectNodeInternalTask).SelectMany(y => (y as ProjectNodeInternalInstanced)?.Nodes ?? []).Where(x => x is ProjectNodeInternalInstanced).Select(x => (x as ProjectNodeInternalInstanced)?.InstanceName ?? "") ?? [];

            //only keep default
            ProjectNodeInternal pousNode = fullTreeRoot?.Nodes?.FirstOrDefault(x => x.Id == "id_POU_ARGEGATOR") ?? new ProjectNodeInternalStandart()
            {
                InstanceName = "11"
            };

            (pousNode as ProjectNodeInternalInstanced)?.SetNodes((pousNode as ProjectNodeInternalInstanced)?.Nodes?.Where(OnePouAtPousList => !(InstancesOfProgramOrGVL2Remove.Contains((OnePouAtPousList as ProjectNodeInternalInstanced)?.InstanceName))));

            // Leftover leaves are nodes the target can't place; the instanced ones are named in
            // the error.
            if (leafsToLink.Count > 0)
            {
                string leafs = string.Join(", ", leafsToLink.Where(x => x is ProjectNodeContainerInstanced).Select(x => (x as ProjectNodeContainerInstanced)?.InstanceName).ToList());

                throw new SourceGeneratorException(string.Format(Strings.CantLinkNodes, leafs));
            }
            return fullTreeRoot;
        }

        // Вычленяет секции исходников
        [GeneratedRegex(@"\{\%((\[[^\]]+\])?|(\<[^\>]+\>)?)?(\w|\#|\.)+(\$)?(\@([AODPU]|(L([a-z_])+)))*((\[[^\]]+\])?|(\<[^\>]+\>)?)?\%\}")]
        public static partial Regex SectionRegexp();

        //Enums section

        internal enum CodeGenLinkType
        {
            [Description("input_var")]
            InputVariable = 0,
            [Description("output_var")]
            OutputVarible = 1,

            [Description("programm")]
            Programm = 2,
            [Description("task")]
            Task = 3,
            [Description("child")]
            Child = 4,
            [Description("Component")]
            Component = 5,
        }

        /// <summary>
        /// One linked variable, read from the JSON in the linkvars_input and linkvars_output
        /// sections; JsonPropertyName gives the JSON names, and required members must be present in
        /// the JSON.
        /// </summary>
        internal class VariableLinkInfo
        {
            /// <summary>
            /// Has no JsonPropertyName, so its JSON name is CioId; -1 means no IO configuration in
            /// TakeSectionThisLevelOrUpper.
            /// </summary>
            public required int CioId { get; init; }

            [JsonPropertyName("ChannelData")]
            public required ChannelData Channel_Data { get; init; }

            [JsonPropertyName("IdOfComponent")]
            public required string IdOfComponent { get; init; }

            [JsonPropertyName("InstanceId")]
            public required int InstanceId { get; init; }

            [JsonPropertyName("VarName")]
            public required string VarName { get; init; }

            [JsonPropertyName("instance_name")]
            public string? InstanceName { get; init; }

            /// <summary>
            /// Links are grouped by this task name, and only those of the task being expanded are
            /// used.
            /// </summary>
            [JsonPropertyName("FromTask")]
            public required string FromTaskName { get; init; }

            /// <summary>
            /// Null or -1 means no bit; otherwise the bit keys are searched first.
            /// </summary>
            [JsonPropertyName("BitNumber")]
            public int? Bitnumber { get; init; }

            /// <summary>
            /// When null, %index% takes the channel id instead.
            /// </summary>
            [JsonPropertyName("Index")]
            public int? Index { get; init; }

            [JsonPropertyName("ParentID")]
            public int? ParentID { get; init; }
        }

        //
        // Summary:
        //     Contains Template Section Def
        //
        // Remarks:
        //     Передается в CheckExtractSectionFromString     
        //     Выступает в роли предка каждой секции , которая будет найдена  - это не секция, а секция с экстрендетом, то есть с описанием
        //     Если null - значит у нас много не найденных секций и, возможно, ошибка в шаблоне
        //
        //         pos: 2
        //
        //         size => name.Length
        //
        //         has_split => True
        //
        //         is_unique => True
        //
        //         is_descandent => False
        //
        //         section_name => Test2
        //
        //         name => {%Test2%}
        //
        //         sections2values => {Length=1}
        //
        //         is_once => False
        internal struct AllSectionInfo
        {
            /// <summary>
            /// Instance name of task
            /// Works only with @TaskTreeIterator
            /// </summary>
            public string? atTask;

            /// <summary>
            /// Name of section as example:%% => name = ""
            /// </summary>
            public string name;

            ///declaration.others[А]  -- тут специальные символы  и расширения не могут быть, так как тульза их просто отбросит, они не схватятся за «этот» ключ из темплейта и не будут на него заменены, логика на паре [] «Символ для ключа» условно
            public string PrefixSeparator;
            /// <summary>
            /// Unescaped text of the closing bracket pair, or empty when the tag has none.
            /// </summary>
            public string PostfixSeparator;

            /// <summary>
            /// True for a square-bracket prefix, so the first element gets it too; false for an
            /// angle-bracket one, so it goes only between elements.
            /// </summary>
            public bool isNeedFirstPrefixSeparator;
            /// <summary>
            /// Same rule for the postfix after the last element.
            /// </summary>
            public bool isNeedLastPostfixSeparator;

            /// <summary>
            /// Get ONLY(may be zero!) one and last
            /// </summary>
            public bool is_once;

            /// <summary>
            ///  Get _all_ unique (this cab be Link or any)
            /// </summary>
            public bool is_unique;
            
            /// <summary>
            /// descentant mode tag
            /// </summary>
            public bool is_descent;

            /// <summary>
            /// Use copath for Link
            /// </summary>
            public bool has_path;

            /// <summary>
            /// Section name index in source
            /// </summary>
            public int pos;

            /// <summary>
            /// name of section size ("Test1".Length)
            /// </summary>
            public int size;

            public bool has_link;
            public CodeGenLinkType link;

            /// <summary>
            /// Set when the name contains '#'; sections2values then holds the parts as keys with
            /// empty values, and only its keys are read.
            /// </summary>
            public bool has_split;
            public Dictionary<string, string>? sections2values;
        }
    }
}
