/*
 * Fills the attached text with a localized welcome that inserts the last saved username. The text
 * is refreshed when the locale changes and again once localization has finished initializing. The
 * name comes from the PlayerPrefs key LastUsername, defaulting to "User". If no localized string
 * is assigned or the lookup fails, a fixed English welcome is used.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using System.Threading.Tasks;

[RequireComponent(typeof(TextMeshProUGUI))]
public class WelcomeMessage : MonoBehaviour
{
    [Header("Willkommens-Text (im Inspector zuweisen)")]
    [SerializeField] private LocalizedString welcomeMessage;

    private TextMeshProUGUI textComponent;

    void Awake()
    {
        textComponent = GetComponent<TextMeshProUGUI>();

        // The handler is subscribed in Awake and removed in OnDestroy, so a destroyed component
        // stops receiving locale events.
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;

        UpdateWelcomeText();
    }

    void Start()
    {
        // The update in Awake may run before initialization has finished, so Start schedules
        // another update for when initialization completes.
        if (!LocalizationSettings.InitializationOperation.IsDone)
        {
            LocalizationSettings.InitializationOperation.Completed += _ =>
            {
                UpdateWelcomeText();
            };
            return;
        }

        UpdateWelcomeText();
    }

    private void OnLocaleChanged(Locale newLocale)
    {
        UpdateWelcomeText();
    }

    private async void UpdateWelcomeText()
    {
        string username = PlayerPrefs.GetString("LastUsername", "User");

        if (welcomeMessage.IsEmpty)
        {
            textComponent.text = $"Welcome, {username}!";
            Debug.LogWarning("Kein LocalizedString für Willkommen zugewiesen.");
            return;
        }

        var handle = welcomeMessage.GetLocalizedStringAsync();

        while (!handle.IsDone)
        {
            await Task.Yield();
        }
        if (this == null) return; // inzwischen zerstört (Szenenwechsel)

        if (handle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
        {
            string baseText = handle.Result;
            // For example, "Welcome, {username}!" with no saved name becomes "Welcome, User!".
            string finalText = baseText.Replace("{username}", username);

            textComponent.text = finalText;
        }
        else
        {
            textComponent.text = $"Welcome, {username}!";
            Debug.LogWarning("Lokalisierung fehlgeschlagen für Willkommens-Text.");
        }
    }

    void OnDestroy()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }
}
