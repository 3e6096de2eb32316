// Stand-in for the C5 collections plug-in: the two collections the game uses, on the .NET sorted
// collections. SortedArray<T> is, as in C5, a sorted set: an item that compares equal to one
// already held is not added. TreeDictionary<K, V> enumerates C5.KeyValuePair<K, V> in key order.
using System;
using System.Collections;
using System.Collections.Generic;

namespace C5
{
    public class NoSuchItemException : Exception
    {
        public NoSuchItemException() : base("No such item") { }
        public NoSuchItemException(string message) : base(message) { }
    }

    public struct KeyValuePair<K, V>
    {
        public K Key;
        public V Value;

        public KeyValuePair(K key, V value)
        {
            Key = key;
            Value = value;
        }

        public override string ToString()
        {
            return "(" + Key + ", " + Value + ")";
        }
    }

    public class SortedArray<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        private readonly IComparer<T> comparer;

        public SortedArray()
        {
            comparer = Comparer<T>.Default;
        }

        public int Count { get { return items.Count; } }

        public T this[int i] { get { return items[i]; } }

        /// <summary>Adds the item in order; false (and nothing added) if an equal item is held.</summary>
        public bool Add(T item)
        {
            int index = items.BinarySearch(item, comparer);
            if (index >= 0)
            {
                return false;
            }
            items.Insert(~index, item);
            return true;
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                Add(item);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class TreeDictionary<K, V> : IEnumerable<KeyValuePair<K, V>>
    {
        private readonly SortedDictionary<K, V> items;

        public TreeDictionary()
        {
            items = new SortedDictionary<K, V>();
        }

        public int Count { get { return items.Count; } }

        /// <summary>Reading a missing key throws NoSuchItemException; setting adds or replaces.</summary>
        public V this[K key]
        {
            get
            {
                V value;
                if (!items.TryGetValue(key, out value))
                {
                    throw new NoSuchItemException("Key '" + key + "' not present in Dictionary");
                }
                return value;
            }
            set { items[key] = value; }
        }

        public bool Contains(K key)
        {
            return items.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            foreach (System.Collections.Generic.KeyValuePair<K, V> entry in items)
            {
                yield return new KeyValuePair<K, V>(entry.Key, entry.Value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
