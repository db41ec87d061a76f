/*
 * Keeps a single scene-wide instance holding one static animal model per guide type. All models
 * are hidden on Awake. InitializeStaticNPC shows only the model matching the session's guide and
 * places it at the spawn point. GuideManager retrieves that model through GetActiveStaticNPC.
 */
using UnityEngine;

public class StaticNPCManager : MonoBehaviour
{
    public static StaticNPCManager Instance { get; private set; }

    [Header("Statische Tier-Modelle am Standpunkt")]
    [SerializeField] private GameObject[] staticAnimalModels;

    [Header("Spawnpunkt")]
    [Tooltip("Verschiebbarer Spawnpunkt für den statischen NPC. Leer lassen, um die Position dieses Managers zu verwenden.")]
    [SerializeField] private Transform spawnPoint;

    private GameObject activeStaticNPC;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            // Destroy takes effect at the end of the frame, so a duplicate still hides its own
            // models in the loop below.
            Destroy(gameObject);
        }

        // Beim Start der Szene alle Modelle einmalig verstecken
        foreach (var model in staticAnimalModels)
        {
            if (model != null) model.SetActive(false);
        }
    }

    public void InitializeStaticNPC()
    {
        if (ToolSessionData.Instance == null || ToolSessionData.Instance.Guide == null)
        {
            Debug.LogWarning("[StaticNPCManager] Keine Session-Daten vorhanden. Kann NPC nicht initialisieren.");
            return;
        }

        GuideEnum guideType = ToolSessionData.Instance.Guide.Type;
        // The enum's numeric value indexes staticAnimalModels directly, so the array order must
        // match the enum's values.
        int index = (int)guideType;

        // Alle alten Modelle konsequent ausblenden
        foreach (var model in staticAnimalModels)
        {
            if (model != null) model.SetActive(false);
        }

        if (index >= 0 && index < staticAnimalModels.Length && staticAnimalModels[index] != null)
        {
            activeStaticNPC = staticAnimalModels[index];

            // An unassigned spawn point falls back to this manager's own transform.
            Transform targetTransform = spawnPoint != null ? spawnPoint : transform;

            // 1. Aktiviere das spezifische Modell ZUERST einmal
            activeStaticNPC.SetActive(true);

            // 2. Deaktiviere den Controller kurz für den Teleport-Vorgang
            CharacterController controller = activeStaticNPC.GetComponent<CharacterController>();
            if (controller != null) controller.enabled = false;

            // 3. Setze die Position & Rotation endgültig
            activeStaticNPC.transform.SetPositionAndRotation(targetTransform.position, targetTransform.rotation);
            
            Physics.SyncTransforms();

            // Unlike a delayed re-enable, the controller is switched back on within the same call,
            // right after the transforms are synced.
            if (controller != null) controller.enabled = true;
            
            Debug.Log($"[StaticNPCManager] Statischen NPC aktiviert: {guideType} bei Position {targetTransform.position}");
        }
        else
        {
            Debug.LogError($"[StaticNPCManager] Kein statisches Modell für Index {index} ({guideType}) zugewiesen!");
        }
    }

    public GameObject GetActiveStaticNPC()
    {
        // Returns null until InitializeStaticNPC has succeeded once.
        return activeStaticNPC;
    }
}
