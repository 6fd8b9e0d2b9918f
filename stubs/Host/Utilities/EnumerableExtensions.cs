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
    }
}
