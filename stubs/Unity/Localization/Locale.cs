// Stand-in for Unity's Localization package: Locale and LocaleIdentifier (the game has "de" and "en").
using System;

namespace UnityEngine.Localization
{
    /// <summary>Kennung einer Sprache, z. B. "de" oder "en".</summary>
    [Serializable]
    public struct LocaleIdentifier
    {
        [SerializeField] private string m_Code;

        public LocaleIdentifier(string code) { m_Code = code; }

        public string Code => m_Code ?? string.Empty;

        public override string ToString() => Code;
    }

    /// <summary>Eine der verfügbaren Sprachen (Unity: ein Asset pro Sprache).</summary>
    public class Locale
    {
        internal Locale(string code, string localeName)
        {
            Identifier = new LocaleIdentifier(code);
            LocaleName = localeName;
        }

        public LocaleIdentifier Identifier { get; }
        public string LocaleName { get; }

        public override string ToString() => LocaleName;
    }
}
