using UnityEngine;
using UnityEngine.Localization.Components;

public class LocalizedTutorialText : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private LocalizeStringEvent stringEvent;

    [Header("Tutorial Settings")]
    [SerializeField] private string tutorialToggleKey;

    /// <summary>
    /// Both keys are looked up in the table already set on the string event.
    /// </summary>
    [Header("Localization Keys")]
    [SerializeField] private string keyIfTutorialOpen = "problem";
    [SerializeField] private string keyIfTutorialFinished = "question";


    void OnEnable()
    {
        // Runs on every enable, so a tutorial finished while the object was inactive is picked up.
        RefreshText();
    }

    /// <summary>
    /// Prüft den TutorialManager Status und lädt danach den entsprechenden Key.
    /// </summary>
    public void RefreshText()
    {
        // Returns early if either reference is missing, leaving the current key in place.
        if (stringEvent == null || TutorialManager.Instance == null) return;

        // 1. Status abfragen (nutzt die neue generische Methode)
        bool isFinished = TutorialManager.Instance.IsTutorialFinished(tutorialToggleKey);

        // 2. Den passenden Key wählen
        string targetKey = isFinished ? keyIfTutorialFinished : keyIfTutorialOpen;

        // 3. Die Referenz im LocalizeStringEvent sauber ändern
        stringEvent.StringReference.SetReference(
            stringEvent.StringReference.TableReference,
            targetKey
        );
        Debug.Log($"[LocalizedTutorialText] Setze Text-Key auf: {targetKey} (Tutorial {tutorialToggleKey} beendet: {isFinished})");
    }
}
