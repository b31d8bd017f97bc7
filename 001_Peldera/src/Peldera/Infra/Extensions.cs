/*
 * Small helpers over tasks, sequences and strings; the null-checking ones accept a null receiver
 * because extension methods are static calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.Infra
{
    public static class Extensions
    {
        /// <summary>
        /// Blocks until the task ends and rethrows its own exception, not an AggregateException.
        /// </summary>
        public static void Await(this Task task) => task.GetAwaiter().GetResult();

        /// <summary>
        /// Any() stops at the first element, so a long or unbounded sequence is not walked to its
        /// end.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection) => collection == null || !collection.Any();

        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> collection) => collection ?? Enumerable.Empty<T>();

        public static bool IsNullOrWhitespace(this string value) => string.IsNullOrWhiteSpace(value);

        public static bool EqualsIgnoreCase(this string value, string other) =>
            string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }
}
