// Stand-in for the host application's collection and tree helpers (Zenlelio.Micro.Utilities).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Zenlelio.Micro.Utilities
{
    /// <summary>
    /// An observable collection; the host's holds its listeners weakly, which this one does not.
    /// </summary>
    public partial class WeakObservableCollection<T> : ObservableCollection<T>
    {
    }

    /// <summary>
    /// Walks a tree whose nodes are the collections of their children, depth first, each node
    /// before its children.
    /// </summary>
    public static partial class TreeExtensions
    {
        public static IEnumerable<T> Descendants<T>(this T node)
            where T : IEnumerable<T>
        {
            foreach (var child in node)
            {
                yield return child;
                foreach (var descendant in child.Descendants())
                {
                    yield return descendant;
                }
            }
        }

        public static IEnumerable<T> DescendantsAndSelf<T>(this T node)
            where T : IEnumerable<T>
        {
            yield return node;
            foreach (var descendant in node.Descendants())
            {
                yield return descendant;
            }
        }
    }

    public static partial class PropertyConverter
    {
        public static string GetInvariantStringFromInt32(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public partial class DataEventArgs<T> : EventArgs
    {
        public T Data { get; }
    }
}
