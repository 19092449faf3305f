using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// One node of a tree built by GenericHelpers.GenerateTree: the item and the nodes under it.
    /// </summary>
    public class TreeItem<T>
    {
        public T Item { get; set; }
        public IEnumerable<TreeItem<T>> Children { get; set; }
    }
}
