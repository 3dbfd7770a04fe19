// Stand-in for the host program's shared helpers: logging to the console, string and
// collection helpers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => WriteError(null, exception);

        public static void WriteError(string text) => WriteError(text, null);

        public static void WriteError(string text, Exception exception) =>
            Console.Error.WriteLine($"ERROR {text}{(text != null && exception != null ? ": " : "")}{exception?.GetType().Name}{(exception != null ? " " : "")}{exception?.Message}");

        public static void WriteInfo(string text) => Console.Error.WriteLine($"INFO {text}");
    }
}

namespace Finkit.ManicTime.Shared
{
    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        public static readonly ReadOnlyDictionary<TKey, TValue> Empty = new(new Dictionary<TKey, TValue>());

        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    using Finkit.ManicTime.Shared;

    public static class StringHelper
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }

    public static class DictionaryHelper
    {
        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<T, TKey, TValue>(this IEnumerable<T> items,
            Func<T, TKey> key, Func<T, TValue> value) => new(items.ToDictionary(key, value));
    }
}
