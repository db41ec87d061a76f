/*
 * Gives every TMP text under a player object a shared outline material loaded from Resources, plus
 * a fixed outline width. The material is looked up only on first use. A failed lookup is
 * remembered, so the warning is logged once and Apply leaves texts unchanged from then on.
 */
using TMPro;
using UnityEngine;

public static class CollabNameplateStyle
{
    private const string OutlineMaterialResourcePath = "Fonts & Materials/LiberationSans SDF - Outline";
    private const float OutlineWidth = 0.2f;
    private static Material outlineMaterial;
    private static bool loadAttempted;

    private static Material OutlineMaterial
    {
        get
        {
            if (loadAttempted)
            {
                return outlineMaterial;
            }
            // Set before loading so a missing resource is not searched for again on later calls.
            loadAttempted = true;

            outlineMaterial = Resources.Load<Material>(OutlineMaterialResourcePath);
            if (outlineMaterial == null)
            {
                Debug.LogWarning($"<color=orange>[CollabNameplateStyle]</color> Material '{OutlineMaterialResourcePath}' nicht gefunden – die Namensschilder behalten das TMP-Standardmaterial.");
            }
            return outlineMaterial;
        }
    }

    /// <summary>
    /// Rahmt in einem Player-Prefab alle Schild-Texte (Nametag, VoiceStateIndicator) in dunkle Outline.
    /// root ist das Player-Root – aktiv oder inaktiv.
    /// </summary>
    public static void Apply(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        Material material = OutlineMaterial;
        if (material == null)
        {
            return;
        }

        // Includes inactive children, so texts under disabled objects are styled too.
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            text.fontSharedMaterial = material;
            text.outlineWidth = OutlineWidth;
        }
    }
}
