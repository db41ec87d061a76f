using UnityEngine;
using TMPro;

/// <summary>
/// Macht die RENRIREN-Einblendungen optisch gleich: jeder hier angewendete Text bekommt
/// die einheitliche Overlay-Font-Material-Variante (<see cref="OverlayMaterialResourcePath"/>).
/// Ist das Material nicht ladbar, bleibt das TMP-Standardmaterial aktiv und
/// die RENRIREN-Oberflächen funktionieren weiterhin vollständig.
/// </summary>
public static class RenrirenTextStyle
{
    /// <summary>Zentral definierter Material-Pfad im Resources-Ordner.</summary>
    private const string OverlayMaterialResourcePath = "Fonts & Materials/LiberationSans SDF - RENRIREN";

    private static Material textMaterial;
    /// <summary>
    /// A failed load is remembered too, so Resources.Load and the warning run only once per
    /// session.
    /// </summary>
    private static bool loadAttempted;

    private static Material TextMaterial
    {
        get
        {
            if (loadAttempted) return textMaterial;
            loadAttempted = true;
            textMaterial = Resources.Load<Material>(OverlayMaterialResourcePath);
            if (textMaterial == null)
                Debug.LogWarning($"<color=orange>[RenrirenTextStyle]</color> Material '{OverlayMaterialResourcePath}' " +
                                 "nicht gefunden – die RENRIREN-Texte behalten das TMP-Standardmaterial.");
            return textMaterial;
        }
    }

    /// <summary>Weist einer TMP-Komponente die einheitliche Overlay-Font-Material-Variante zu.</summary>
    public static void Apply(TMP_Text text)
    {
        if (text == null) return;
        Material mat = TextMaterial;
        if (mat == null) return;
        // All texts share this one material asset, and no copy is made per text.
        text.fontSharedMaterial = mat;
    }

    /// <summary>Überschreibt jede TMP-Komponente innerhalb einer Hierarchie (auch inaktive)
    /// mit dem einheitlichen Material.</summary>
    public static void ApplyToHierarchy(GameObject root)
    {
        if (root == null) return;
        // The true argument includes inactive children, so hidden panels are styled before they
        // are shown.
        TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);
        foreach (TMP_Text text in texts)
            Apply(text);
    }
}
