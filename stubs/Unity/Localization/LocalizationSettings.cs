// Stand-in for Unity's Localization package: LocalizationSettings with the locales "de" (selected at start) and "en".
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    /// <summary>Die verfügbaren Sprachen.</summary>
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
    }

    public class LocalesProvider : ILocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    /// <summary>
    /// Einstellungen der Lokalisierung. Nichts wird nachgeladen: die Initialisierung ist sofort fertig.
    /// Der Setter von <see cref="SelectedLocale"/> meldet den Wechsel an alle Abonnenten von
    /// <see cref="SelectedLocaleChanged"/>, darunter jeder LocalizedString mit StringChanged-Abonnenten.
    /// </summary>
    public class LocalizationSettings
    {
        private static readonly LocalizationSettings instance = new LocalizationSettings();
        private static readonly LocalesProvider locales = CreateLocales();
        private static readonly LocalizedStringDatabase stringDatabase = new LocalizedStringDatabase();
        private static readonly List<Action<Locale>> localeChangedHandlers = new List<Action<Locale>>();
        private static Locale selectedLocale = locales.Locales[0];

        private LocalizationSettings() { }

        private static LocalesProvider CreateLocales()
        {
            var provider = new LocalesProvider();
            provider.Locales.Add(new Locale("de", "German (de)"));
            provider.Locales.Add(new Locale("en", "English (en)"));
            return provider;
        }

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation =>
            AsyncOperationHandle<LocalizationSettings>.Succeeded(instance);

        public static ILocalesProvider AvailableLocales => locales;

        public static LocalizedStringDatabase StringDatabase => stringDatabase;

        public static Locale SelectedLocale
        {
            get => selectedLocale;
            set
            {
                if (ReferenceEquals(selectedLocale, value)) return;
                selectedLocale = value;
                foreach (Action<Locale> handler in localeChangedHandlers.ToArray())
                {
                    try { handler(value); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        public static event Action<Locale> SelectedLocaleChanged
        {
            add { if (value != null) localeChangedHandlers.Add(value); }
            remove { localeChangedHandlers.Remove(value); }
        }
    }
}
