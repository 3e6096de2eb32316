/*
 * Extension helpers for dictionaries, collections and enumerables, such as default-value lookups,
 * bulk add and remove, minimum-by-key and random picks.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace Engine {
namespace Utilities {
    public static class Extensions {
        /// <summary>
        /// Does a ContainsKey check then an index, so a missing key returns default(TValue): null
        /// for references, 0 for numbers.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) {
            if (dictionary.ContainsKey(key))
                return dictionary[key];
            else
                return default(TValue);
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue) {
            if (dictionary.ContainsKey(key))
                return dictionary[key];
            else
                return defaultValue;
        }

        /// <summary>
        /// A null source is ignored. Existing keys in the target are overwritten.
        /// </summary>
        public static void SetFrom<TKey, TValue>(this IDictionary<TKey, TValue> to, IDictionary<TKey, TValue> from) {
            if (from == null)
                return;
            
            foreach (var pair in from)
                to[pair.Key] = pair.Value;
        }

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> newItems) {
            foreach (var item in newItems)
                collection.Add(item);
        }

        /// <summary>
        /// Uses the indexer rather than Add, so duplicate keys do not throw and the last value
        /// wins.
        /// </summary>
        public static void AddRange<K, V>(this Dictionary<K, V> collection, IEnumerable<KeyValuePair<K, V>> newItems) {
            foreach (var item in newItems)
                collection[item.Key] = item.Value;
        }

        /// <summary>
        /// Each item is removed once per occurrence in removeItems, and items not present are
        /// skipped silently.
        /// </summary>
        public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> removeItems) {
            foreach (var item in removeItems)
                collection.Remove(item);
        }

        public static IEnumerable<T> ToSingleEnumerable<T>(this T item) {
            yield return item;
        }

        public static bool None<T>(this IEnumerable<T> collection) {
            return !collection.Any();
        }

        public static bool None<T>(this IEnumerable<T> collection, Func<T, bool> predicate) {
            return !collection.Any(predicate);
        }

        /// <summary>
        /// Folds from null and keeps the current best when the next value is greater or equal, so
        /// ties keep the earliest item. An empty sequence returns null. Example: values 3, 1, 1
        /// give the second item.
        /// </summary>
        public static T MinItem<T>(this IEnumerable<T> collection, Func<T, int> valueFunc) where T : class {
            return collection.Aggregate<T, T>(null, (best, other) => {
                if (best != null && valueFunc(other) >= valueFunc(best))
                    return best;
                else
                    return other;
            });
        }
        
        public static T MinItem<T>(this IEnumerable<T> collection, Func<T, float> valueFunc) where T : class {
            return collection.Aggregate<T, T>(null, (best, other) => {
                if (best != null && valueFunc(other) >= valueFunc(best))
                    return best;
                else
                    return other;
            });
        }

        /// <summary>
        /// Same fold with a nullable accumulator. An empty sequence returns default(T), which
        /// cannot be told apart from a real default element.
        /// </summary>
        public static T MinItem<T>(this IEnumerable<T> collection, Func<T?, int> valueFunc) where T : struct {
            return collection.Aggregate<T, T?>(null, (best, other) => {
                if (best != null && valueFunc(other) >= valueFunc(best))
                    return best;
                else
                    return other;
            }) ?? default(T);
        }
        
        public static void ForEach<K, V>(this IDictionary<K, V> dict, Action<V> action) {
            foreach (var value in dict.Values)
                action(value);
        }

        /// <summary>
        /// The index is floor(RandomDouble() × Count), e.g. 0.73 with 4 items gives index 2. An
        /// empty list makes the indexer throw.
        /// </summary>
        public static T GetRandomElement<T>(this List<T> items) {
            return items[(int)Math.Floor(Utils.RandomDouble() * items.Count)];
        }
    }
    
}
}
