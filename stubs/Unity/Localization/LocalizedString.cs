// Stand-in for Unity's Localization package: LocalizedString, a table entry whose text follows the selected locale.
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    /// <summary>
    /// Verweis auf einen Eintrag einer String-Tabelle. Wie in Unity: wer sich bei <see cref="StringChanged"/>
    /// einträgt, bekommt sofort den aktuellen Text, und nach jedem Sprachwechsel den neuen.
    /// Tabelle und Schlüssel sind serialisierte Felder, damit Instantiate sie mitkopiert.
    /// </summary>
    [Serializable]
    public class LocalizedString
    {
        public delegate void ChangeHandler(string value);

        [SerializeField] private TableReference m_TableReference;
        [SerializeField] private TableEntryReference m_TableEntryReference;

        [NonSerialized] private List<ChangeHandler> changeHandlers;
        [NonSerialized] private Action<Locale> localeChanged;

        public LocalizedString() { }

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public TableReference TableReference
        {
            get => m_TableReference;
            set { m_TableReference = value; ForceUpdate(); }
        }

        public TableEntryReference TableEntryReference
        {
            get => m_TableEntryReference;
            set { m_TableEntryReference = value; ForceUpdate(); }
        }

        public bool IsEmpty =>
            string.IsNullOrEmpty(m_TableReference.TableCollectionName) || string.IsNullOrEmpty(m_TableEntryReference.Key);

        public void SetReference(TableReference table, TableEntryReference entry)
        {
            m_TableReference = table;
            m_TableEntryReference = entry;
            ForceUpdate();
        }

        public event ChangeHandler StringChanged
        {
            add
            {
                if (value == null) return;
                if (changeHandlers == null) changeHandlers = new List<ChangeHandler>();
                changeHandlers.Add(value);
                if (changeHandlers.Count == 1)
                {
                    localeChanged = _ => RefreshString();
                    LocalizationSettings.SelectedLocaleChanged += localeChanged;
                }
                if (!IsEmpty) Invoke(value, GetLocalizedString());
            }
            remove
            {
                if (value == null || changeHandlers == null || !changeHandlers.Remove(value)) return;
                if (changeHandlers.Count == 0)
                {
                    LocalizationSettings.SelectedLocaleChanged -= localeChanged;
                    localeChanged = null;
                }
            }
        }

        /// <summary>Liest den Text neu und meldet ihn allen Abonnenten; false, wenn es keine gibt.</summary>
        public bool RefreshString()
        {
            if (changeHandlers == null || changeHandlers.Count == 0 || IsEmpty) return false;
            string text = GetLocalizedString();
            foreach (ChangeHandler handler in changeHandlers.ToArray()) Invoke(handler, text);
            return true;
        }

        /// <summary>
        /// Reads the text at once through this stub's string database and applies no arguments or
        /// smart formatting, both of which Unity's LocalizedString supports.
        /// </summary>
        public string GetLocalizedString() =>
            LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference);

        public AsyncOperationHandle<string> GetLocalizedStringAsync()
        {
            if (string.IsNullOrEmpty(m_TableReference.TableCollectionName))
            {
                Debug.LogError($"Empty Table Reference. Did you forget to assign it? ({this})");
                return AsyncOperationHandle<string>.Failed();
            }
            // The returned handle has already finished and holds the text of the selected locale,
            // whereas in Unity the operation can still be loading when it is returned.
            return AsyncOperationHandle<string>.Succeeded(GetLocalizedString());
        }

        public override string ToString() => $"[{m_TableReference.TableCollectionName}]{m_TableEntryReference.Key}";

        private void ForceUpdate()
        {
            if (changeHandlers != null && changeHandlers.Count > 0) RefreshString();
        }

        private static void Invoke(ChangeHandler handler, string text)
        {
            try { handler(text); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
