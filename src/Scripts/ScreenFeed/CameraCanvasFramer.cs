/*
 * Each frame, and in edit mode too, the camera fits a rectangle into its view. The rectangle comes
 * from the renderers under the frame target or the canvas, measured in the canvas's right/up axes,
 * and falls back to the canvas rectangle when no enabled renderer is found. Optionally the camera
 * is moved onto the rectangle's centre line at its current distance and turned to face the canvas.
 * Then the field of view is set so the rectangle plus margin fills the view. Orthographic cameras
 * are left untouched.
 */
using UnityEngine;

/// <summary>
/// Skaliert die Kamera in jedem Frame so, dass das Canvas (bzw. das Frame-Target)
/// lückenlos die Bildmitte füllt. FOV immer AUF die Fläche ziehen (heranzoomen
/// wie beim Fernseher), plus Blick/Parallaxe korrigieren.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(Camera))]
public class CameraCanvasFramer : MonoBehaviour
{
    [Tooltip("Das Canvas. Leer = automatisch das übergeordnete Canvas dieser Kamera. Liefert Ebene/Ausrichtung und dient als Rahmen, solange kein Frame-Target gesetzt ist.")]
    [SerializeField] private RectTransform targetCanvas;
    [Tooltip("Optional: Objekt, dessen gesamte Renderer-Ausdehnung eingepasst wird (z. B. der TV mit Rahmen). Leer = Renderer unterhalb des Canvas (falls aktiviert) bzw. das Canvas-Rechteck.")]
    [SerializeField] private Transform frameTarget;

    /// <summary>
    /// Each half-size is scaled by (1 + margin), so 0.02 widens the framed area by 2 % overall.
    /// </summary>
    [Tooltip("Zusätzlicher Rand als Anteil (0 = randlos bündig, 0.02 = 2 % Luft ringsum).")]
    [SerializeField, Range(0f, 0.25f)] private float margin = 0f;
    [Tooltip("Wenn kein Frame-Target gesetzt ist: alle Renderer unterhalb des Canvas mit einrahmen (z. B. einen als Kind eingehängten TV). Kein Verdrahten nötig.")]
    [SerializeField] private bool includeChildRenderers = true;
    [Tooltip("Kamera vor die Mitte der eingepassten Fläche setzen und darauf ausrichten (korrigiert seitliche Versätze).")]
    [SerializeField] private bool recenter = true;

    /// <summary>
    /// Reused buffer for GetWorldCorners, which avoids allocating every frame.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];
    private Camera cam;
    private Renderer[] frameRenderers;
    /// <summary>
    /// Root that frameRenderers was collected from; a different root forces a new collection.
    /// </summary>
    private Transform cachedRendererRoot;

    private void OnEnable()
    {
        cam = GetComponent<Camera>();
        ResolveCanvas();
    }

    private void ResolveCanvas()
    {
        if (targetCanvas != null) return;

        Canvas parentCanvas = GetComponentInParent<Canvas>();
        if (parentCanvas != null)
            targetCanvas = parentCanvas.transform as RectTransform;
    }

    private void LateUpdate()
    {
        if (cam == null) cam = GetComponent<Camera>();
        if (targetCanvas == null) ResolveCanvas();
        // The zoom works by changing the perspective field of view, so it has no meaning for an
        // orthographic camera.
        if (cam == null || targetCanvas == null || cam.orthographic) return;

        // Bildschirm-Basis = Canvas (Ebene und Ausrichtung)
        Vector3 normal = targetCanvas.forward,
                right = targetCanvas.right,
                up = targetCanvas.up;

        Vector3 target;
        float width, height;
        if (!TryGetTargetFrame(right, up, normal, out target, out width, out height))
            GetCanvasFrame(out target, out width, out height);

        // Projektions-Ebene maßstäblich (in derselben Tiefe wie das Canvas)
        float d = Mathf.Abs(Vector3.Dot(cam.transform.position - target, normal));

        // Kamera vor die Canvas setzen (falls seitlich verschoben)
        if (recenter)
        {
            // Keeps the camera on the side of the plane it already occupies; a camera exactly in
            // the plane counts as the positive side.
            float side = Vector3.Dot(cam.transform.position - target, normal) < 0 ? -1f : 1f;
            cam.transform.position = target + normal * (side * d);
            // Looks against the normal of that side, toward the plane, with the canvas up as
            // screen up, so canvas and image stay aligned.
            cam.transform.rotation = Quaternion.LookRotation(-side * normal, up);
        }

        // A camera lying in the plane would need a 180° view, so the FOV is not changed; any
        // recentering above has still been applied.
        if (d < 1e-4f) return;

        float visHalfW = width * 0.5f * (1f + margin);
        float visHalfH = height * 0.5f * (1f + margin);

        // FOV EXAKT auf die Ecken ziehen = heranzoomen wie beim TV.
        // Die engere Richtung bestimmt das vertikale FOV.
        float fovV = 2f * Mathf.Atan2(visHalfH, d) * Mathf.Rad2Deg;
        // The horizontal half-width is divided by aspect to get the vertical FOV it needs.
        // Example: width 2, height 1, margin 0, d 1, aspect 16/9 gives fovV ≈ 53.1° and fovH ≈
        // 58.7°, so the width decides.
        float fovH = 2f * Mathf.Atan2(visHalfW / cam.aspect, d) * Mathf.Rad2Deg;
        cam.fieldOfView = Mathf.Clamp(Mathf.Max(fovV, fovH), 1f, 179f);
    }

    /// <summary>Rahmen aus dem Canvas-Rechteck selbst.</summary>
    private void GetCanvasFrame(out Vector3 center, out float width, out float height)
    {
        targetCanvas.GetWorldCorners(corners);
        center = (corners[0] + corners[2]) * 0.5f;
        // Unity's corner order is bottom-left, top-left, top-right, bottom-right, so 0–3 is the
        // width and 0–1 the height.
        width = Vector3.Distance(corners[0], corners[3]);
        height = Vector3.Distance(corners[0], corners[1]);
    }

    /// <summary>
    /// Rahmen aus der gesamten Renderer-Ausdehnung des Frame-Targets
    /// (bzw. der Renderer unterhalb des Canvas), in der Canvas-Ebene gemessen.
    /// </summary>
    private bool TryGetTargetFrame(Vector3 right, Vector3 up, Vector3 normal, out Vector3 center, out float width, out float height)
    {
        center = Vector3.zero;
        width = 0f;
        height = 0f;

        Transform root = frameTarget != null ? frameTarget : (includeChildRenderers ? targetCanvas : null);
        if (root == null) return false;

        // The list is collected again only if it is missing, empty, or belongs to another root.
        if (frameRenderers == null || frameRenderers.Length == 0 || cachedRendererRoot != root)
        {
            frameRenderers = root.GetComponentsInChildren<Renderer>();
            cachedRendererRoot = root;
        }
        if (frameRenderers.Length == 0) return false;

        bool any = false;
        Bounds bounds = default;
        foreach (Renderer r in frameRenderers)
        {
            // Destroyed and disabled renderers are skipped. If none remain, the canvas rectangle
            // is used instead.
            if (r == null || !r.enabled) continue;
            if (!any)
            {
                bounds = r.bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        if (!any) return false;

        // 8 Ecken der Bounds ins Bildschirm-System
        Vector3 c = bounds.center, e = bounds.extents;
        float minR = float.MaxValue, maxR = float.MinValue,
              minU = float.MaxValue, maxU = float.MinValue;
        for (int s = 0; s < 8; s++)
        {
            // Bits 0, 1 and 2 of s choose the sign on x, y and z, which visits all eight corners
            // of the box.
            Vector3 p = c + new Vector3(
                (s & 1) == 0 ? -e.x : e.x,
                (s & 2) == 0 ? -e.y : e.y,
                (s & 4) == 0 ? -e.z : e.z);
            // The bounds are aligned to the world axes. On a rotated canvas, projecting their
            // corners can therefore give a larger extent than the object itself.
            float pr = Vector3.Dot(p, right), pu = Vector3.Dot(p, up);
            if (pr < minR) minR = pr;
            if (pr > maxR) maxR = pr;
            if (pu < minU) minU = pu;
            if (pu > maxU) maxU = pu;
        }

        width = maxR - minR;
        height = maxU - minU;

        // Tiefe aus der Canvas-Ebene, Mitte aus der Renderer-Ausdehnung
        targetCanvas.GetWorldCorners(corners);
        Vector3 canvasCenter = (corners[0] + corners[2]) * 0.5f;
        float cr = (minR + maxR) * 0.5f, cu = (minU + maxU) * 0.5f;
        float w = Vector3.Dot(canvasCenter, normal);
        // The centre takes its in-plane position from the renderers and its depth from the canvas
        // plane.
        center = right * cr + up * cu + normal * w;
        return true;
    }
}
