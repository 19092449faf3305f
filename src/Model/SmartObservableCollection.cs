using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace solbeto.Model
{
    /// <summary>
    /// ObservableCollection that replaces or extends its contents in one go and raises a single
    /// Reset instead of one event per item.
    /// </summary>
    public class SmartObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Replaces the contents with items.
        /// </summary>
        public void ClearAddRange(IEnumerable<T> items)
        {
            ReplaceAll(items?.ToList() ?? new List<T>());
        }

        /// <summary>
        /// When the current contents are the start of items (compared with isSame), only the rest is
        /// appended; otherwise the contents are replaced.
        /// </summary>
        public void AppendOrClearAddRange(IEnumerable<T> items, Func<T, T, bool> isSame)
        {
            List<T> list = items?.ToList() ?? new List<T>();
            if (Count > 0 && Count <= list.Count && StartsWith(list, isSame))
                AppendAll(list.Skip(Count).ToList());
            else
                ReplaceAll(list);
        }

        /// <summary>
        /// Replaces the contents with items ordered by the property named sortKey (kept as given when
        /// T has no such property) and cut to limit items (-1 keeps all).
        /// </summary>
        public void ClearAddSortRange(IEnumerable<T> items, string sortKey, int limit)
        {
            ReplaceAll(SortAndLimit(items, sortKey, limit));
        }

        /// <summary>
        /// Sorted and limited like ClearAddSortRange; appends only the new tail when the current
        /// contents are its start, otherwise replaces the contents.
        /// </summary>
        public void AppendOrClearAddSortRange(IEnumerable<T> items, string sortKey, int limit, Func<T, T, bool> isSame)
        {
            List<T> list = SortAndLimit(items, sortKey, limit);
            if (Count > 0 && Count <= list.Count && StartsWith(list, isSame))
                AppendAll(list.Skip(Count).ToList());
            else
                ReplaceAll(list);
        }

        private bool StartsWith(List<T> list, Func<T, T, bool> isSame)
        {
            for (int i = 0; i < Count; i++)
            {
                if (!(isSame?.Invoke(Items[i], list[i]) ?? Equals(Items[i], list[i])))
                    return false;
            }
            return true;
        }

        private static List<T> SortAndLimit(IEnumerable<T> items, string sortKey, int limit)
        {
            IEnumerable<T> source = items ?? Enumerable.Empty<T>();
            PropertyInfo key = string.IsNullOrEmpty(sortKey) ? null : typeof(T).GetProperty(sortKey, BindingFlags.Public | BindingFlags.Instance);
            if (key != null)
                source = source.OrderBy(i => i == null ? null : key.GetValue(i));
            if (limit != -1)
                source = source.Take(Math.Max(0, limit));
            return source.ToList();
        }

        private void ReplaceAll(List<T> list)
        {
            CheckReentrancy();
            Items.Clear();
            foreach (T item in list)
                Items.Add(item);
            RaiseReset();
        }

        private void AppendAll(List<T> list)
        {
            if (list.Count == 0) return;
            CheckReentrancy();
            foreach (T item in list)
                Items.Add(item);
            RaiseReset();
        }

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
