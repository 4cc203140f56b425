using System;
using System.ComponentModel;
using System.Reflection;

namespace SourceGenerator.Infrastructure
{
#pragma warning disable CA1050
    internal static class EnumReflection
    {
        /// <summary>
        /// Converts description to enum item of defined type.
        /// </summary>
        /// <typeparam name="TEnum">The type of the enum.</typeparam>
        /// <param name="description">The description of the enum to get.</param>
        /// <param name="ignoreCase">Ignore the case of the enum item's description.</param>
        /// <returns>The enum with the given description (if found).</returns>
        /// <exception cref="System.ArgumentException">If the enum could not be found.</exception>
        public static TEnum GetEnumByDescription<TEnum>(string description, bool ignoreCase = false) where TEnum : Enum
        {
            // GetFields also returns the value__ field, but it has no DescriptionAttribute and is
            // skipped.
            FieldInfo[] fieldInfos = typeof(TEnum).GetFields();

            foreach (FieldInfo fi in fieldInfos)
            {
                Attribute? attribute = Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
                DescriptionAttribute? attr = attribute as DescriptionAttribute;

                if (attr != null)
                {
                    // The first field in declaration order whose description matches wins, so
                    // duplicate descriptions resolve to the earliest member.
                    if (string.Equals(attr.Description, description, ignoreCase
                        ? StringComparison.InvariantCultureIgnoreCase
                        : StringComparison.InvariantCulture))
                    {
                        // Enum fields are static, so the value is read with a null instance.
                        return (TEnum)fi.GetValue(null)!;
                    }
                }
            }

            throw new ArgumentException("Enum item with description \"" + description + "\" could not be found", nameof(description));
        }

        /// <summary>
        /// Returns true if the enum with the given description (if found) exists.
        /// Output parameter result is populated with the enum.
        /// </summary>
        /// <typeparam name="TEnum">The type of the enum.</typeparam>
        /// <param name="description">The description of the enum to get.</param>
        /// <param name="ignoreCase">Ignore the case of the enum item's description.</param>
        /// <param name="result">The result.</param>
        /// <returns>True if found.</returns>
        public static bool TryGetEnumByDescription<TEnum>(string description, bool ignoreCase, out TEnum result) where TEnum : Enum
        {
            // Built on the throwing lookup, so a miss costs one caught ArgumentException.
            try
            {
                result = GetEnumByDescription<TEnum>(description, ignoreCase);

                return true;
            }
            catch (ArgumentException)
            {
                // On a miss, result is the enum's zero value, which may not be a declared member.
                result = default;
                return false;
            }
        }

        /// <summary>
        /// Returns true if the enum with the given description (if found) exists.
        /// Output parameter result is populated with the enum.
        /// </summary>
        /// <typeparam name="TEnum">The type of the enum.</typeparam>
        /// <param name="description">The description of the enum to get.</param>
        /// <param name="result">The result.</param>
        /// <returns>True if found.</returns>
        public static bool TryGetEnumByDescription<TEnum>(string description, out TEnum result) where TEnum : Enum
        {
            return TryGetEnumByDescription(description, false, out result);
        }
    }
#pragma warning restore CA1050
}
