/*
 * Clones a UI element under its parent canvas as a semi-transparent image drawn on top that
 * ignores raycasts. Move then places it at each screen position during a drag. Create returns null
 * when the element has no canvas above it, and Destroy removes the clone.
 */
using UnityEngine;

/// <summary>
/// Полупрозрачное за-курсорное отображение перемещаемого UI-элемента (zone drag).
/// </summary>
public class DragGhost
{
    private readonly Canvas canvas;
    private readonly RectTransform ghost;

    private DragGhost(Canvas canvas, RectTransform ghost)
    {
        this.canvas = canvas;
        this.ghost = ghost;
    }

    /// <summary>Копирует источник (без скриптов интерфейса), выносит поверх, делает полупрозрачным.</summary>
    public static DragGhost Create<T>(T source, float alpha = 0.7f) where T : Component
    {
        if (source == null) return null;
        var canvas = source.GetComponentInParent<Canvas>();
        if (canvas == null) return null;

        var obj = Object.Instantiate(source.gameObject, canvas.transform);
        // Removes the clone's copy of the component passed as source, so only that behaviour is
        // stripped and any others remain on the ghost.
        var extra = obj.GetComponent<T>();
        if (extra != null) Object.Destroy(extra);

        var group = obj.GetComponent<CanvasGroup>();
        if (group == null) group = obj.AddComponent<CanvasGroup>();
        // Raycasts pass through the ghost, so drop targets underneath it still receive pointer
        // events.
        group.blocksRaycasts = false;
        group.alpha = alpha;

        var rect = (RectTransform)obj.transform;
        // Making it the last sibling draws it over the canvas's other children.
        rect.SetAsLastSibling();
        return new DragGhost(canvas, rect);
    }

    public void Move(Vector2 screenPosition)
    {
        if (ghost == null || canvas == null) return;

        // The map's event camera is used when one exists; a null camera is what screen-space
        // overlay canvases expect.
        var eventCamera = MapController.Instance != null ? MapController.Instance.EventCamera : null;
        // If the screen point cannot be projected onto the canvas plane, the ghost stays where it
        // was.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
            (RectTransform)canvas.transform, screenPosition, eventCamera, out var world))
        {
            ghost.position = world;
        }
    }

    public void Destroy()
    {
        if (ghost != null) Object.Destroy(ghost.gameObject);
    }
}
