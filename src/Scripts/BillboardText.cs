/*
 * Keeps a world-space nameplate parallel to the main camera every frame. When the option is on, it
 * can also draw the text, the background images and the canvases in front of everything while the
 * player is inside an overlay zone. Start caches the child canvases, the TMP texts that have an
 * overlay shader and, if enabled, the other Graphics. It then applies the zone's current state and
 * subscribes to its change event. SetRenderOnTop swaps shaders, materials and sorting orders
 * between the cached normal and overlay values, and OnDestroy destroys the material instances
 * created while caching.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Richtet ein Namensschild (World-Space-Canvas) immer zur Kamera aus.
/// </summary>
public class BillboardText : MonoBehaviour
{
    [Header("Immer im Vordergrund")]
    [Tooltip("Rendert das Namensschild vor allem anderen, solange der Spieler in einer BillboardOverlayZone steht. Außerhalb der Zone wird normal gerendert (Schild verschwindet hinter Wänden).")]
    [SerializeField] private bool renderOnTopInZone = true;
    
    [Tooltip("Auch den Hintergrund/Rahmen des Schildes (Image-Komponenten) durchscheinen lassen, nicht nur den Text.")]
    [SerializeField] private bool includeBackground = true;

    [Tooltip("Sorting Order des Canvas im Overlay-Modus – höher heißt weiter vorne gegenüber anderer transparenter Geometrie.")]
    [SerializeField] private int overlaySortingOrder = 100;

    private readonly List<TextTarget> textTargets = new List<TextTarget>();
    private readonly List<GraphicTarget> graphicTargets = new List<GraphicTarget>();
    private readonly List<Canvas> canvases = new List<Canvas>();
    /// <summary>
    /// Parallel to canvases: entry i holds the authored sorting order of canvases[i], which is
    /// restored when overlay mode ends.
    /// </summary>
    private readonly List<int> normalSortingOrders = new List<int>();
    private readonly List<Material> runtimeMaterials = new List<Material>();

    private Transform mainCameraTransform;
    /// <summary>
    /// Starts false, so an initial SetRenderOnTop(false) does nothing and the plate keeps its
    /// authored look.
    /// </summary>
    private bool isOnTop;

    private void Start()
    {
        if (Camera.main != null)
        {
            mainCameraTransform = Camera.main.transform;
        }

        // With the option off, nothing is cached and no subscription is made, so only the camera
        // alignment in LateUpdate remains.
        if (!renderOnTopInZone)
        {
            return;
        }

        CacheRenderTargets();
        // Caching must come first, otherwise this switch would find empty lists and nothing would
        // change until the zone state flipped again.
        SetRenderOnTop(BillboardOverlayZone.PlayerInside);
        BillboardOverlayZone.PlayerInsideChanged += SetRenderOnTop;
    }

    private void LateUpdate()
    {
        if (mainCameraTransform == null) return;

        // Aligns forward with the camera's forward instead of aiming at the camera position, and
        // uses the camera's up as up, so the plate stays parallel to the screen. For example, a
        // camera yawed 90° looks along +X, so the plate looks at position + (1,0,0).
        transform.LookAt(transform.position + mainCameraTransform.rotation * Vector3.forward,
                         mainCameraTransform.rotation * Vector3.up);
    }

    private void OnDestroy()
    {
        BillboardOverlayZone.PlayerInsideChanged -= SetRenderOnTop;

        foreach (Material material in runtimeMaterials)
        {
            if (material != null)
            {
                Destroy(material);
            }
        }
        runtimeMaterials.Clear();
    }

    private void CacheRenderTargets()
    {
        foreach (Canvas canvas in GetComponentsInChildren<Canvas>(true))
        {
            canvases.Add(canvas);
            normalSortingOrders.Add(canvas.sortingOrder);
        }

        foreach (TMP_Text text in GetComponentsInChildren<TMP_Text>(true))
        {
            Shader overlayShader = FindOverlayShaderFor(text.fontSharedMaterial);
            if (overlayShader == null)
            {
                continue;
            }

            // Reading fontMaterial gives this text its own material instance, so the shader swap
            // changes only this plate and not other texts that share the font asset. The instance
            // is tracked so it can be destroyed later.
            Material material = text.fontMaterial;
            runtimeMaterials.Add(material);
            textTargets.Add(new TextTarget
            {
                material = material,
                normalShader = material.shader,
                overlayShader = overlayShader
            });
        }

        if (!includeBackground)
        {
            return;
        }

        // Einfaches "immer im Vordergrund" ohne Tiefentest für die Hintergrund-Images.
        Shader backgroundShader = Shader.Find("UI/AlwaysOnTop");
        if (backgroundShader == null)
        {
            Debug.LogWarning("[BillboardText] Shader 'UI/AlwaysOnTop' nicht gefunden – Hintergrund des Schildes bleibt verdeckbar.");
            return;
        }

        foreach (Graphic graphic in GetComponentsInChildren<Graphic>(true))
        {
            if (graphic is TMP_Text) continue; // wird bereits oben über den Font-Shader gerendert
            Material overlayMaterial = new Material(backgroundShader);
            runtimeMaterials.Add(overlayMaterial);
            graphicTargets.Add(new GraphicTarget
            {
                graphic = graphic,
                normalMaterial = graphic.material,
                overlayMaterial = overlayMaterial
            });
        }
    }

    public void SetRenderOnTop(bool onTop)
    {
        // Repeated zone events with the same value return here without touching any material.
        if (!renderOnTopInZone || isOnTop == onTop)
        {
            return;
        }
        isOnTop = onTop;

        foreach (TextTarget target in textTargets)
        {
            if (target.material == null) continue;
            target.material.shader = onTop ? target.overlayShader : target.normalShader;
            // 3000 is Unity's Transparent queue and 4000 its Overlay queue, so in overlay mode the
            // text is drawn after the regular transparent geometry.
            target.material.renderQueue = onTop ? 4000 : 3000;
        }

        foreach (GraphicTarget target in graphicTargets)
        {
            if (target.graphic == null) continue;
            target.graphic.material = onTop ? target.overlayMaterial : target.normalMaterial;
        }

        for (int i = 0; i < canvases.Count; i++)
        {
            if (canvases[i] == null) continue;
            canvases[i].sortingOrder = onTop ? overlaySortingOrder : normalSortingOrders[i];
        }
    }

    /// <summary>
    /// Ermittelt zum benutzten Font-Shader den passenden "… Overlay"-Shader.
    /// Null bei Overlay-Shadern selbst (keine Doppelverarbeitung) und bei
    /// Bitmap-Fonts ohne Overlay-Variante (bleiben verdeckbar).
    /// </summary>
    private Shader FindOverlayShaderFor(Material fontMaterial)
    {
        if (fontMaterial == null || fontMaterial.shader == null)
        {
            return null;
        }

        string shaderName = fontMaterial.shader.name;
        // For example, "TextMeshPro/Distance Field" leads to a lookup of "TextMeshPro/Distance
        // Field Overlay". A name that already contains "Overlay" yields null, so that text is not
        // cached.
        if (shaderName.Contains("Overlay"))
        {
            return null;
        }

        Shader overlayShader = Shader.Find(shaderName + " Overlay");
        if (overlayShader == null)
        {
            // Generic fallback for font shaders without a matching variant. Shader.Find only finds
            // shaders included in the build, as the warning below says.
            overlayShader = Shader.Find("TextMeshPro/Distance Field Overlay");
        }

        if (overlayShader == null)
        {
            Debug.LogWarning($"[BillboardText] Kein Overlay-Shader für '{shaderName}' gefunden. Die TMP-Overlay-Shader müssen unter Project Settings > Graphics > Always Included Shaders eingetragen sein.");
        }

        return overlayShader;
    }

    private struct GraphicTarget
    {
        public Graphic graphic;
        public Material normalMaterial;
        public Material overlayMaterial;
    }

    private struct TextTarget
    {
        public Material material;
        public Shader normalShader;
        public Shader overlayShader;
    }
}
