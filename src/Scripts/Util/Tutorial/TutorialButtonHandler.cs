/*
 * Checks a typed confirmation word when the button is clicked. The input is trimmed and
 * upper-cased, then compared with the German or English answer for the current locale. On a match,
 * it hides an object, finishes the tutorial under "InputTutorial" and triggers the
 * "FirstRoomTutorial" world object.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Localization.Settings;

public class TutorialButtonHandler : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private TMP_InputField inputField;
    [Header("Correct Answers")]
    [SerializeField] private string correctTextDE = "VERSTANDEN";
    [SerializeField] private string correctTextEN = "UNDERSTOOD";

    [Header("Objects to Disable")]
    [SerializeField] private GameObject objectToDeactivate;
    
    private TutorialManager tutorialManager;

    private void Start()
    {
        // Read only once, so if no TutorialManager exists at Start, finishing is skipped on
        // success.
        tutorialManager = TutorialManager.Instance;
    }

    public void OnButtonClick()
    {
        if (inputField == null)
        {
            Debug.LogError("❌ [TutorialButtonHandler] Kein InputField zugewiesen!");
            return;
        }

        // 1. Sprache sicher holen (Wichtig für den Build!)
        string langCode = "de";
        if (LocalizationSettings.SelectedLocale != null)
        {
            // The first two letters of the locale code decide the language: "de-DE" gives "de",
            // while "en-US" or "fr" select correctTextEN.
            langCode = LocalizationSettings.SelectedLocale.Identifier.Code.Substring(0, 2).ToLower();
        }

        // 2. Korrekten Text basierend auf der Sprache auswählen
        string targetText = (langCode == "de") ? correctTextDE : correctTextEN;

        // 3. Vergleich (Case-Insensitiv)
        if (inputField.text.Trim().ToUpper() == targetText.ToUpper())
        {
            Debug.Log($"<color=green>✅ Text korrekt!</color>");
            ExecuteSuccessLogic();
        }
        else
        {
            Debug.Log($"<color=red>❌ Falsch.</color> Erwartet: {targetText}");
        }
    }

    private void ExecuteSuccessLogic()
    {
        if (objectToDeactivate != null) objectToDeactivate.SetActive(false);
        if (tutorialManager != null) tutorialManager.FinishCurrentTutorialExternCall("", "InputTutorial");
        // Runs whether or not a TutorialManager was found.
        WorldObjectManager.Instance.TriggerObject("FirstRoomTutorial", true);
    }
}
