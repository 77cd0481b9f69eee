/*
 * Value-type pair with public mutable fields and value equality on both parts through the default
 * comparers; the == and != operators route to the same Equals.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace C5
{
    /// <summary>
    /// A pair of a key and a value.
    /// </summary>
    [Serializable]
    public struct KeyValuePair<K, V> : IEquatable<KeyValuePair<K, V>>
    {
        public K Key;

        public V Value;

        public KeyValuePair(K key, V value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Value starts as default(V): null for reference types and zero for numbers.
        /// </summary>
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
            // False for null or for a boxed object of any other type, including a pair with
            // different type arguments.
            return obj is KeyValuePair<K, V> && Equals((KeyValuePair<K, V>)obj);
        }

        public override int GetHashCode()
        {
            // Equal pairs hash equally; for example, a key hash of 1 and a value hash of 2 give 1
            // + 13984681 * 2 = 27969363.
            return EqualityComparer<K>.Default.GetHashCode(Key) + 13984681 * EqualityComparer<V>.Default.GetHashCode(Value);
        }

        public override string ToString()
        {
            return "(" + Key + ", " + Value + ")";
        }

        public static bool operator ==(KeyValuePair<K, V> left, KeyValuePair<K, V> right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(KeyValuePair<K, V> left, KeyValuePair<K, V> right)
        {
            return !left.Equals(right);
        }
    }
}
