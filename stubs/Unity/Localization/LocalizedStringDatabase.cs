// Stand-in for Unity's Localization package: the string database, reading each table from
// Assets/Localization/<table>.json in the build output ({ "key": { "de": "...", "en": "..." }, ... }).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        // Unitys voreingestellte Meldung für fehlende Übersetzungen:
        // "No translation found for '{key}' in {table.TableCollectionName}".
        private const string NoTranslationFoundFormat = "No translation found for '{0}' in {1}";

        private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> tables =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        private readonly HashSet<string> warned = new HashSet<string>();
        private readonly object sync = new object();

        internal LocalizedStringDatabase() { }

        /// <summary>Text des Eintrags in der gewählten (oder angegebenen) Sprache; fehlt er, Unitys Meldung dazu.</summary>
        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale = null)
        {
            string table = tableReference.TableCollectionName;
            if (string.IsNullOrEmpty(table))
                throw new ArgumentException("Empty Table Reference. Did you forget to assign it?");
            string key = tableEntryReference.Key;
            locale = locale ?? LocalizationSettings.SelectedLocale;

            if (locale != null && Table(table).TryGetValue(key, out var texts))
            {
                string code = locale.Identifier.Code;
                if (texts.TryGetValue(code, out string text) && !string.IsNullOrEmpty(text)) return text;
                // Only the locale's own code is tried, then its first two characters when the code
                // is longer (a code "de-AT" falls back to "de"); Unity instead follows the
                // fallback locales set in its localization settings.
                if (code.Length > 2 && texts.TryGetValue(code.Substring(0, 2), out text) && !string.IsNullOrEmpty(text)) return text;
            }

            string message = string.Format(NoTranslationFoundFormat, key, table);
            lock (sync)
            {
                if (warned.Add($"{table}\n{key}\n{locale?.Identifier.Code}"))
                    Debug.LogWarning($"{message} ({locale?.Identifier.Code ?? "no locale"})");
            }
            return message;
        }

        private Dictionary<string, Dictionary<string, string>> Table(string name)
        {
            lock (sync)
            {
                if (tables.TryGetValue(name, out var table)) return table;
                table = Load(name);
                tables[name] = table;
                return table;
            }
        }

        private static Dictionary<string, Dictionary<string, string>> Load(string name)
        {
            // Tables are read at once from JSON files beside the program, and a missing or
            // unreadable file gives an empty table; Unity loads its string tables asynchronously
            // through Addressables.
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Localization", name + ".json");
            var empty = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(path))
            {
                Debug.LogWarning($"String table '{name}' not found: {path}");
                return empty;
            }
            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? empty;
            }
            catch (JsonException e)
            {
                Debug.LogError($"String table '{name}' could not be read: {e.Message}");
                return empty;
            }
        }
    }
}
