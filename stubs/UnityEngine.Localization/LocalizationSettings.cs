// Stand-in for UnityEngine.Localization.Settings: the selected locale and the string tables read from src/Data/Localization/<Table>.<locale>.tsv.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.Localization.Tables;
using UnityEngine.StandIn;

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        /// <summary>The project locale: selected at start, and where a key missing from the selected locale is looked up.</summary>
        internal const string DefaultCode = "en";

        private static StringDatabase s_StringDatabase;
        private static LocalesProvider s_AvailableLocales;
        private static Locale s_SelectedLocale;

        static LocalizationSettings()
        {
            Runtime.Cleared += Reset;
        }

        public static event Action<Locale> SelectedLocaleChanged;

        public static StringDatabase StringDatabase => s_StringDatabase ??= new StringDatabase();

        public static LocalesProvider AvailableLocales => s_AvailableLocales ??= new LocalesProvider(StringDatabase.LocaleCodes);

        public static Locale SelectedLocale
        {
            // The first read selects the "en" locale every time, whereas Unity picks its startup
            // locale through the startup selectors in its settings, such as a command-line
            // argument or the system language.
            get => s_SelectedLocale ??= AvailableLocales.GetLocale(new LocaleIdentifier(DefaultCode));
            set
            {
                if (value == SelectedLocale) return;
                s_SelectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        /// <summary>The tables are read on first use, so initialization is always done.</summary>
        public static AsyncOperation InitializationOperation => new AsyncOperation { isDone = true };

        /// <summary>Runtime.Reset: the tables are read again (the data folder may have changed) and the project locale is selected.</summary>
        private static void Reset()
        {
            s_StringDatabase = null;
            s_AvailableLocales = null;
            s_SelectedLocale = null;
        }
    }

    public class LocalesProvider
    {
        private readonly List<Locale> m_Locales = new List<Locale>();

        internal LocalesProvider(IEnumerable<string> codes)
        {
            foreach (string code in codes) m_Locales.Add(new Locale(code));
        }

        public Locale GetLocale(LocaleIdentifier id)
        {
            return m_Locales.Find(locale => string.Equals(locale.Identifier.Code, id.Code, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class StringDatabase
    {
        private static readonly Regex Placeholder = new Regex(@"\{(?<selector>[^{}:]+)(?::(?<format>[^{}]*))?\}");

        /// <summary>Tables by locale code, then by table name.</summary>
        private readonly Dictionary<string, Dictionary<string, StringTable>> m_Tables = new Dictionary<string, Dictionary<string, StringTable>>();

        /// <summary>
        /// The tables come from .tsv files found on disk when the database is first built, a file
        /// named Table.code.tsv giving table "Table" in locale "code". Unity's StringDatabase
        /// instead loads string table assets through Addressables.
        /// </summary>
        internal StringDatabase()
        {
            m_Tables[LocalizationSettings.DefaultCode] = new Dictionary<string, StringTable>();
            string folder = FindDataFolder();
            if (folder == null) return;
            string[] files = Directory.GetFiles(folder, "*.tsv");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string stem = Path.GetFileNameWithoutExtension(file);
                int dot = stem.LastIndexOf('.');
                if (dot <= 0 || dot == stem.Length - 1) continue;
                string code = stem.Substring(dot + 1);
                if (!m_Tables.TryGetValue(code, out Dictionary<string, StringTable> tables)) m_Tables[code] = tables = new Dictionary<string, StringTable>();
                tables[stem.Substring(0, dot)] = Read(file);
            }
        }

        /// <summary>The locale codes the data files hold, the project locale first.</summary>
        internal IEnumerable<string> LocaleCodes => m_Tables.Keys;

        /// <summary>The entry formatted with the arguments ({0} by position, {name} from a dictionary argument); the key itself when there is no entry.</summary>
        public string GetLocalizedString(TableReference table, TableEntryReference key, params object[] arguments)
        {
            StringTableEntry entry = GetTableEntry(table, key).Entry;
            return entry == null ? key.Key : Format(entry.LocalizedValue, arguments);
        }

        /// <summary>The entry in the selected locale, else in the project locale; Entry is null when neither has it.</summary>
        public (StringTable Table, StringTableEntry Entry) GetTableEntry(TableReference tableReference, TableEntryReference tableEntryReference)
        {
            StringTable first = null;
            foreach (string code in new[] { LocalizationSettings.SelectedLocale.Identifier.Code, LocalizationSettings.DefaultCode })
            {
                if (!m_Tables[code].TryGetValue(tableReference.TableCollectionName, out StringTable table)) continue;
                first ??= table;
                if (table.m_Entries.TryGetValue(tableEntryReference.Key, out StringTableEntry entry)) return (table, entry);
            }
            return (first, null);
        }

        private static string Format(string text, object[] arguments)
        {
            if (arguments == null || arguments.Length == 0) return text;
            return Placeholder.Replace(text, match =>
            {
                object value = null;
                string selector = match.Groups["selector"].Value;
                if (int.TryParse(selector, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
                {
                    if (index >= arguments.Length) return match.Value;
                    value = arguments[index];
                }
                else
                {
                    IDictionary found = Array.Find(arguments, a => a is IDictionary d && d.Contains(selector)) as IDictionary;
                    if (found == null) return match.Value;
                    value = found[selector];
                }
                string format = match.Groups["format"].Success ? match.Groups["format"].Value : null;
                // Values are formatted with the invariant culture whichever locale is selected, so
                // "1234.5" reads the same in every locale. Unity formats them with the selected
                // locale's culture.
                return value is IFormattable formattable ? formattable.ToString(format, CultureInfo.InvariantCulture) : value?.ToString() ?? string.Empty;
            });
        }

        private static StringTable Read(string file)
        {
            var table = new StringTable();
            foreach (string line in File.ReadAllLines(file))
            {
                int tab = line.IndexOf('\t');
                if (tab <= 0) continue;
                string key = line.Substring(0, tab);
                table.m_Entries[key] = new StringTableEntry(key, Unescape(line.Substring(tab + 1)));
            }
            return table;
        }

        /// <summary>\n, \t and \\ in a value.</summary>
        private static string Unescape(string value)
        {
            var text = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length && (value[i + 1] == 'n' || value[i + 1] == 't' || value[i + 1] == '\\'))
                {
                    i++;
                    text.Append(value[i] == 'n' ? '\n' : value[i] == 't' ? '\t' : '\\');
                    continue;
                }
                text.Append(c);
            }
            return text.ToString();
        }

        /// <summary>$LOCALIZATION_DATA_PATH, else the first src/Data/Localization above the program's folder or the current folder.</summary>
        private static string FindDataFolder()
        {
            string fromEnvironment = Environment.GetEnvironmentVariable("LOCALIZATION_DATA_PATH");
            if (!string.IsNullOrEmpty(fromEnvironment)) return Directory.Exists(fromEnvironment) ? fromEnvironment : null;
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                for (DirectoryInfo directory = new DirectoryInfo(start); directory != null; directory = directory.Parent)
                {
                    string candidate = Path.Combine(directory.FullName, "src", "Data", "Localization");
                    if (Directory.Exists(candidate)) return candidate;
                }
            }
            return null;
        }
    }
}
