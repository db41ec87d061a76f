/*
 * Lets the player pick up the diary book once the diary is unlocked or any problem has been saved
 * in the session. On the first successful pickup it unlocks the diary through DiaryManager,
 * triggers the "diary" world object, fires the optional event and may hide the book. TryPickUp is
 * the public entry: it checks CanBePickedUp and then hands over to NotifyPickedUp, which does its
 * work only once per component instance. The follow-up tutorial key passed to UnlockDiary comes
 * from ResolveFollowUpTutorialKey, which yields null when the configured skip tutorial is already
 * finished.
 */
using System.Collections.Generic;
using UnityEngine;

// Aufnehmen geht NUR nach erster Eingabe ueber die Saeule.
public class DiaryBookPickup : MonoBehaviour
{
    [Tooltip("Tutorial, das der Guide nach dem Aufnehmen startet (z.B. Principle1Tutorial3). " +
             "Dessen Abschluss löst den verzögerten First-Problem-Trigger aus. Leer = kein Tutorial.")]
    [SerializeField] private string pickupTutorialKey = "Principle1Tutorial3";

    [Tooltip("Guide-Typ für das Folge-Tutorial. MovingGuide läuft die Wegpunkte ab und dreht sich zum " +
             "Spieler; StaticNPC dreht sich am Platz.")]
    [SerializeField] private GuideType pickupGuideType;

    [Tooltip("Wegpunkte, die der (Moving) Guide zum Spieler an der Vitrine abläuft. Bei StaticNPC ignoriert.")]
    [SerializeField] private List<Transform> pickupGuideWaypoints = new List<Transform>();

    [Tooltip("Optional: Ist DIESES Tutorial bereits abgeschlossen, wird das Folge-Tutorial oben gar nicht mehr " +
             "gestartet (z.B. 'Principle3Tutorial2'). Für den Fall, dass das Buch erst spät aufgenommen wird: " +
             "Der Guide würde sonst mit den Wegpunkten unten in den Principle-1-Raum zurücklaufen und dort " +
             "einen Hinweis abspielen, der längst überholt ist. Das Tagebuch selbst wird trotzdem freigeschaltet. " +
             "Leer = Folge-Tutorial startet immer.")]
    [SerializeField] private string skipPickupTutorialIfTutorialFinished;

    [Tooltip("Optional: zusätzliche Reaktionen beim ersten Aufnehmen (z.B. Sound, Partikel, Buch ausblenden).")]
    [SerializeField] private UnityEngine.Events.UnityEvent onFirstPickedUp;

    [Tooltip("Buch nach dem Aufnehmen ausblenden (es 'wandert' ins Tagebuch-UI). Aus = Buch bleibt als " +
             "physisches Objekt liegen.")]
    [SerializeField] private bool hideAfterPickup = false;

    /// <summary>
    /// Set on the first NotifyPickedUp and never cleared, so later pickups still return true from
    /// TryPickUp but repeat none of the side effects.
    /// </summary>
    private bool alreadyPickedUp = false;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads (DiaryManager present and diary unlocked) or
    /// any page has a problem; the second part allows pickup after a saved problem even with no
    /// DiaryManager in the scene.
    /// </summary>
    public bool CanBePickedUp =>
        DiaryManager.Instance != null && DiaryManager.Instance.IsDiaryUnlocked
        || DiaryEntryManager.HasAnyProblemEntry();

    public bool TryPickUp()
    {
        if (!CanBePickedUp)
        {
            Debug.Log("<color=orange>[DiaryBookPickup]</color> Noch nicht freigeschaltet – der Spieler muss " +
                      "zuerst an der Säule sein Problem eingeben (erst dann fährt die Glaswand herunter).");
            return false;
        }

        NotifyPickedUp();
        return true;
    }

    private void NotifyPickedUp()
    {
        if (alreadyPickedUp) return;
        // The flag is set before the DiaryManager check, so a first pickup with no DiaryManager
        // still counts and is not retried later.
        alreadyPickedUp = true;

        if (DiaryManager.Instance != null)
        {
            DiaryManager.Instance.UnlockDiary(ResolveFollowUpTutorialKey(), pickupGuideType, pickupGuideWaypoints);
            WorldObjectManager.Instance.TriggerObject("diary", false);
        }
        else Debug.LogError("[DiaryBookPickup] Kein DiaryManager in der Szene – Tagebuch kann nicht " +
                            "freigeschaltet werden.");

        onFirstPickedUp?.Invoke();

        // Hiding comes after the event, so listeners still run while the book is active.
        if (hideAfterPickup) gameObject.SetActive(false);
    }

    // Prueft die optionale "Danach keins mehr"-Box. Gibt den Tutorial-Key zurueck, der tatsaechlich gestartet
    // werden soll – oder null, wenn der Guide gar nicht mehr geholt werden soll.
    private string ResolveFollowUpTutorialKey()
    {
        // A blank skip key, or no TutorialManager to ask, means the check cannot apply, so the
        // configured key is returned unchanged.
        if (string.IsNullOrWhiteSpace(skipPickupTutorialIfTutorialFinished)) return pickupTutorialKey;
        if (TutorialManager.Instance == null) return pickupTutorialKey;

        if (TutorialManager.Instance.IsTutorialFinished(skipPickupTutorialIfTutorialFinished))
        {
            Debug.Log("<color=orange>[DiaryBookPickup]</color> Folge-Tutorial '" + pickupTutorialKey + "' wird " +
                      "NICHT gestartet: '" + skipPickupTutorialIfTutorialFinished + "' ist bereits abgeschlossen – " +
                      "der Guide würde sonst in den Principle-1-Raum zurücklaufen. Das Tagebuch ist trotzdem freigeschaltet.");
            return null;
        }

        return pickupTutorialKey;
    }
}
