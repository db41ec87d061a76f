// Stand-in for Unity's Localization package: TableReference and TableEntryReference, the names of a string table and of an entry in it.
using System;
using UnityEngine;

namespace UnityEngine.Localization.Tables
{
    /// <summary>Verweis auf eine Tabelle über ihren Namen (Unity: Tabellensammlung), z. B. "UI".</summary>
    [Serializable]
    public struct TableReference
    {
        [SerializeField] private string m_TableCollectionName;

        public string TableCollectionName => m_TableCollectionName ?? string.Empty;

        public static implicit operator TableReference(string tableCollectionName) =>
            new TableReference { m_TableCollectionName = tableCollectionName };

        public override string ToString() => $"TableReference({TableCollectionName})";
    }

    /// <summary>Verweis auf einen Eintrag einer Tabelle über seinen Schlüssel.</summary>
    [Serializable]
    public struct TableEntryReference
    {
        [SerializeField] private string m_Key;

        public string Key => m_Key ?? string.Empty;

        public static implicit operator TableEntryReference(string key) => new TableEntryReference { m_Key = key };

        public override string ToString() => $"TableEntryReference({Key})";
    }
}
