/*
 * Turns one variable's value into per-byte hex entries for substitution into generated source. The
 * value is looked up by name, converted to bytes according to its type name and byte size, and
 * each byte becomes an entry "bytecode(i).Name" = "16#XX" with uppercase hex. One more entry,
 * "bytecode(*).Name", joins all the byte entries with commas. Unparsable or blank numeric values
 * become zero instead of failing, while an unknown name or an unsupported size throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SourceGenerator.PublicComponents.Exceptions;

namespace SourceGenerator.Domain.SourcesGen
{
    /// <summary>
    /// Utility class for processing byte code representation.
    /// </summary>
    internal static class ValueToByteCodesConvert
    {
        /// <summary>
        /// Compute elementary anonymus as bytecode(x).variable
        /// from ReplacingDictionary, SourceForPrefix
        /// in requested presentation view
        /// </summary>
        /// <param name="ReplacingDictionary">values of the variables.</param>
        /// <param name="SourceForPrefix">name of the variable.</param>
        /// <param name="inputType">type of the variable.</param>
        /// <param name="TypeSizeBytes">sizeof variable in bytes.</param>
        /// <returns>Anonymus Set of bytecode(x).[...]=16#hex, bytecode(*).[...]=16#bytecode(0).[SourceForPrefix],.....</returns>
        internal static Dictionary<string, string> MakeByteCode(IReadOnlyDictionary<string, string> ReplacingDictionary,
                                                                string SourceForPrefix,
                                                                string inputType,
                                                                uint TypeSizeBytes)
        {
            // The variable must already have a value in the map. Otherwise a
            // SourceGeneratorException is thrown before any conversion.
            if (!ReplacingDictionary.TryGetValue(SourceForPrefix, out string? value))
                throw new SourceGeneratorException(Properties.Strings.UnknownValueForCalcByteCode);

            // This also rejects a null type name, so it must run before inputType is compared to
            // "string".
            bool IsSigned = IsSignedType(inputType);
            byte[] input;
            var AlldictVariable = new Dictionary<string, string>();

            // Strings skip the size switch, so any TypeSizeBytes is accepted here. Exactly
            // TypeSizeBytes entries are made: shorter UTF-8 text is padded with "00", and longer
            // text is cut off at that length.
            if (inputType.Equals("string", StringComparison.CurrentCultureIgnoreCase))
            {
                input = Encoding.UTF8.GetBytes(value);
                for (int i = 0; i < TypeSizeBytes; i++)
                    AlldictVariable["bytecode(" + i + ")." + SourceForPrefix] = "16#" + ((i < input.Length) ? Convert.ToHexString(input, i, 1) : "00");
            }
            else
            {
                // Null or blank numeric input is treated as zero. Text that fails to parse,
                // including out-of-range values, also falls back to zero in each branch below.
                if (string.IsNullOrWhiteSpace(value)) value = "0";
                switch (TypeSizeBytes)
                {
                    case 1:
                        if (IsSigned)
                        {
                            if (!sbyte.TryParse(value, out sbyte sdt)) sdt = 0x00;
                            // The unchecked cast keeps the two's-complement bit pattern, so -1
                            // becomes 0xFF and is written as "16#FF".
                            input = new byte[] { unchecked((byte)sdt) };
                        }
                        else
                        {
                            if (!byte.TryParse(value, out byte bdt)) bdt = 0x00;
                            input = new byte[] { bdt };
                        }
                        AlldictVariable["bytecode(0)." + SourceForPrefix] = "16#" + Convert.ToHexString(input);
                        break;
                    case 2:
                        ushort udt = 0;
                        short dt = 0;

                        if (IsSigned)
                        {
                            if (!short.TryParse(value, out dt)) dt = 0x00;
                        }
                        else
                        {
                            if (!ushort.TryParse(value, out udt)) udt = 0x00;
                        }

                        // BitConverter returns bytes in platform order, which is little-endian on
                        // common hardware, so bytecode(0) is the low byte. For example, unsigned
                        // 258 gives 16#02 then 16#01.
                        input = IsSigned ? BitConverter.GetBytes(dt) : BitConverter.GetBytes(udt);

                        for (int i = 0; i < TypeSizeBytes; i++)
                            AlldictVariable["bytecode(" + i + ")." + SourceForPrefix] = "16#" + Convert.ToHexString(input, i, 1);
                        break;
                    case 4:
                        uint udt_4 = 0;
                        int dt_4 = 0;
                        float dt_rea32 = 0;
                        // Only the exact uppercase "REAL" takes the float path. Any other casing
                        // goes to the integer branch, where IsSigned is true.
                        if (inputType == "REAL")
                        {
                            CultureInfo currentci = CultureInfo.CurrentCulture;
                            // A value written with "." is rewritten to the decimal separator of the
                            // culture that parses it.
                            if (!float.TryParse(value.Replace(".", currentci.NumberFormat.NumberDecimalSeparator), out dt_rea32)) dt_rea32 = 0x00;
                            // The float is stored as its IEEE 754 bits. For example, 1.5 gives
                            // 0x3FC00000, emitted on little-endian hardware as
                            // 16#00,16#00,16#C0,16#3F.
                            input = BitConverter.GetBytes(dt_rea32);
                        }
                        else
                        {
                            if (IsSigned)
                            {
                                if (!int.TryParse(value, out dt_4)) dt_4 = 0x00;
                            }
                            else
                            {
                                if (!uint.TryParse(value, out udt_4)) udt_4 = 0x00;
                            }
                            input = IsSigned ? BitConverter.GetBytes(dt_4) : BitConverter.GetBytes(udt_4);
                        }

                        for (int i = 0; i < TypeSizeBytes; i++)
                            AlldictVariable["bytecode(" + i + ")." + SourceForPrefix] = "16#" + Convert.ToHexString(input, i, 1);
                        break;
                    case 8:
                        ulong udt_8 = 0;
                        long dt_8 = 0;
                        double dt_real64 = 0;
                        if (inputType == "LREAL")
                        {
                            CultureInfo currentci = CultureInfo.CurrentCulture;
                            // This applies the same "." rewriting as REAL, because double.TryParse
                            // uses the current culture's separator.
                            if (!double.TryParse(value.Replace(".", currentci.NumberFormat.NumberDecimalSeparator), out dt_real64)) dt_real64 = 0x00;
                            input = BitConverter.GetBytes(dt_real64);
                        }
                        else
                        {
                            if (IsSigned)
                            {
                                if (!long.TryParse(value, out dt_8)) dt_8 = 0x00;
                            }
                            else
                            {
                                if (!ulong.TryParse(value, out udt_8)) udt_8 = 0x00;
                            }
                            input = IsSigned ? BitConverter.GetBytes(dt_8) : BitConverter.GetBytes(udt_8);
                        }

                        for (int i = 0; i < TypeSizeBytes; i++)
                            AlldictVariable["bytecode(" + i + ")." + SourceForPrefix] = "16#" + Convert.ToHexString(input, i, 1);
                        break;
                    // Any size other than 1, 2, 4 or 8, including zero, throws for non-string
                    // types.
                    default:
                        throw new SourceGeneratorException(Properties.Strings.UnknownTypeOfVariable);
                }
            }
            var str = "";
            foreach (var a in AlldictVariable.Values) str += a + ",";
            // Cutting the last character removes the trailing comma. This assumes at least one
            // byte entry was added. For unsigned 258 the result is "16#02,16#01".
            str = str[..(str.Length - 1)];
            // The joined entry is added after the loop, so its own value is not part of the join.
            AlldictVariable["bytecode(*)." + SourceForPrefix] = str;
            return AlldictVariable;
        }

        /// <summary>
        /// Matching is case-insensitive. The float names "real" and "lreal" count as signed, and
        /// every name not listed, such as "string", counts as unsigned.
        /// </summary>
        static bool IsSignedType(string inputType)
        {

            if (inputType == null) throw new Exception(Properties.Strings.UnknownChannalTypeOrTypeSize);

            return inputType.ToLowerInvariant() switch
            {
                "sint" => true,
                "int" => true,
                "dint" => true,
                "real" => true,
                "lint" => true,
                "lreal" => true,
                _ => false,
            };
        }
    }
}
