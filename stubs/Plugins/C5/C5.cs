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

    public class DuplicateNotAllowedException : Exception
    {
        public DuplicateNotAllowedException() : base("Duplicate not allowed") { }
        public DuplicateNotAllowedException(string message) : base(message) { }
    }

    public struct KeyValuePair<K, V> : IEquatable<KeyValuePair<K, V>>
    {
        public K Key;
        public V Value;

        public KeyValuePair(K key, V value)
        {
            Key = key;
            Value = value;
        }

        public KeyValuePair(K key)
        {
            Key = key;
            Value = default(V);
        }

        public bool Equals(KeyValuePair<K, V> other)
        {
            return EqualityComparer<K>.Default.Equals(Key, other.Key) && EqualityComparer<V>.Default.Equals(Value, other.Value);
        }

        public override bool Equals(object obj)
        {
            return obj is KeyValuePair<K, V> && Equals((KeyValuePair<K, V>)obj);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<K>.Default.GetHashCode(Key) + 13984681 * EqualityComparer<V>.Default.GetHashCode(Value);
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
            : this(Comparer<T>.Default)
        {
        }

        public SortedArray(IComparer<T> comparer)
        {
            this.comparer = comparer;
        }

        public int Count { get { return items.Count; } }

        public bool IsEmpty { get { return items.Count == 0; } }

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

        public void AddAll(IEnumerable<T> items)
        {
            AddRange(items);
        }

        public bool Contains(T item)
        {
            return items.BinarySearch(item, comparer) >= 0;
        }

        public int IndexOf(T item)
        {
            int index = items.BinarySearch(item, comparer);
            return index >= 0 ? index : ~items.Count;
        }

        public bool Remove(T item)
        {
            int index = items.BinarySearch(item, comparer);
            if (index < 0)
            {
                return false;
            }
            items.RemoveAt(index);
            return true;
        }

        public T RemoveAt(int i)
        {
            T item = items[i];
            items.RemoveAt(i);
            return item;
        }

        public void Clear()
        {
            items.Clear();
        }

        public T FindMin()
        {
            if (items.Count == 0)
            {
                throw new NoSuchItemException();
            }
            return items[0];
        }

        public T FindMax()
        {
            if (items.Count == 0)
            {
                throw new NoSuchItemException();
            }
            return items[items.Count - 1];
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

        public TreeDictionary(IComparer<K> comparer)
        {
            items = new SortedDictionary<K, V>(comparer);
        }

        public int Count { get { return items.Count; } }

        public bool IsEmpty { get { return items.Count == 0; } }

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

        public IEnumerable<K> Keys { get { return items.Keys; } }

        public IEnumerable<V> Values { get { return items.Values; } }

        public void Add(K key, V value)
        {
            if (items.ContainsKey(key))
            {
                throw new DuplicateNotAllowedException("Key being added: '" + key + "'");
            }
            items.Add(key, value);
        }

        public bool Contains(K key)
        {
            return items.ContainsKey(key);
        }

        public bool Find(ref K key, out V value)
        {
            return items.TryGetValue(key, out value);
        }

        public bool Remove(K key)
        {
            return items.Remove(key);
        }

        public void Clear()
        {
            items.Clear();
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
