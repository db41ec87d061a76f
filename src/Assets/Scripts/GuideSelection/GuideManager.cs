/*
 * Keeps a single scene-wide instance that activates one guide model chosen from the session's
 * guide type. It tags the model, teleports it to a saved pose, and restores a pending tutorial
 * wait. Tutorial starts requested before OnSceneInitialized are buffered, then replayed. A started
 * tutorial goes either to a moving AnimalGuide, which follows waypoints, or to a static NPC
 * obtained from StaticNPCManager. UpdateGuidePositionInSessionAsync writes the model's current
 * pose back into the session and sends the session to the API.
 */
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Zentrale Verwaltung bewegter und statischer KI-Hilfe-Instanzen.
/// </summary>
public class GuideManager : MonoBehaviour
{
    public static GuideManager Instance { get; private set; }

    [Header("Tier-Modelle in der Szene oder Prefabs")]
    [SerializeField] private GameObject[] guideModels;

    private GameObject activeGuideInstance;
    private bool guideInitialized; // sind finale Positionen gesetzt?
    private bool hasPendingStart;  // ist ein Tutorial vor der Initialisierung eingetroffen?
    private GuideType pendingType;
    private List<Transform> pendingWaypoints;
    private string pendingKey;

    public GameObject ActiveGuideInstance => activeGuideInstance;

    private void Awake()
    {
        // The first instance wins. A later duplicate destroys its whole GameObject, not only this
        // component.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public async Task InitializeGuideAsync(UnityVisualization savedPosition)
    {
        // The numeric value of the session's GuideEnum is used directly as the array index, so
        // guideModels must be ordered to match the enum's values. An out-of-range or empty slot
        // only logs an error, and positioning is then skipped because activeGuideInstance stays
        // null.
        int index = (int)ToolSessionData.Instance.Guide.Type;
        // 1. Alle Tiermodelle ausblenden, um ein Überlappen zu vermeiden
        foreach (var model in guideModels)
        {
            if (model != null) model.SetActive(false);
        }

        // 2. Wähle das Tier-Modell aus dem Index anhand des enum und aktiviere es
        if (index >= 0 && index < guideModels.Length && guideModels[index] != null)
        {
            activeGuideInstance = guideModels[index];

            // Das Prefab aus der Kindhierarchie des Managers lösen, um korrekt Weltkoordinaten zu nutzen
            activeGuideInstance.transform.parent = null;


            activeGuideInstance.SetActive(true);


            string interactTag = "ePress";
            // Assigning a tag that is not defined in the project throws. The exception is caught
            // here, so the pose restore and waiting-state restore below still run.
            try
            {
                // Tag für die Buttons setzen
                activeGuideInstance.tag = interactTag;
                activeGuideInstance.transform.root.gameObject.tag = interactTag;
                // Recursion tags every descendant as well, so a hit on any child collider also
                // carries the interact tag.
                SetTagRecursively(activeGuideInstance.transform, interactTag);

                Debug.Log($"<color=green>[GuideManager]</color> {activeGuideInstance.name} erfolgreich getagged! Aktueller Tag im Code: '{activeGuideInstance.tag}'");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[GuideManager] Fehler beim Setzen des Tags: {ex.Message}. Ist der Tag '{interactTag}' wirklich in den Unity Project Settings angelegt?");
            }
        }
        else
        {
            Debug.LogError($"[GuideManager] Kein Modell für Index {index} gefunden!");
        }

        // A null savedPosition or a missing Position keeps the model where the scene placed it. A
        // missing Rotation yields Euler(0,0,0), the identity rotation.
        if (savedPosition?.Position != null)
        {
            Vector3 savedPos = new Vector3(savedPosition.Position.X, savedPosition.Position.Y, savedPosition.Position.Z);
            Quaternion savedRot = Quaternion.Euler(savedPosition.Rotation != null
                ? new Vector3(savedPosition.Rotation.X, savedPosition.Rotation.Y, savedPosition.Rotation.Z)
                : Vector3.zero);

            if (activeGuideInstance != null)
            {
                // Verhindert, dass der CharacterController die Position beim Teleportieren überschreibt
                CharacterController controller = activeGuideInstance.GetComponent<CharacterController>();
                if (controller != null) controller.enabled = false;

                activeGuideInstance.transform.SetPositionAndRotation(savedPos, savedRot);
                
                Physics.SyncTransforms(); // Zwingt Unity, die neue Position sofort anzuwenden
                
                // CharacterController wieder aktivieren
                await Task.Delay(100); 
                // The controller stays off for 100 ms after the teleport. The returned task
                // completes only after it has been switched back on.
                if (controller != null) controller.enabled = true;
            }

        }

        var guide = ToolSessionData.Instance?.Guide;
        // The wait is restored only when the flag is set and a key is present, and only if the
        // active model carries an AnimalGuide component.
        if (guide != null && guide.IsWaitingForInteraction && !string.IsNullOrEmpty(guide.PendingTutorialKey))
        {
            if (activeGuideInstance != null)
            {
                AnimalGuide animalGuide = activeGuideInstance.GetComponent<AnimalGuide>();
                if (animalGuide != null)
                {
                    animalGuide.RestoreWaitingState(guide.PendingTutorialKey);
                }
            }
        }
    }


    /// <summary>
    /// Wird von TutorialManager.Start aufgerufen, sobald alle BubbleTargets in der Szene aktiv sind.
    /// Danach dürfen Tutorial-Aufträge wirklich an den Guide gehen.
    /// </summary>
    public void OnSceneInitialized()
    {
        // The flag is set before the replay so that the replayed StartGuide passes the check
        // instead of buffering itself again.
        guideInitialized = true;

        if (hasPendingStart)
        {
            hasPendingStart = false;
            Debug.Log($"<color=green>[GuideManager]</color> Führe gepufferten StartGuide('{pendingKey}') nach abgeschlossener Initialisierung aus.");
            StartGuide(pendingType, pendingWaypoints, pendingKey);
        }
    }

    private void SetTagRecursively(Transform parent, string tagName)
    {
        parent.gameObject.tag = tagName;
        foreach (Transform child in parent)
        {
            SetTagRecursively(child, tagName);
        }
    }

    public bool StartGuide(GuideType guideType, List<Transform> waypoints, string tutorialKey)
    {
        // Solange die Szene noch lädt, sind die BubbleTargets noch keine finalen Positionen.
        // Das Tutorial wird kurz gepuffert, damit der Guide nicht auf den Start-Spawnpunkt fährt.
        if (!guideInitialized)
        {
            Debug.Log($"<color=orange>⏸️ [GuideManager]</color> StartGuide('{tutorialKey}') kam vor der Initialisierung – wird gepuffert.");
            // Only one start is kept, so a second early call overwrites the first. The caller gets
            // true even though nothing has run yet.
            hasPendingStart = true;
            pendingType = guideType;
            pendingWaypoints = waypoints;
            pendingKey = tutorialKey;
            return true;
        }

        switch (guideType) 
        {
            case GuideType.MovingGuide:
                AnimalGuide activeGuide = null;
                if (activeGuideInstance != null)
                {
                    activeGuide = activeGuideInstance.GetComponent<AnimalGuide>();
                }
                // If the active model has no enabled AnimalGuide, the scene is searched instead.
                // Failing that, the call reports false.
                if (activeGuide == null || !activeGuide.enabled) activeGuide = FindObjectOfType<AnimalGuide>();
                if (activeGuide == null || !activeGuide.enabled)
                {
                    Debug.LogWarning("<color=yellow>⚠️ [GuideManager]</color> Kein aktiver AnimalGuide für " + tutorialKey + "!");
                    return false;
                }

                // Setze den Sprechblasen-Anker im TutorialManager auf den laufenden Guide
                if (TutorialManager.Instance != null)
                {
                    // The bubble anchor is moved to the walking guide before the path starts, so
                    // the tutorial text follows it.
                    TutorialManager.Instance.SetCanvasTarget(activeGuide.transform);
                }

                activeGuide.StartPath(waypoints, tutorialKey);
                return true;

            case GuideType.StaticNPC: 
                AnimalStaticNPC activeNpc = null;
                if (StaticNPCManager.Instance != null)
                {
                    GameObject activeObj = StaticNPCManager.Instance.GetActiveStaticNPC();
                    if (activeObj != null)
                    {
                        activeObj.TryGetComponent(out activeNpc);
                    }
                }
                // If the manager supplies no NPC with this component, the scene is searched as a
                // fallback.
                if (activeNpc == null) activeNpc = FindObjectOfType<AnimalStaticNPC>();
                if (activeNpc == null)
                {
                    Debug.LogWarning("<color=yellow>⚠️ [GuideManager]</color> Kein aktiver AnimalStaticNPC für " + tutorialKey + "!");
                    return false;
                }

                // Tutorial starten
                activeNpc.StartInteraction(tutorialKey);
                return true; 
                
                
            default:
                // Any other GuideType value is reported as not started.
                return false;
        }

    }

    public async Task UpdateGuidePositionInSessionAsync()
    {
        // With no active model or no session there is nothing to record, and no request is sent.
        if (activeGuideInstance == null || ToolSessionData.Instance == null) return;

        Transform trans = activeGuideInstance.transform;
        Vector3 pos = trans.position;
        // eulerAngles returns values from 0 to 360. A yaw of -90 is therefore stored as 270, which
        // Quaternion.Euler restores to the same rotation in InitializeGuideAsync.
        Vector3 rot = trans.rotation.eulerAngles;

        // 1. Aktualisiere das lokale DTO
        ToolSessionData.Instance.Guide.GuidePosition= new UnityVisualization
        {
            Position = new SerializableVector3 { X = pos.x, Y = pos.y, Z = pos.z },
            Rotation = new SerializableVector3 { X = rot.x, Y = rot.y, Z = rot.z },
            Scale = new SerializableVector3 { X = 1f, Y = 1f, Z = 1f } // Tiere behalten meist ihren Scale im Spiel
        };

        Debug.Log($"[GuideManager] Position von {ToolSessionData.Instance.Guide.Type} gespeichert: {pos}");

        // 2. An die Datenbank senden
        if (ApiService.Instance != null)
        {
            // The whole session object is sent. The local GuidePosition above stays updated even
            // if this request fails or ApiService is missing.
            bool success = await ApiService.Instance.UpdateToolInstanceAsync(ToolSessionData.Instance);
            if (success)
            {
                Debug.Log("<color=green>[GuideManager]</color> Guide-Position erfolgreich in der Datenbank gespeichert.");
            }
            else
            {
                Debug.LogError("[GuideManager] Fehler beim Speichern der Guide-Position in der Datenbank.");
            }
        }
    }
}
