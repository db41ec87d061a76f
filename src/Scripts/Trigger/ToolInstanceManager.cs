using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Lädt ToolSessionData.Instance und spawnt Player-Position, Guide,
/// statischen NPC und Collabs in der Szene.
/// </summary>
public class ToolInstanceManager : MonoBehaviour
{
    /// <summary>
    /// The first manager to run Awake becomes Instance; later ones remove only their own component.
    /// </summary>
    public static ToolInstanceManager Instance { get; private set; }
    /// <summary>
    /// Read by TutorialTrigger, whose colliders stay off while this is false.
    /// </summary>
    public static bool IsReady { get; private set; } = false;

    [Header("Prefabs")] [SerializeField] private GameObject picturePrefab;
    [Header("Referenzen für Scene Loading")] 
    [SerializeField] private GameObject player;

    private FullToolInstanceDto Current => ToolSessionData.Instance;

    /// <summary>
    /// Runs before the first scene loads, so IsReady starts false even if static values survive
    /// between play sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetReadyState()
    {
        IsReady = false;
    }
    private void Awake()
    {
        // Every load starts locked; only LoadAndSpawnToolInstanceAsync sets this back to true.
        IsReady = false; // Erzwingt den sauberen Start-Zustand bei jedem Laden

        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Debug.LogWarning("Zweiter ToolInstanceManager gefunden! Lösche nur die Komponente, nicht das ganze Objekt.");
            // Destroy(this) removes just this component and leaves the GameObject and its other
            // components alone.
            Destroy(this); 
        }
    }

    /// <summary>
    /// Speichert die aktuelle Position und Rotation des Player-Objekts in ToolSessionData.
    /// </summary>
    public void UpdatePlayerTransformInDto()
    {
        // Does nothing without a session or player; the existing PlayerPosition is then kept
        // unchanged.
        if (ToolSessionData.Instance == null || player == null) return;

        // Aktuelle Unity-Daten auslesen
        Vector3 pos = player.transform.position;
        // eulerAngles come back in the 0–360 range; loading turns them back into a rotation with
        // Quaternion.Euler.
        Vector3 rot = player.transform.eulerAngles; // Euler-Winkel
        Vector3 scale = player.transform.localScale;

        // In das bestehende DTO (ToolSessionData) zurückschreiben
        // Wir setzen die 'PlayerPosition' des Hauptobjekts, nicht des Guides
        ToolSessionData.Instance.PlayerPosition = new UnityVisualization
        {
            Position = new SerializableVector3 { X = pos.x, Y = pos.y, Z = pos.z },
            Rotation = new SerializableVector3 { X = rot.x, Y = rot.y, Z = rot.z },
            Scale = new SerializableVector3 { X = scale.x, Y = scale.y, Z = scale.z }
        };

        Debug.Log($"<color=cyan>[Sync]</color> Player Position ({pos}) im DTO gespeichert.");
    }
    /// <summary>
    /// Lädt die Instanz mit Player-Pos und Guide.
    /// </summary>
    public async Task LoadAndSpawnToolInstanceAsync()
    {
        IsReady = false; // Sicherstellen, dass Trigger noch gesperrt sind

        if (Current == null)
        {
            Debug.LogError("ToolInstanceManager: Keine ToolInstance zum Laden vorhanden!");
            // Releasing here even with no data means waiting triggers do not sit through their
            // full timeout.
            IsReady = true;
            return;
        }

        // Ein Frame warten, damit alle Manager in OnEnable/Awake initialisiert sind
        await Task.Yield();

// 1. PLAYER TELEPORT
if (player != null)
{
    if (Current.PlayerPosition?.Position != null)
    {
        Vector3 targetPosition = Current.PlayerPosition.Position;
        SerializableVector3 rot = Current.PlayerPosition.Rotation;

        // CharacterController kurzzeitig deaktivieren, um Konflikte zu vermeiden
        CharacterController cc = player.GetComponent<CharacterController>();
        // While enabled, a CharacterController can override a directly written transform position,
        // so it is switched off during the teleport.
        if (cc != null) cc.enabled = false;

        // Euler-Winkel aus dem DTO in Quaternion umwandeln
        Quaternion targetRotation = Quaternion.Euler(rot.X, rot.Y, rot.Z);

        // Direkt den Player-Transform setzen
        player.transform.position = targetPosition;
        player.transform.rotation = targetRotation;
        
        // WICHTIG: Physik-Engine erzwingen, dass Kollisionen und Layer sofort registriert werden
        Physics.SyncTransforms();

        // Wir warten kurz (100ms), damit Unity alle Collider-Daten aktualisiert
        await Task.Delay(100); 

        // Controller wieder einschalten
        if (cc != null) cc.enabled = true;

        Debug.Log($"[Teleport] Player erfolgreich auf {targetPosition} gesetzt.");
    }
}

        // 2. GUIDE INITIALISIEREN
        if (GuideManager.Instance != null)
        {
            // Übergib den Guide-Teil des DTOs an den Manager
            await GuideManager.Instance.InitializeGuideAsync(ToolSessionData.Instance.Guide.GuidePosition);
            Debug.Log($"✅ Laufender Guide ({ToolSessionData.Instance.Guide.Type}) erfolgreich initialisiert");
        }
        else
        {
            Debug.LogWarning("[ToolInstanceManager] Kein GuideManager in der Szene gefunden!");
        }
        // 3. STATISCHER NPC (PRE- ODER POST-TEST)
        if (StaticNPCManager.Instance != null)
        {
            StaticNPCManager.Instance.InitializeStaticNPC();

            Debug.Log($"✅ Statischer NPC ({ToolSessionData.Instance.Guide.Type}) erfolgreich am Prefab-Standort initialisiert");
        }
        else
        {
            Debug.LogWarning("[ToolInstanceManager] Kein StaticNPCManager in der Szene gefunden!");
        }

        // Clone
if (Current.Collabs != null && Current.Collabs.Count > 0)
{
    Debug.Log($"[ToolInstanceManager] Starte das Laden von {Current.Collabs.Count} Klonen...");

    // Den ModelMaterialChanger in der Szene finden, um auf seine Variablen zuzugreifen
    ModelMaterialChanger materialChanger = UnityEngine.Object.FindAnyObjectByType<ModelMaterialChanger>();

    if (materialChanger != null)
    {
        GameObject sourceModel = materialChanger.targetModel;
        List<Transform> spawnPoints = materialChanger.spawnPoints;

        if (sourceModel != null && spawnPoints != null && spawnPoints.Count > 0)
        {
            for (int i = 0; i < Current.Collabs.Count; i++)
        {
            // Clone i always uses spawn point i. For example, 5 collabs and 3 points spawn the
            // first three, then log once and stop.
            Collab cloneData = Current.Collabs[i];

// Sicherheitscheck auf vorhandene Spawnpunkte
            if (i >= spawnPoints.Count)
            {
                Debug.LogWarning($"[ToolInstanceManager] Nicht genug Spawnpunkte vorhanden! Klon '{cloneData.Name}' konnte nicht geladen werden.");
                break;
            }

            // FIXIERTER Spawnpunkt aus der Liste über den Index holen
            Transform fixedSpawnPoint = spawnPoints[i];

            // A null spawn point skips only this clone; its index is not reused by another clone.
            if (fixedSpawnPoint != null)
            {
                // Position des Spawnpunktes um 0.5 Einheiten nach oben anheben
                Vector3 elevatedPosition = fixedSpawnPoint.position + (Vector3.up * 0.5f);
                
                // Klon exakt an fixierter Position und Rotation instanziieren
                GameObject newClone = UnityEngine.Object.Instantiate(sourceModel, elevatedPosition, fixedSpawnPoint.rotation);
                // The name is built from Id, so two collabs with the same Id get identically named
                // objects.
                newClone.name = "TargetModel_Klon_" + cloneData.Id;

                // Physik hinzufügen & Constraints setzen
                Rigidbody rb = newClone.GetComponent<Rigidbody>();
                if (rb == null) rb = newClone.AddComponent<Rigidbody>();
                rb.useGravity = true; 
                // All rotation is frozen, so physics can move the clone but never tip it over.
                rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;

                // Collider absichern
                if (newClone.GetComponentInChildren<Collider>() == null)
                {
                    // Added only when the whole hierarchy has no collider. Height 2 centered at y
                    // 1 spans from the pivot up to 2 units above it.
                    CapsuleCollider capsule = newClone.AddComponent<CapsuleCollider>();
                    capsule.height = 2.0f;
                    capsule.center = new Vector3(0, 1.0f, 0);
                }

                // Material zuweisen
                if (!string.IsNullOrEmpty(cloneData.MaterialName))
                {
                    // Loads from Resources at "Materials/avatarmaterials/<MaterialName>", with no
                    // file extension.
                    Material mat = Resources.Load<Material>("Materials/avatarmaterials/" + cloneData.MaterialName);
                    if (mat != null)
                    {
                        foreach (var renderer in newClone.GetComponentsInChildren<MeshRenderer>()) renderer.material = mat;
                        foreach (var renderer in newClone.GetComponentsInChildren<SkinnedMeshRenderer>()) renderer.material = mat;
                        Debug.Log($"[ToolInstanceManager] Klon '{cloneData.Name}' hat das Material '{cloneData.MaterialName}' erhalten.");
                    }
                    else
                    {
                        Debug.LogWarning($"[ToolInstanceManager] Material '{cloneData.MaterialName}' konnte nicht im Resources-Ordner gefunden werden!");
                    }
                }

                // Namensschild mit Y-Scale Fix laden
                GameObject targetNameplatePrefab = materialChanger.nameBillboardPrefab;
                if (targetNameplatePrefab != null)
                {
                    // Y-Höhe basierend auf dem sich drehenden Renderer-Bounds korrigieren
                    float localYOffset = 2.0f; 
                    Renderer modelRenderer = newClone.GetComponentInChildren<Renderer>();
                    if (modelRenderer != null)
                    {
                        // The label height is the top of the first renderer's world bounds above
                        // the pivot, plus 0.3. For example, max.y 3.1 with pivot y 1.0 gives 2.4;
                        // with no renderer it stays 2.0.
                        localYOffset = (modelRenderer.bounds.max.y - newClone.transform.position.y) + 0.3f;
                    }

                    Vector3 worldSpawnPosition = newClone.transform.position + (Vector3.up * localYOffset);
                    GameObject nameplateInstance = UnityEngine.Object.Instantiate(targetNameplatePrefab, worldSpawnPosition, Quaternion.identity);
                    
                    // SetParent keeps world scale by default, which would distort the label under
                    // a scaled clone. Restoring localScale makes it scale with the clone instead.
                    Vector3 originalScale = nameplateInstance.transform.localScale;
                    nameplateInstance.transform.SetParent(newClone.transform);
                    nameplateInstance.transform.localScale = originalScale;

                    TMPro.TMP_Text nameLabel = nameplateInstance.GetComponentInChildren<TMPro.TMP_Text>();
                    if (nameLabel != null) nameLabel.text = cloneData.Name;
                    CollabNameplateStyle.Apply(nameplateInstance);
                    // BillboardText is added only when the prefab does not already carry one, so
                    // it never gets a duplicate.
                    if (nameplateInstance.GetComponent<BillboardText>() == null)
                    {
                        nameplateInstance.AddComponent<BillboardText>();
                    }
                }
            }
        }
        Debug.Log("<color=green>✔ Alle gespeicherten Klone wurden erfolgreich rekonstruiert!</color>");
    }
    else
    {
        Debug.LogError("[ToolInstanceManager] targetModel oder spawnPoints im ModelMaterialChanger sind leer oder fehlen!");
    }
    }
    else
    {
        Debug.LogError("[ToolInstanceManager] ModelMaterialChanger konnte in der Szene nicht gefunden werden. Klone wurden nicht geladen.");
    }
}

        // Finale Freigabe
        IsReady = true;
        
        // IsReady has just been set, so triggers are released before the guide is notified and
        // before the diary refresh.
        if (GuideManager.Instance != null) GuideManager.Instance.OnSceneInitialized();
        
        // Tagebucheinträge aktualisieren
        var diary = FindObjectOfType<DiaryEntryManager>(true);
        if (diary != null)
        {
            diary.RefreshPromptText();
        }
        
        
        Debug.Log("<color=green>[ToolInstanceManager]</color> Initialisierung abgeschlossen – Trigger sind jetzt freigegeben.");
    }

}
