/*
 * Returns an enum value's DescriptionAttribute text, or its ToString name when the matching field
 * has no such attribute.
 */
using System.ComponentModel;

namespace SourceGenerator.Infrastructure
{
#pragma warning disable CA1050
    internal static class EnumExtensions
    {
        public static string ToDescription(this Enum value)
        {
            var da = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

            return da.Length > 0 ? da[0].Description : value.ToString();
        }
    }
#pragma warning restore CA1050
}
