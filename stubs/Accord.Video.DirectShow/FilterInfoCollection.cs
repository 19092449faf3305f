// Stand-in for Accord.Video.DirectShow: the DirectShow device enumeration the program calls.
// No DirectShow stack is reached here, so every category lists no devices (no camera found).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Accord.Video.DirectShow
{
    /// <summary>
    /// The devices of one DirectShow filter category.
    /// </summary>
    public class FilterInfoCollection : IEnumerable<FilterInfo>
    {
        private readonly List<FilterInfo> _filters = new List<FilterInfo>();

        public FilterInfoCollection(Guid category)
        {
        }

        public int Count
        {
            get { return _filters.Count; }
        }

        public FilterInfo this[int index]
        {
            get { return _filters[index]; }
        }

        public IEnumerator<FilterInfo> GetEnumerator()
        {
            return _filters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One DirectShow device.
    /// </summary>
    public class FilterInfo
    {
        public string Name { get; private set; }
    }

    /// <summary>
    /// DirectShow filter categories.
    /// </summary>
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }
}
