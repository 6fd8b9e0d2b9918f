// Stand-in for the host application's collection helpers (Zenlelio.Micro.Utilities).
using System.Collections.Generic;

namespace Zenlelio.Micro.Utilities
{
    public static class CollectionExtensions
    {
        public static void AddEnumerable<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
