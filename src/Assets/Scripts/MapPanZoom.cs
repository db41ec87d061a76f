/*
 * Pans and zooms the map content from pointer input on the viewport. Dragging adds the pointer
 * movement, measured in viewport space, to the content position. Scrolling changes the content's
 * uniform scale and shifts the content so the point under the cursor stays in place. After each
 * change, UpdateBackground recomputes the optional tiled background's uvRect from the same
 * position and scale, so the pattern moves with the content.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Verschieben und Zoomen der MapSurface per Ziehen und Mausrad; ein optionaler gekachelter
/// Hintergrund laeuft mit.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class MapPanZoom : MonoBehaviour, IBeginDragHandler, IDragHandler, IScrollHandler
{
    [Header("Referenzen")]
    [Tooltip("Die verschiebbare Fläche mit den Knoten.")]
    [SerializeField] private RectTransform content;
    [Tooltip("Optionaler gekachelter Hintergrund (RawImage, Textur auf Wrap Mode = Repeat). Sein uvRect läuft mit und erzeugt den Eindruck einer endlosen Ebene.")]
    [SerializeField] private RawImage tiledBackground;
    [Tooltip("Kantenlänge einer Hintergrund-Kachel in UI-Einheiten.")]
    [SerializeField] private float tileSize = 100f;

    [Header("Zoom")]
    [SerializeField] private bool enableZoom = true;
    [SerializeField] private float zoomSpeed = 0.1f;
    [SerializeField] private float minZoom = 0.4f;
    [SerializeField] private float maxZoom = 2.5f;

    private RectTransform viewport;

    /// <summary>
    /// Null when there is no MapController; RectTransformUtility then treats the canvas as a
    /// screen-space overlay.
    /// </summary>
    private Camera EventCamera => MapController.Instance != null ? MapController.Instance.EventCamera : null;

    private void Awake()
    {
        viewport = GetComponent<RectTransform>();
    }

    private void Start()
    {
        UpdateBackground();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (content == null) return;

        // Versatz als Differenz zweier Zeigerpunkte im Viewport-Raum bilden, damit er
        // unabhaengig vom aktuellen Zoomfaktor des Contents ist.
        if (!TryGetLocalPoint(eventData.position, out Vector2 current)) return;
        // The previous pointer point is rebuilt as the current position minus this event's delta.
        if (!TryGetLocalPoint(eventData.position - eventData.delta, out Vector2 previous)) return;

        content.anchoredPosition += current - previous;
        UpdateBackground();
    }

    private bool TryGetLocalPoint(Vector2 screenPosition, out Vector2 localPoint)
    {
        return RectTransformUtility.ScreenPointToLocalPointInRectangle(viewport, screenPosition, EventCamera, out localPoint);
    }

    public void OnScroll(PointerEventData eventData)
    {
        if (!enableZoom || content == null) return;

        float currentZoom = content.localScale.x;
        // One scroll step of 1 at zoom 1.0 gives 1.1. The clamp keeps the scale between minZoom
        // and maxZoom, and at a limit the early return skips all further work.
        float newZoom = Mathf.Clamp(currentZoom + eventData.scrollDelta.y * zoomSpeed, minZoom, maxZoom);
        if (Mathf.Approximately(currentZoom, newZoom))
        {
            return;
        }

        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            content, eventData.position, EventCamera, out Vector2 localPoint);

        content.localScale = new Vector3(newZoom, newZoom, 1f);
        // Moves the content by the scale change times the cursor's unscaled local point. For a
        // point at (100, 0) and a zoom from 1.0 to 1.1, the content moves by (-10, 0), which keeps
        // that point under the cursor.
        content.anchoredPosition -= localPoint * (newZoom - currentZoom);
        UpdateBackground();
    }

    /// <summary>
    /// Versetzt und skaliert das uvRect der Hintergrund-Textur mit der Map-Ebene.
    /// Die Textur braucht <c>WrapMode.Repeat</c>.
    /// </summary>
    private void UpdateBackground()
    {
        if (tiledBackground == null || tileSize <= 0f) return;

        float scale = content != null ? content.localScale.x : 1f;
        float worldTile = tileSize * scale;
        Rect v = viewport.rect;
        Vector2 offset = content != null ? content.anchoredPosition : Vector2.zero;

        // UVs are measured in tiles. With tileSize 100 at zoom 2, one tile covers 200 units: an
        // 800-wide viewport shows 4 tiles, and moving the content 200 units to the right shifts u
        // by -1.
        tiledBackground.uvRect = new Rect(
            -offset.x / worldTile,
            -offset.y / worldTile,
            v.width / worldTile,
            v.height / worldTile);
    }
}
