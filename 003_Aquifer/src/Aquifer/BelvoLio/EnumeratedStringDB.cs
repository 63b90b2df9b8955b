/*
 * Stores named categories, each with an ordered list of strings, in a ScriptableObject asset.
 * GetValuesList finds a category by exact, case-sensitive name and can append an empty one. The
 * two read helpers call it with createIfNew off, so they never change Entries.
 */
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine;

namespace Aquifer.BelvoLio
{
    public class EnumeratedStringAttribute : PropertyAttribute
    {
        public string Category = "Default";
    }

    [System.Serializable]
    public class EnumeratedStringEntry
    {
        //This is Category| {Entry0, Entry1 ...}
        public string Category;
        public List<string> Values;
    }

    public class EnumeratedStringDB : ScriptableObject
    {
        public static readonly string ScriptablePath = "Assets/_Data/EnumeratedStrings.asset";
        public List<EnumeratedStringEntry> Entries = new List<EnumeratedStringEntry>();

        /// <summary>
        /// Returns the stored list itself, so edits by the caller change the asset's data; if two
        /// entries share a category, the first one wins.
        /// </summary>
        public List<string> GetValuesList(string category, bool createIfNew = true)
        {
            foreach (var entry in Entries)
            {
                if (string.Equals(entry.Category, category, System.StringComparison.Ordinal))
                {
                    return entry.Values;
                }
            }
            if (createIfNew)
            {
                var newValueList = new List<string>();
                var newEntry = new EnumeratedStringEntry() { Category = category, Values = newValueList };
                Entries.Add(newEntry);
                return newValueList;
            }
            return null;
        }

        public string GetNameForTagIndex(string category, int tagIndex)
        {
            var valueList = GetValuesList(category, false);
            // With Values ["Walk", "Run"], index 1 gives "Run", while index 2, index -1 or an
            // unknown category give an empty string.
            if (valueList == null || tagIndex < 0 || tagIndex >= valueList.Count)
            {
                return "";
            }
            return valueList[tagIndex];
        }

        public int GetOptionCountForCategory(string category)
        {
            var valueList = GetValuesList(category, false);
            if (valueList == null)
            {
                return 0;
            }
            return valueList.Count;
        }
    }
}
