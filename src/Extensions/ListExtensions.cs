/*
 * LINQ helpers that pair each element with its zero-based position, and a Task SelectMany that
 * lets two dependent async steps be written as a query expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace solbeto.Extensions
{
    public static class ListExtensions
    {
        public static IEnumerable<(T item, int index)> WithIndex<T>(this IEnumerable<T> source)
        {
            return source.Select((item, index) => (item, index));
        }

        public static async Task<TResult> SelectMany<T1, T2, TResult>(this Task<T1> task1, Func<T1, Task<T2>> taskSelector, Func<T1, T2, TResult> resultSelector)
        {
            var task2 = taskSelector(await task1);
            // task1 has already completed here, so awaiting it again returns the same result
            // without running it again.
            return resultSelector(await task1, await task2);
        }
    }
}
