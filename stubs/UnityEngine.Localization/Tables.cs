// Stand-in for UnityEngine.Localization.Tables: table and entry references (from strings) and the string tables read from the data files.
using System.Collections.Generic;

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        private string m_TableCollectionName;

        public static implicit operator TableReference(string tableCollectionName)
        {
            return new TableReference { m_TableCollectionName = tableCollectionName };
        }

        internal string TableCollectionName => m_TableCollectionName ?? string.Empty;

        internal bool IsEmpty => string.IsNullOrEmpty(m_TableCollectionName);
    }

    public struct TableEntryReference
    {
        private string m_Key;

        public static implicit operator TableEntryReference(string key)
        {
            return new TableEntryReference { m_Key = key };
        }

        internal string Key => m_Key ?? string.Empty;

        internal bool IsEmpty => string.IsNullOrEmpty(m_Key);
    }

    /// <summary>One table in one locale: its entries by key.</summary>
    public class StringTable
    {
        internal readonly Dictionary<string, StringTableEntry> m_Entries = new Dictionary<string, StringTableEntry>();
    }

    public class StringTableEntry
    {
        internal StringTableEntry(string key, string localizedValue)
        {
            Key = key;
            LocalizedValue = localizedValue;
        }

        public string Key { get; }

        /// <summary>The raw text, placeholders unformatted.</summary>
        public string LocalizedValue { get; }

        public string GetLocalizedString() => LocalizedValue;
    }
}
