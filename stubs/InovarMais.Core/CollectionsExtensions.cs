// Stand-in for InovarMais.Core (the maker's library, not served as a package): the collection
// helper IsIn from InovarMais.Core.Extensions.Collections.

using System.Collections.Generic;

namespace InovarMais.Core.Extensions.Collections
{
    public static class CollectionsExtensions
    {
        /// <summary>
        /// True when value equals one of values (default equality comparer), as in
        /// tipo.IsIn("FA", "FR"). A null or empty list gives false.
        /// </summary>
        public static bool IsIn<T>(this T value, params T[] values)
        {
            if (values == null)
            {
                return false;
            }
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            foreach (T candidate in values)
            {
                if (comparer.Equals(value, candidate))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
