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

namespace Finkit.ManicTime.Shared.Helpers
{
    using System.Collections.ObjectModel;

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

namespace Finkit.ManicTime.Shared
{
    /// <summary>Keeps at most capacity values, each for lifetime; the least recently used goes first.</summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int capacity;
        private readonly TimeSpan lifetime;
        private readonly LinkedList<(TKey key, TValue value, DateTime stored)> order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey key, TValue value, DateTime stored)>> nodes = new();

        public LruCache(int capacity, TimeSpan lifetime)
        {
            this.capacity = capacity;
            this.lifetime = lifetime;
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (!nodes.TryGetValue(key, out var node))
                return default;
            order.Remove(node);
            if (DateTime.UtcNow - node.Value.stored > lifetime)
            {
                nodes.Remove(key);
                return default;
            }
            order.AddFirst(node);
            return node.Value.value;
        }

        public void Set(TKey key, TValue value)
        {
            if (nodes.Remove(key, out var old))
                order.Remove(old);
            nodes[key] = order.AddFirst((key, value, DateTime.UtcNow));
            if (nodes.Count > capacity)
            {
                nodes.Remove(order.Last!.Value.key);
                order.RemoveLast();
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs the action again, up to three times in all, while it fails with an IOException.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (attempt < 3)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
    }
}
