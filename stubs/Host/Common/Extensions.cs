// Stand-in for the host application's extension methods on strings, objects and sequences.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QUADATO.Harness.Common.Extensions
{
    public static class StringExtension
    {
        public static string FormatMe(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }

    public static class ObjectExtension
    {
        public static IEnumerable<T> Enumerate<T>(this T obj)
        {
            yield return obj;
        }

        public static T AssertNotNull<T>(this T obj, string message) where T : class
        {
            if (obj == null)
            {
                throw new InvalidOperationException(message);
            }
            return obj;
        }

        public static string ToStringEx(this object obj)
        {
            return obj == null ? "null" : obj.ToString();
        }
    }

    public static class EnumerableExtension
    {
        public static void ForEach<T>(this IEnumerable<T> src, Action<T> action)
        {
            foreach (T item in src)
            {
                action(item);
            }
        }

        public static IEnumerable<T> BeforeEach<T>(this IEnumerable<T> src, Action<T> action)
        {
            foreach (T item in src)
            {
                action(item);
                yield return item;
            }
        }

        public static bool IsEmpty<T>(this IEnumerable<T> src)
        {
            return !src.Any();
        }

        public static IEnumerable<T> Skip<T>(this IEnumerable<T> src, int skipFirst, int skipLast)
        {
            var pending = new Queue<T>();
            foreach (T item in src.Skip(skipFirst))
            {
                pending.Enqueue(item);
                if (pending.Count > skipLast)
                {
                    yield return pending.Dequeue();
                }
            }
        }
    }
}
