// Stand-in for the Unity engine: the UI's graphics and canvases (Canvas, CanvasScaler, GraphicRaycaster, CanvasGroup,
// Graphic, Image, RawImage, masks). Nothing is drawn; they hold their state and serve the EventSystem's raycasts.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        [field: SerializeField] public RenderMode renderMode { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }
        [field: SerializeField] public bool overrideSorting { get; set; }
        [field: SerializeField] public Camera worldCamera { get; set; }
        [field: SerializeField] public float planeDistance { get; set; } = 100f;
        [field: SerializeField] public bool pixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas { get { Canvas c = this; for (Transform t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) c = t.GetComponent<Canvas>(); return c; } }

        /// <summary>
        /// Does nothing here, unlike Unity, where it runs all pending layout and graphic rebuilds
        /// of every canvas at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }

        // Ein Bildschirm-Canvas deckt den ganzen Bildschirm ab (1920x1080, Weltkoordinaten = Pixel).
        private bool ScreenSpace => isRootCanvas && (renderMode == RenderMode.ScreenSpaceOverlay || renderMode == RenderMode.ScreenSpaceCamera && worldCamera == null);

        internal void FitScreen()
        {
            if (!ScreenSpace || !(transform is RectTransform rt)) return;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // The size ignores scaleFactor and any CanvasScaler, so a screen canvas always spans
            // 1920 by 1080 units, where Unity divides the screen size by the canvas scale factor.
            rt.sizeDelta = new Vector2(Screen.width, Screen.height);
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }

        private void Awake() => FitScreen();

        /// <summary>Bildschirmpunkt auf die Ebene eines Rechtecks dieses Canvas; true, wenn er im Rechteck liegt.</summary>
        internal bool ScreenToCanvas(RectTransform rect, Vector2 screen, out Vector3 world, out float distance)
        {
            FitScreen();
            Camera cam = ScreenSpace ? null : worldCamera != null ? worldCamera : Camera.main;
            distance = 0f;
            if (!ScreenSpace && cam == null) { world = default; return false; }
            if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(rect, screen, cam, out world)) return false;
            if (cam != null) distance = (world - cam.transform.position).magnitude;
            return RectTransformUtility.RectangleContainsScreenPoint(rect, screen, cam);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Ohne Kamera sind Bildschirm- und Weltkoordinaten gleich (Bildschirm-Canvas); sonst Strahl der Kamera auf die Ebene des Rechtecks.</summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            if (cam == null) return true;
            Ray ray = cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.forward;
            float denom = Vector3.Dot(normal, ray.direction);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            if (distance < 0f) return false;
            worldPoint = ray.GetPoint(distance);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public sealed class CanvasGroup : Behaviour
    {
        [field: SerializeField] public float alpha { get; set; } = 1f;
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public bool blocksRaycasts { get; set; } = true;
        [field: SerializeField] public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
        public void SetColor(Color color) { }
        public void SetAlpha(float alpha) { }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        [field: SerializeField] public ScaleMode uiScaleMode { get; set; }
        [field: SerializeField] public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        [field: SerializeField] public ScreenMatchMode screenMatchMode { get; set; }
        [field: SerializeField] public float matchWidthOrHeight { get; set; }
        [field: SerializeField] public float dynamicPixelsPerUnit { get; set; } = 1f;
        [field: SerializeField] public float referencePixelsPerUnit { get; set; } = 100f;
        [field: SerializeField] public float scaleFactor { get; set; } = 1f;
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None, TwoD, ThreeD, All }
        [field: SerializeField] public bool ignoreReversedGraphics { get; set; } = true;
        [field: SerializeField] public BlockingObjects blockingObjects { get; set; }
        /// <summary>
        /// A screen-space-camera canvas with no worldCamera gets Camera.main here, unlike Unity,
        /// which returns null for it just as for an overlay canvas.
        /// </summary>
        public override Camera eventCamera { get { var c = GetComponent<Canvas>(); return c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? (c.worldCamera ?? Camera.main) : null; } }
    }

    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        [field: SerializeField] public virtual Material material { get; set; }

        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public Canvas canvas => GetComponentInParent<Canvas>(true);
        public virtual Material materialForRendering => material;
        /// <summary>
        /// Always null in this stub, unlike Unity, which returns the canvas's default UI material.
        /// </summary>
        public Material defaultMaterial => null;

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }
        /// <summary>
        /// Both cross-fades do nothing here, unlike Unity, which tweens the CanvasRenderer's color
        /// or alpha over the duration.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { }
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { }

        // Kein Renderer: das Netz wird nur auf Anfrage (Tests, Skripte) gebaut.
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        /// <summary>
        /// The base mesh stays empty here, unlike Unity's Graphic, whose default OnPopulateMesh
        /// adds a quad over the rect in the graphic's color.
        /// </summary>
        public void PopulateMesh(VertexHelper vh) => OnPopulateMesh(vh);
    }

    public abstract class MaskableGraphic : Graphic
    {
        [field: SerializeField] public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }

        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Sprite overrideSprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
        [field: SerializeField] public FillMethod fillMethod { get; set; }
        [field: SerializeField] public int fillOrigin { get; set; }
        [field: SerializeField] public float fillAmount { get; set; } = 1f;
        [field: SerializeField] public bool fillCenter { get; set; } = true;
        [field: SerializeField] public bool preserveAspect { get; set; }
        [field: SerializeField] public float pixelsPerUnitMultiplier { get; set; } = 1f;
        [field: SerializeField] public float alphaHitTestMinimumThreshold { get; set; }

        /// <summary>
        /// Takes the sprite's pixel size as is, ignoring overrideSprite and pixels per unit, where
        /// Unity divides the active sprite's size by its pixels per unit relative to the canvas's
        /// reference pixels per unit.
        /// </summary>
        public void SetNativeSize() { if (sprite != null && rectTransform != null) rectTransform.sizeDelta = sprite.rect.size; }
    }

    public class RawImage : MaskableGraphic
    {
        [field: SerializeField] public Texture texture { get; set; }
        [field: SerializeField] public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// Gives null when no texture is set, unlike Unity, which then falls back to the material's
        /// texture or a white texture.
        /// </summary>
        public Texture mainTexture => texture;
    }

    public class RectMask2D : UIBehaviour
    {
        [field: SerializeField] public Vector4 padding { get; set; }
        [field: SerializeField] public Vector2Int softness { get; set; }
    }

    public class Mask : UIBehaviour
    {
        [field: SerializeField] public bool showMaskGraphic { get; set; } = true;
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255), normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f) };
    }

    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;

        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) => vertices.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back });
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => vertices[i] = vertex;
        public void Dispose() { }
    }
}
