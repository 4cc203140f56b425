using System.Collections.Generic;

namespace SourceGenerator.Infrastructure
{
    /// <summary>
    /// Extension for enumerables returns values duplicatated on enumeration
    /// </summary>
    /// <remarks>
    /// Keep in mind that if there are, for example, three equal values, this function returns in last two values in enumeration 
    /// </remarks>
    internal static class RepeatedExtension
    {
        /// <summary>
        /// Yields a value each time it is seen again after the first, so "a","a","a" yields "a"
        /// twice; a null source yields nothing. The count is only used as a seen marker.
        /// </summary>
        public static IEnumerable<string> Repeated(this IEnumerable<string> source)
        {
            Dictionary<string, int> CountInstances = [];
            foreach (string OneString in source ?? [])
            {
                if (!CountInstances.TryGetValue(OneString, out int CountInstance))
                {
                    CountInstances.Add(OneString, 1);
                    continue;
                }
                else
                {
                    CountInstances[OneString] = CountInstance + 1;
                    yield return OneString;
                }
            }
        }
    }
}
