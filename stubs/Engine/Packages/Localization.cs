// Stand-in for Unity Localization: LocalizedString, string tables and their database, LocalizeStringEvent (tables live in memory).
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public class Locale : ScriptableObject { }

    public class LocalizedString
    {
        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
        public LocalizedString() { }
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference) { TableReference = tableReference; TableEntryReference = entryReference; }
        // The entry's text from the in-memory table, or the key when the table or entry is missing.
        public string GetLocalizedString()
        {
            var entry = LocalizationSettings.StringDatabase.GetTable(TableReference, null)?.GetEntry(TableEntryReference.Key);
            return entry != null ? entry.Value : TableEntryReference.Key;
        }
        public override string ToString() => TableReference + "/" + TableEntryReference;
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName { get; private set; }
        /// <summary>
        /// Names a table only by collection name; Unity's TableReference can also name one by Guid.
        /// </summary>
        public static implicit operator TableReference(string tableCollectionName) => new TableReference { TableCollectionName = tableCollectionName };
        public override string ToString() => TableCollectionName;
    }

    public struct TableEntryReference
    {
        public string Key { get; private set; }
        /// <summary>
        /// Holds only a string key; Unity's TableEntryReference can also hold a numeric key id.
        /// </summary>
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
        public override string ToString() => Key;
    }

    public class StringTableEntry
    {
        public string Key { get; }
        public string Value { get; set; }
        internal StringTableEntry(string key, string value) { Key = key; Value = value; }
        public string GetLocalizedString() => Value;
    }

    public class StringTable : ScriptableObject
    {
        readonly Dictionary<string, StringTableEntry> entries = new Dictionary<string, StringTableEntry>();
        public string TableCollectionName { get; internal set; }
        public StringTableEntry GetEntry(string key) => key != null && entries.TryGetValue(key, out var e) ? e : null;
        public StringTableEntry AddEntry(string key, string localized)
        {
            if (entries.TryGetValue(key, out var e)) e.Value = localized; else entries[key] = e = new StringTableEntry(key, localized);
            return e;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        readonly Dictionary<string, StringTable> tables = new Dictionary<string, StringTable>();
        // Each named table exists as soon as it is asked for.
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            // The locale argument is ignored, so one table per name serves every locale, whereas
            // Unity keeps a separate table for each locale.
            string name = tableReference.TableCollectionName;
            if (string.IsNullOrEmpty(name)) return null;
            if (!tables.TryGetValue(name, out var table)) tables[name] = table = new StringTable { TableCollectionName = name, name = name };
            return table;
        }
    }

    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
    }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        public LocalizedString StringReference { get; set; } = new LocalizedString();
    }
}
