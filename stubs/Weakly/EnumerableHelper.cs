// Stand-in for Weakly: EnumerableHelper.ForEach, runs an action on each item of a sequence.
using System;
using System.Collections.Generic;

namespace Weakly
{
    public static class EnumerableHelper
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
