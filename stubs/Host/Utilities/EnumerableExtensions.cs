// Stand-in for the host application's collection helpers (Zenlelio.Micro.Utilities).
using System.Collections.Generic;

namespace Zenlelio.Micro.Utilities
{
    public static class EnumerableExtensions
    {
        public static T FirstOrDefault<T>(this IEnumerable<T> source, T defaultValue)
        {
            foreach (var item in source)
            {
                return item;
            }

            return defaultValue;
        }

        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> source)
            where T : class
        {
            foreach (var item in source)
            {
                if (item != null)
                {
                    yield return item;
                }
            }
        }
    }
}
