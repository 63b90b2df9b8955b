/*
 * Stores named blackboard entries in a serialized list rather than a dictionary. Each entry holds
 * a value kind, an options asset, an object reference and a float with optional bounds. Every
 * accessor finds its entry by a linear, case-insensitive scan on the key name; setters on an
 * unknown key do nothing, and getters return null or default. The generic value accessors handle
 * only float. BlackboardKey converts implicitly to and from string, so callers can pass plain
 * names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.BelvoLio.Poser
{
    /// <summary>
    /// Serializable PoserBlackboard object, intended to be used in place of serializable dictionaries so that
    /// we can closer align with how unity handles polymorphism behavior in serialization
    /// </summary>
    [System.Serializable]
    public class PoserBlackboard : IEnumerable<BlackboardKey>  
    {
        /// <summary>
        /// One serialized row; ObjectOptionSet lists the objects a picker may offer and
        /// ObjectReference holds the chosen one, as BlackboardWidgetSubposePicker reads them.
        /// </summary>
        [System.Serializable]
        public class BlackboardEntry
        {
            public BlackboardKey Key;
            public ValueKind Kind;
            public BlackboardOptions ObjectOptionSet;
            public UnityEngine.Object ObjectReference;
            public float FloatValue;
            /// <summary>
            /// float.MinValue is the 'unset' marker for both bounds; BlackboardWidgetNumberInput
            /// skips clamping on a bound that still holds it.
            /// </summary>
            public float MinFloatValue = float.MinValue; // 'no min' by default
            public float MaxFloatValue = float.MinValue;
            public System.Action OnEntryChanged;
        }
        
        [SerializeField] private List<BlackboardEntry> Entries = new List<BlackboardEntry>();

        public Action OnChanged;

        /*
         * enumerator
         */
        public IEnumerator<BlackboardKey> GetEnumerator()
        {
            // Keys come out in list order, which is insertion order, and a removal leaves the rest
            // in place.
            foreach (var entry in Entries)
            {
                yield return entry.Key;
            }
        }
        
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        
        /*
         * core functions
         */

        private BlackboardEntry GetEntry(BlackboardKey key)
        {
            // Linear in the entry count; the match uses BlackboardKey.Equals, so "Arm" finds an
            // entry stored as "arm".
            foreach (var entry in Entries)
            {
                if (entry.Key.Equals(key))
                    return entry;
            }
            return null;
        }

        public bool HasKey(BlackboardKey key) => GetEntry(key) != null;
        
        public bool AddKey(BlackboardKey key, ValueKind kind = ValueKind.None)
        {
            // A duplicate name, compared case-insensitively, is refused with false, and the
            // existing entry's kind is left unchanged.
            if (HasKey(key))
                return false;
            var entry = new BlackboardEntry();
            entry.Key = key;
            entry.Kind = kind;
            Entries.Add(entry);
            return true;
        }

        public bool RenameKey(BlackboardKey oldKey, BlackboardKey newKey)
        {
            var entry = GetEntry(oldKey);
            if(entry == null)
                return false;
            // Only the key changes; kind, options, object and float values stay on the entry.
            entry.Key = newKey;
            return true;
        }
        
        public bool RemoveKey(BlackboardKey key)
        {
            // Returns false for an unknown key; otherwise removes the entry together with all its
            // values.
            var entry = GetEntry(key);
            if(entry == null)
                return false;
            Entries.Remove(entry);
            return true;
        }
        
        public enum ValueKind
        {
            None,
            Subpose,
            Number,
        }

        public void SetEntryKind(BlackboardKey key, ValueKind kind)
        {
            var entry = GetEntry(key);
            if (entry == null)
                return;
            entry.Kind = kind;
        }

        public ValueKind GetEntryKind(BlackboardKey key)
        {
            var entry = GetEntry(key);
            if (entry == null)
                return ValueKind.None;
            return entry.Kind;
        }

        public void SetObjectOptions(BlackboardKey key, BlackboardOptions options)
        {
            var entry = GetEntry(key);
            if (entry == null)
                return;
            entry.ObjectOptionSet = options;
        }

        public BlackboardOptions GetObjectOptions(BlackboardKey key)
        {
            var entry = GetEntry(key);
            if (entry == null)
                return null;
            return entry.ObjectOptionSet;
        }

        public void SetObject<T>(BlackboardKey key, T obj) where T : UnityEngine.Object
        {
            var entry = GetEntry(key);
            if (entry == null)
                return;
            entry.ObjectReference = obj;
        }

        public T GetObject<T>(BlackboardKey key) where T : UnityEngine.Object
        {
            var entry = GetEntry(key);
            if (entry == null)
                return null;
            
            // The 'as' cast gives null when the stored object is not a T, so asking for a Subpose
            // when a different asset is stored yields null.
            return entry.ObjectReference as T;
        }
        
        public void Set<T>(BlackboardKey key, T value) where T : struct
        {
            var entry = GetEntry(key);
            if (entry == null)
                return;

            // only float values are stored for now
            if (typeof(T) == typeof(float))
            {
                // For T == float the ChangeType call only unboxes; any other struct type is
                // ignored without error.
                entry.FloatValue = (float)Convert.ChangeType(value, typeof(float));
            }
        }
        
        public T Get<T>(BlackboardKey key) where T : struct
        {
            var entry = GetEntry(key);
            if (entry == null)
                return default;

            // only float values are stored for now
            if (typeof(T) == typeof(float))
            {
                // Non-float T and unknown keys fall through to default, so Get<int> yields 0 even
                // when FloatValue is set.
                return (T)Convert.ChangeType(entry.FloatValue, typeof(T));
            }

            return default;
        }

        public void SetMin<T>(BlackboardKey key, T min) where T : struct
        {
            var entry = GetEntry(key);
            if (entry == null)
                return;
            if (typeof(T) == typeof(float))
            {
                // Like Set, only float bounds are stored; passing float.MinValue restores the 'no
                // bound' marker.
                entry.MinFloatValue = (float)Convert.ChangeType(min, typeof(float));
            }
        }
        
        public void SetMax<T>(BlackboardKey key, T max) where T : struct
        {
            var entry = GetEntry(key);
            if (entry == null)
                return;
            if (typeof(T) == typeof(float))
            {
                entry.MaxFloatValue = (float)Convert.ChangeType(max, typeof(float));
            }
        }


        public void GetMinAndMax<T>(BlackboardKey key, out T min, out T max) where T : struct
        {
            var entry = GetEntry(key);
            if (entry == null)
            {
                min = default;
                max = default;
                return;
            }

            if (typeof(T) == typeof(float))
            {
                // Either bound may still hold the float.MinValue marker, which the caller must
                // check for.
                min = (T)Convert.ChangeType(entry.MinFloatValue, typeof(T));
                max = (T)Convert.ChangeType(entry.MaxFloatValue, typeof(T));
            }
            else
            {
                min = default;
                max = default;
            }
        }
    }

    [System.Serializable]
    public struct BlackboardKey : IEquatable<string>, IEquatable<BlackboardKey>
    {
        public string Name;

        /// <summary>
        /// Invariant-culture, case-insensitive comparison; two null names are equal.
        /// </summary>
        public bool Equals(string other) => string.Equals(Name, other, StringComparison.InvariantCultureIgnoreCase);
        public bool Equals(BlackboardKey other) => Equals(other.Name);
        
        public static BlackboardKey Empty => new BlackboardKey {Name = string.Empty};

        /// <summary>
        /// Lets a string be passed wherever a key is expected, e.g. bb.HasKey("Speed").
        /// </summary>
        public static implicit operator BlackboardKey(string key)
        {
            return new BlackboardKey {Name = key};
        }

        public static implicit operator string(BlackboardKey key)
        {
            return key.Name;
        }
    }
}
