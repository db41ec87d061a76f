using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.EventSystems; // Essenziell, um die UI-Markierung zu löschen
using System.Collections.Generic; // Wird benötigt für IList<Locale>

public class ToggleLanguageButton : MonoBehaviour
{
    /// <summary>
    /// Switches only between German and English. Any locale not starting with "de", including no
    /// locale at all, switches to German.
    /// </summary>
    public void ToggleLanguage()
    {
        // Kann vorkommen, wenn der Button geklickt wird, bevor das Localization-System
        // initialisiert wurde – kurz warnen und abbrechen.
        if (!LocalizationSettings.InitializationOperation.IsDone)
        {
            Debug.LogWarning("[ToggleLanguageButton] Localization noch nicht bereit – Wechsel ignoriert.");
            return;
        }

        var availableLocales = LocalizationSettings.AvailableLocales.Locales;
        var currentLocale = LocalizationSettings.SelectedLocale;

        string targetPrefix = (currentLocale != null && currentLocale.Identifier.Code.ToLower().StartsWith("de")) ? "en" : "de";

        Locale targetLocale = FindLocale(availableLocales, targetPrefix);

        if (targetLocale == null)
        {
            Debug.LogWarning($"[ToggleLanguageButton] Kein Locale mit Präfix '{targetPrefix}' verfügbar.");
            return;
        }

        LocalizationSettings.SelectedLocale = targetLocale;
        Debug.Log($"<color=cyan>[ToggleLanguageButton]</color> Sprache gewechselt zu: {targetLocale.Identifier.Code}");

        // Auswahl-Markierung vom Button nehmen, damit später kein Enter/KeyDown
        // den Sprachwechsel versehentlich ein zweites Mal auslöst.
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }


    /// <summary>
    /// Returns the first locale whose code starts with the prefix, ignoring case. For example "de"
    /// matches "de-AT", so the list order decides when several match. Returns null if none matches.
    /// </summary>
    private Locale FindLocale(IList<Locale> locales, string prefix)
    {
        foreach (var loc in locales)
        {
            if (loc != null && loc.Identifier.Code.ToLower().StartsWith(prefix))
            {
                return loc;
            }
        }
        return null; 
    }
}
