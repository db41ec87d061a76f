/*
 * Fills the attached TMP_Dropdown with localized strings looked up by key in one string table. It
 * rebuilds the list once localization has initialized, and again on every locale change.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

[RequireComponent(typeof(TMP_Dropdown))]
public class LocalizeDropdownOptions : MonoBehaviour
{
    [SerializeField]
    private string tableName = "UI";

    [SerializeField]
    private List<string> optionKeys = new List<string> { "facilitator", "coach" };

    private TMP_Dropdown dropdown;

    private void Awake()
    {
        dropdown = GetComponent<TMP_Dropdown>();
        // Subscribed in Awake and removed in OnDestroy, so the static event never keeps a
        // destroyed dropdown alive.
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
    }

    private async void Start()
    {
        // Reading the table before initialization completes would return no translations, so Start
        // waits for it first.
        await LocalizationSettings.InitializationOperation.Task;
        UpdateOptions();
    }

    private void OnDestroy()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    private void OnLocaleChanged(Locale locale)
    {
        UpdateOptions();
    }


    private void UpdateOptions()
    {
        dropdown.ClearOptions();
        var newOptions = new List<TMP_Dropdown.OptionData>();

        foreach (string key in optionKeys)
        {
            string localized = LocalizationSettings.StringDatabase.GetLocalizedString(tableName, key);

            if (string.IsNullOrEmpty(localized))
            {
                // A key without a translation shows as "[MISSING: key]" instead of an empty
                // option.
                localized = $"[MISSING: {key}]";
            }
            newOptions.Add(new TMP_Dropdown.OptionData(localized));
        }

        dropdown.AddOptions(newOptions);
        // RefreshShownValue updates the caption to the new text of the currently selected option.
        dropdown.RefreshShownValue();
    }

}
