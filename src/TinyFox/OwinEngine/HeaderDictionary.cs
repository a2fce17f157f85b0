/*
 * Holds headers as a case-insensitive map from name to an array of values, implementing the
 * generic dictionary interfaces on top of an inner Dictionary. The indexer getter, TryGetValue and
 * Values return fresh copies of the stored arrays, so replacing an element of a returned array
 * leaves the stored one unchanged. Writes, Keys, enumeration, CopyTo and the pair-based Contains
 * and Remove go straight to the inner dictionary and work on the stored arrays themselves.
 */
namespace TinyFox.OwinEngine
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    class HeaderDictionary : IDictionary<string, string[]>, ICollection<KeyValuePair<string, string[]>>, IEnumerable<KeyValuePair<string, string[]>>, IEnumerable
    {
        private Dictionary<string, string[]> headers;

        public HeaderDictionary(int capacity)
        {
            // Requested capacities below 25 are raised to 25, so new HeaderDictionary(10) still
            // preallocates room for 25 headers.
            if (capacity < 25)
            {
                capacity = 25;
            }

            // OrdinalIgnoreCase makes "Content-Type" and "content-type" the same key for every
            // lookup, add and remove.
            headers = new Dictionary<string, string[]>(capacity, StringComparer.OrdinalIgnoreCase);
        }

        public HeaderDictionary()
            : this(25)
        {
        }

        /// <summary>
        /// As with Dictionary.Add, this throws if the key is already present in any letter case;
        /// use the indexer setter to replace a value.
        /// </summary>
        public void Add(string key, string[] value)
        {
            headers.Add(key, value);
        }

        public bool ContainsKey(string key)
        {
            return headers.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return headers.Remove(key);
        }

        /// <summary>
        /// This is a shallow copy: the strings are shared but the array is new. A stored null array
        /// makes source.Length throw NullReferenceException here.
        /// </summary>
        private static string[] CopyValues(string[] source)
        {
            string[] copy = new string[source.Length];
            Array.Copy(source, copy, source.Length);
            return copy;
        }

        public bool TryGetValue(string key, out string[] value)
        {
            string[] stored;
            if (headers.TryGetValue(key, out stored))
            {
                value = HeaderDictionary.CopyValues(stored);
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        public string[] this[string key]
        {
            get
            {
                return HeaderDictionary.CopyValues(headers[key]);
            }
            set
            {
                // The caller's array is stored as given, not copied, and replaces any entry whose
                // key matches without regard to case.
                headers[key] = value;
            }
        }

        public ICollection<string> Keys
        {
            get
            {
                return headers.Keys;
            }
        }

        public ICollection<string[]> Values
        {
            get
            {
                // Each entry is a shallow copy of its header's values, as the indexer gives it.
                List<string[]> result = headers.Values.ToList();
                for (int index = 0; index < result.Count; ++index)
                {
                    result[index] = HeaderDictionary.CopyValues(result[index]);
                }
                return result;
            }
        }

        public void Add(KeyValuePair<string, string[]> item)
        {
            headers.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            headers.Clear();
        }

        public bool Contains(KeyValuePair<string, string[]> item)
        {
            // The inner dictionary compares the value array by default equality, which for arrays
            // means reference equality. A pair built from an indexer copy is therefore not found,
            // even if its contents match.
            return (this.headers as IDictionary<string, string[]>).Contains(item);
        }

        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex)
        {
            (this.headers as IDictionary<string, string[]>).CopyTo(array, arrayIndex);
        }

        public bool Remove(KeyValuePair<string, string[]> item)
        {
            // Like Contains, this removes the entry only when the value is the very array stored,
            // not merely an equal copy.
            return (this.headers as IDictionary<string, string[]>).Remove(item);
        }

        public int Count
        {
            get
            {
                return headers.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Yields the stored arrays themselves, unlike the indexer.
        /// </summary>
        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator()
        {
            return headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return headers.GetEnumerator();
        }
    }
}
