using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hilfsfunktionen, um Dialogfenster innerhalb des sichtbaren RENRIREN-Canvas zu halten.
/// Logische Dialog-Groesse wird gleichmaessig heruntergeskaliert, wenn das Sichtfenster kleiner
/// als der Sollwert ist, und der Dialog wird in der sichtbaren Zone zentriert.
/// </summary>
public static class RenrirenScreenFit
{
    /// <summary>
    /// Passt <paramref name="baseSize"/> an die sichtbare Contentzone an.
    /// </summary>
    public static void Fit(RectTransform dialog, Vector2 baseSize)
    {
        if (dialog == null)
            return;

        // If the zone cannot be resolved, the dialog keeps its current scale and position.
        if (!TryGetVisibleRenrirenRect(dialog, out Rect visible))
            return;

        // Scale is capped at 1, so the dialog only ever shrinks to fit and never grows. Example:
        // visible 600x400 with baseSize 820x460 gives min(1, 0.73, 0.87) = 0.73.
        float scale = Mathf.Min(1f, visible.width / baseSize.x, visible.height / baseSize.y);
        dialog.localScale = new Vector3(scale, scale, 1f);
        // The center is in canvas-local space. It lands correctly only when the dialog's anchors
        // sit at the canvas pivot, as with centered anchors under a full-stretch parent.
        dialog.anchoredPosition = visible.center;
    }

    /// <summary>
    /// Berechnet die sichtbare Contentzone im lokalen Raum des Overlay-Canvas.
    /// Die Welt-Ecken der Bounds werden dazu in Screen-Space als AABB projiziert.
    /// </summary>
    private static bool TryGetVisibleRenrirenRect(RectTransform overlayMember, out Rect localRect)
    {
        localRect = default;

        MapController controller = MapController.Instance;
        Camera eventCamera = controller != null ? controller.EventCamera : null;
        RectTransform contentBounds = controller != null ? controller.RootCanvasRect : null;
        if (eventCamera == null || contentBounds == null)
            return false;

        // Lokale Koordinaten werden im Raum des Canvas bestimmt, in dem der Dialog liegt.
        Canvas overlayCanvas = overlayMember.GetComponentInParent<Canvas>();
        if (overlayCanvas == null)
            return false;

        RectTransform overlayRect = overlayCanvas.transform as RectTransform;
        Vector3[] corners = new Vector3[4];
        contentBounds.GetWorldCorners(corners);

        // Starting at the extremes lets the first corner set both min and max.
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        foreach (Vector3 corner in corners)
        {
            // All four corners are projected and boxed, so rotated or perspective bounds are still
            // fully covered.
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(eventCamera, corner);
            min = Vector2.Min(min, screen);
            max = Vector2.Max(max, screen);
        }

        // The null camera matches a Screen Space Overlay canvas, where screen and canvas
        // coordinates map directly.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                overlayRect,
                min,
                null,
                out Vector2 localMin) ||
            !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                overlayRect,
                max,
                null,
                out Vector2 localMax))
        {
            return false;
        }

        // Reordering keeps the Rect valid even if the conversion flips an axis.
        localRect = Rect.MinMaxRect(
            Mathf.Min(localMin.x, localMax.x),
            Mathf.Min(localMin.y, localMax.y),
            Mathf.Max(localMin.x, localMax.x),
            Mathf.Max(localMin.y, localMax.y));
        return true;
    }
}
