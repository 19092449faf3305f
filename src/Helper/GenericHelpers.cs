using solbeto.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace solbeto.Helper
{
    public static class GenericHelpers
    {
        /// <summary>
        /// Builds a tree by matching each item's parent id to another item's id. Items whose parent
        /// id matches no item (null, empty or unknown) are the roots.
        /// </summary>
        public static IEnumerable<TreeItem<T>> GenerateTree<T, K>(IEnumerable<T> collection, Func<T, K> idSelector, Func<T, K> parentIdSelector)
        {
            List<T> items = collection?.ToList() ?? new List<T>();
            HashSet<K> ids = new HashSet<K>(items.Select(idSelector).Where(id => id != null));
            ILookup<K, T> byParent = items.Where(i => parentIdSelector(i) != null && ids.Contains(parentIdSelector(i))).ToLookup(parentIdSelector);
            return items.Where(i => parentIdSelector(i) == null || !ids.Contains(parentIdSelector(i)))
                        .Select(i => BuildNode(i, idSelector, byParent, new HashSet<K>()))
                        .ToList();
        }

        private static TreeItem<T> BuildNode<T, K>(T item, Func<T, K> idSelector, ILookup<K, T> byParent, HashSet<K> path)
        {
            K id = idSelector(item);
            List<TreeItem<T>> children = new List<TreeItem<T>>();
            if (id != null && path.Add(id))
            {
                foreach (T child in byParent[id])
                    children.Add(BuildNode(child, idSelector, byParent, path));
                path.Remove(id);
            }
            return new TreeItem<T> { Item = item, Children = children };
        }
    }
}
