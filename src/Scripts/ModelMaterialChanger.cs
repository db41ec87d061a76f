/*
 * Lets the player pick a material from child buttons, applies it to a scene model, and creates
 * named copies of that model at spawn points that are saved into the session. Creating a copy
 * takes two steps that share lastClonedModel: OnCreateButtonClicked spawns the copy and opens the
 * name prompt, then OnNameConfirmed labels and saves it, or the cancel callback destroys it. The
 * material chosen last is stored by name with each saved copy.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;

public class ModelMaterialChanger : MonoBehaviour
{
    // Lokalisierter Standardname, falls kein Name eingegeben wurde.
    static readonly LocalizedString UnnamedCollabName = new LocalizedString("UI", "collab_unnamed");

    [Header("Ziel-Modell in der Szene")]
    [SerializeField] public GameObject targetModel;

    [Header("Spawn-Konfiguration")]
    [SerializeField] public List<Transform> spawnPoints;
    [SerializeField] public GameObject nameBillboardPrefab;

    [Header("UI-Auslöser")]
    [SerializeField] private Button createButton;

    /// <summary>
    /// Holds the copy between spawning and the name prompt's answer; null when no creation is
    /// pending.
    /// </summary>
    private GameObject lastClonedModel = null;
    /// <summary>
    /// Stays null until a material button is clicked, in which case copies are saved with
    /// "DefaultMaterial".
    /// </summary>
    private Material currentActiveMaterial;

    void Start()
    {
        if (targetModel == null)
        {
            Debug.LogError("[ModelMaterialChanger] Kein targetModel im Inspector zugewiesen!");
            return;
        }

        // Listener am Start anhängen (wie vorher direkt im OnClick aufgerufen zu werden).
        Button[] buttons = GetComponentsInChildren<Button>(true);

        foreach (Button btn in buttons)
        {
            if (btn == createButton) continue;
            Image btnImage = btn.GetComponent<Image>();
            if (btnImage != null && btnImage.material != null)
            {
                Material btnMaterial = btnImage.material;

                btn.onClick.AddListener(() => ChangeModelMaterial(btnMaterial));
            }
        }
    }

    private void ChangeModelMaterial(Material newMaterial)
    {
        if (targetModel == null || newMaterial == null) return;
        
        currentActiveMaterial = newMaterial;
        
        // Mesh and skinned renderers anywhere under the model get the material; other renderer
        // types keep theirs.
        MeshRenderer[] meshRenderers = targetModel.GetComponentsInChildren<MeshRenderer>();
        foreach (MeshRenderer renderer in meshRenderers)
        {
            renderer.material = newMaterial;
        }

        SkinnedMeshRenderer[] skinnedRenderers = targetModel.GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (SkinnedMeshRenderer renderer in skinnedRenderers)
        {
            renderer.material = newMaterial;
        }

        Debug.Log($"<color=green>✔ Material des Modells erfolgreich zu '{newMaterial.name}' gewechselt!</color>");
    }

    // Setzt den Klon sofort in die Szene und fragt danach den Namen ab.
    public void OnCreateButtonClicked()
    {
        // The number of saved collabs picks the next spawn point: with two saved collabs,
        // spawnPoints[2] is used. A cancelled copy is never added, so its slot is reused. Once
        // every point is used, or the point is missing, nothing spawns.
        int spawnIndex = ToolSessionData.Instance.Collabs.Count;
        if (spawnPoints == null || spawnIndex >= spawnPoints.Count) return;
        Transform currentSpawnPoint = spawnPoints[spawnIndex];
        if (currentSpawnPoint == null) return;

        lastClonedModel = Instantiate(targetModel, currentSpawnPoint.position, currentSpawnPoint.rotation);
        lastClonedModel.name = targetModel.name + "_Klon";

        // The copy falls under gravity but cannot tip over; a Rigidbody is added if the model has
        // none.
        Rigidbody rb = lastClonedModel.GetComponent<Rigidbody>();
        if (rb == null) rb = lastClonedModel.AddComponent<Rigidbody>();
        rb.useGravity = true;
        rb.constraints = RigidbodyConstraints.FreezeRotation;

        // A 2-unit capsule resting on the pivot is added only when no child has a collider, so the
        // falling copy can land on the ground.
        if (lastClonedModel.GetComponentInChildren<Collider>() == null)
        {
            CapsuleCollider capsule = lastClonedModel.AddComponent<CapsuleCollider>();
            capsule.height = 2f;
            capsule.center = new Vector3(0f, 1f, 0f);
        }

        // Until one of the two callbacks runs, lastClonedModel points at the unsaved copy.
        CollabNamePrompt.Show(
            OnNameConfirmed,
            () =>
            {
                // Abbruch – Klon wieder aus der Szene entfernen.
                if (lastClonedModel != null) Destroy(lastClonedModel);
                lastClonedModel = null;
            }
        );
    }

    /// <summary>
    /// Labels the pending copy, saves it as a Collab under the same Guid that names the object, and
    /// then clears the pending reference.
    /// </summary>
    private async void OnNameConfirmed(string enteredName)
    {
        Guid cloneGuid = Guid.NewGuid();

        if (lastClonedModel == null) return;

        if (string.IsNullOrEmpty(enteredName))
        {
            enteredName = UnnamedCollabName.GetLocalizedString();
        }

        if (nameBillboardPrefab != null)
        {
            // The label height above the pivot is the top of the first child renderer's bounds
            // plus 0.3. With the bounds top at y 5.1 and the pivot at 3.0 it is 2.4; without a
            // renderer it stays 2.0.
            float dynamicHeight = 2.0f;
            Renderer clonedRenderer = lastClonedModel.GetComponentInChildren<Renderer>();
            if (clonedRenderer != null)
            {
                dynamicHeight = clonedRenderer.bounds.max.y - lastClonedModel.transform.position.y + 0.3f;
            }
            
            lastClonedModel.name = $"TargetModel_Klon_{cloneGuid}";
            
            Vector3 labelPos = lastClonedModel.transform.position + (Vector3.up * dynamicHeight);
            GameObject label = Instantiate(nameBillboardPrefab, labelPos, Quaternion.identity);
            
            // SetParent keeps world scale by changing localScale; restoring the prefab's
            // localScale makes the label scale along with the copy instead.
            Vector3 originalLocalScale = label.transform.localScale; 
            label.transform.SetParent(lastClonedModel.transform);
            label.transform.localScale = originalLocalScale;

            TMPro.TMP_Text textComponent = label.GetComponentInChildren<TMPro.TMP_Text>();
            if (textComponent != null)
            {
                textComponent.text = enteredName; 
            }

            CollabNameplateStyle.Apply(label);

            if (label.GetComponent<BillboardText>() == null)
            {
                label.AddComponent<BillboardText>();
            }
        }

        // Without a session or API service, the copy stays in the scene but is not saved.
        if (ToolSessionData.Instance != null && ApiService.Instance != null)
        {
            string activeMatName = currentActiveMaterial != null ? currentActiveMaterial.name : "DefaultMaterial";
            
            var newCollab = new Collab
            {
                Id = cloneGuid,
                Name = enteredName,
                MaterialName = activeMatName 
            };
            
            // Adding to Collabs also advances the spawn index used by the next
            // OnCreateButtonClicked.
            ToolSessionData.Instance.Collabs.Add(newCollab);
            
            await ApiService.Instance.UpdateToolInstanceAsync(ToolSessionData.Instance);
            
            Debug.Log($"<color=green>✔ Klon mit Material '{activeMatName}' erfolgreich im Cloud-Backend gespeichert!</color>");
        }

        // Cleared only after the save finishes, so the copy stays pending while the request runs.
        lastClonedModel = null;
    }
}
