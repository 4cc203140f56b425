/*
 * Works out the byte size of IEC 61131 variable types. GetIEC61131_Sizeof looks up elementary
 * names in a fixed table and sizes pointer and ref_to types as 8 bytes. Any other name goes to
 * GetVarType, which uses the Sprache parsers below to recognise "array [a..b] of T" or a plain
 * identifier. An array's size is the element size, found by a recursive lookup, times the element
 * count. An explicit size overrides all of this.
 */
using Sprache;
using SourceGenerator.Properties;
using SourceGenerator.PublicComponents.Exceptions;

namespace SourceGenerator.Domain.SourcesGen;

internal static class IEC61131_Info
{
    /// <summary>
    /// A letter followed by any run of letters, digits and underscores. Parse reads only this
    /// leading identifier and does not check any text after it.
    /// </summary>
    private static readonly Parser<string> identifier =
        from first in Parse.Letter.Once().Text()
        from rest in Parse.LetterOrDigit.XOr(Parse.Char('_')).Many().Text()
        select first + rest;

    /// <summary>
    /// Matches "array [ start .. end ] of Elem", with optional whitespace around each token, and
    /// yields (matched, element type, start text, end text). The bounds stay raw strings until
    /// GetVarType converts them.
    /// </summary>
    private static readonly Parser<Tuple<bool, string, string, string>> array_declare =
        from adr in Parse.String("array").Token().Text()
        from openDelim in Parse.Char('[').Token()
        from startIndex in Parse.Digit.Many().Token().Text().Or(identifier)
        from btw in Parse.String("..").Token().Text()
        from endIndex in Parse.Digit.Many().Token().Text().Or(identifier)
        from closeDelim in Parse.Char(']').Token()
        from ofDelim in Parse.String("of").Token().Text()
        from id in identifier
        select new Tuple<bool, string, string, string>(adr.Length > 0, id, startIndex, endIndex);

    /// <summary>
    /// Returns (isArray, first index, last index, type name). For example, "array[1..10] of real"
    /// gives (true, 1, 10, "real"). Bounds that are not integers, or where first &gt; last, raise
    /// WrongArrayIndex, and the ParseException handler does not catch that.
    /// </summary>
    public static Tuple<bool, int, int, string> GetVarType(string VarType)
    {
        try
        {
            var t = array_declare.Parse(VarType);
            if (t.Item1)
            {
                if (Int32.TryParse(t.Item3, out int first_index) && Int32.TryParse(t.Item4, out int second_index) && first_index <= second_index)
                    return Tuple.Create(true, first_index, second_index, t.Item2);
                throw new SourceGeneratorException(Strings.WrongArrayIndex);
            }
        }
        catch (ParseException)
        {
        }

        // Reached when the input is not an array declaration. The result is (false, -1, -1, name),
        // and text that does not begin with a letter makes this parse throw ParseException to the
        // caller.
        var id = identifier.Parse(VarType);
        bool is_array = false;
        int startIndex = -1, end_index = -1;
        string varType = id;
        if (id == null)
            throw new SourceGeneratorException(string.Format(Strings.UnknownTypeOfVariable, id ?? ""));

        return Tuple.Create(is_array, startIndex, end_index, varType);
    }

    /// <summary>
    /// Returns (isArray, size in bytes, type name, first index, last index), and scalars carry -1
    /// and 1 as the index pair. A null type is accepted only together with an explicit size. That
    /// size is used as given, even when the type names an array.
    /// </summary>
    internal static Tuple<bool, uint, string, int, int> GetIEC61131_Sizeof(string type, int? type_size)
    {
        if (type == null && type_size == null)
            throw new SourceGeneratorException(Strings.UnknownChannalTypeOrTypeSize);

        // The switch compares a lower-cased name, so "INT" and "int" both give 2 bytes, and the
        // name returned is lower-cased as well.
        if (type_size == null)
            switch ((type ?? "").ToLowerInvariant())
            {
                case "bool":
                    return Tuple.Create(false, (uint)1, (type ?? "").ToLower(), -1, 1);
                case "byte":
                    return Tuple.Create(false, (uint)1, (type ?? "").ToLower(), -1, 1);
                case "sint":
                    return Tuple.Create(false, (uint)1, (type ?? "").ToLower(), -1, 1);
                case "usint":
                    return Tuple.Create(false, (uint)1, (type ?? "").ToLower(), -1, 1);
                case "word":
                    return Tuple.Create(false, (uint)2, (type ?? "").ToLower(), -1, 1);
                case "int":
                    return Tuple.Create(false, (uint)2, (type ?? "").ToLower(), -1, 1);
                case "uint":
                    return Tuple.Create(false, (uint)2, (type ?? "").ToLower(), -1, 1);
                case "time":
                case "tod":
                case "time_of_day":
                    return Tuple.Create(false, (uint)8, (type ?? "").ToLower(), -1, 1);
                case "date":
                    return Tuple.Create(false, (uint)8, (type ?? "").ToLower(), -1, 1);
                case "dt":
                case "date_and_time":
                    return Tuple.Create(false, (uint)8, (type ?? "").ToLower(), -1, 1);
                case "dword":
                    return Tuple.Create(false, (uint)4, (type ?? "").ToLower(), -1, 1);
                case "dint":
                case "enum":
                    return Tuple.Create(false, (uint)4, (type ?? "").ToLower(), -1, 1);
                case "udint":
                    return Tuple.Create(false, (uint)4, (type ?? "").ToLower(), -1, 1);
                case "real":
                    return Tuple.Create(false, (uint)4, (type ?? "").ToLower(), -1, 1);
                case "lword":
                    return Tuple.Create(false, (uint)8, (type ?? "").ToLower(), -1, 1);
                case "lint":
                    return Tuple.Create(false, (uint)8, (type ?? "").ToLower(), -1, 1);
                case "ulint":
                    return Tuple.Create(false, (uint)8, (type ?? "").ToLower(), -1, 1);
                case "lreal":
                    return Tuple.Create(false, (uint)8, (type ?? "").ToLower(), -1, 1);
                case "ltod":
                case "ldate":
                case "ltime":
                case "ldt":
                case "ldate_and_time":
                case "ltime_of_day":
                    return Tuple.Create(false, (uint)8, (type ?? "").ToLower(), -1, 1);
                case "string":
                    return Tuple.Create(false, (uint)80, (type ?? "").ToLower(), -1, 1);
                case "wstring":
                    return Tuple.Create(false, (uint)160, (type ?? "").ToLower(), -1, 1);
                default:
                    // Names beginning with pointer or ref_to, in any letter case, are sized as 8
                    // bytes before any parsing is tried.
                    if ((type ?? "").StartsWith("pointer", StringComparison.CurrentCultureIgnoreCase) || (type ?? "").StartsWith("ref_to", StringComparison.CurrentCultureIgnoreCase))
                        return Tuple.Create(false, (uint)8, (type ?? "").ToLower(), -1, 1);
                    var declaredType = GetVarType(type ?? throw new SourceGeneratorException(Strings.UnexpectedNullForTypeInChannal));
                    if (!declaredType.Item1)
                        return Tuple.Create(false, (uint)4, (type ?? "").ToLower(), -1, 1); //not a struct or array. Something that we can't understand
                    // "array[0..9] of int" parses to (true, 0, 9, "int"), and the recursive lookup
                    // of "int" gives 2. The size is 2 * (1 + 9 - 0) = 20, returned as (true, 20,
                    // "int", 0, 9). An element type that is not in the table counts 4 bytes per
                    // element.
                    return Tuple.Create(true, (uint)(GetIEC61131_Sizeof(declaredType.Item4, null).Item2 * (1 + declaredType.Item3 - declaredType.Item2)), declaredType.Item4, declaredType.Item2, declaredType.Item3);
            }
        // A given size is taken as it is, for a scalar of the given type.
        return Tuple.Create(false, (uint)type_size, (type ?? "").ToLower(), -1, 1);
    }

}
