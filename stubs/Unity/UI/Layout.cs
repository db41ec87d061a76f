// Stand-in for the Unity engine: layout components. Vertical and horizontal groups size (preferred sizes from LayoutElement, text
// or nested groups, where they control them) and stack their active children at the end of each frame and when a rebuild is forced;
// a ContentSizeFitter fits a group or a text to its preferred size; the others only hold their settings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [Serializable]
    public class RectOffset
    {
        [SerializeField] private int m_Left, m_Right, m_Top, m_Bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { m_Left = left; m_Right = right; m_Top = top; m_Bottom = bottom; }
        public int left { get => m_Left; set => m_Left = value; }
        public int right { get => m_Right; set => m_Right = value; }
        public int top { get => m_Top; set => m_Top = value; }
        public int bottom { get => m_Bottom; set => m_Bottom = value; }
        public int horizontal => m_Left + m_Right;
        public int vertical => m_Top + m_Bottom;
    }
}

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        [field: SerializeField] public bool ignoreLayout { get; set; }
        [field: SerializeField] public float minWidth { get; set; } = -1f;
        [field: SerializeField] public float minHeight { get; set; } = -1f;
        [field: SerializeField] public float preferredWidth { get; set; } = -1f;
        [field: SerializeField] public float preferredHeight { get; set; } = -1f;
        [field: SerializeField] public float flexibleWidth { get; set; } = -1f;
        [field: SerializeField] public float flexibleHeight { get; set; } = -1f;
        [field: SerializeField] public int layoutPriority { get; set; } = 1;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] private RectOffset m_Padding = new RectOffset();
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        [field: SerializeField] public TextAnchor childAlignment { get; set; }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [field: SerializeField] public float spacing { get; set; }
        [field: SerializeField] public bool childForceExpandWidth { get; set; } = true;
        [field: SerializeField] public bool childForceExpandHeight { get; set; } = true;
        [field: SerializeField] public bool childControlWidth { get; set; } = true;
        [field: SerializeField] public bool childControlHeight { get; set; } = true;
        [field: SerializeField] public bool childScaleWidth { get; set; }
        [field: SerializeField] public bool childScaleHeight { get; set; }
        [field: SerializeField] public bool reverseArrangement { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public abstract partial class HorizontalOrVerticalLayoutGroup
    {
        // Eine Gruppe, die ihre äußere Gruppe mit anordnet, wartet darauf (sonst liefe sie zweimal im Frame).
        private void LateUpdate()
        {
            if (!(transform.parent != null && transform.parent.GetComponent<HorizontalOrVerticalLayoutGroup>() is HorizontalOrVerticalLayoutGroup outer
                  && outer.isActiveAndEnabled && outer.LayoutChildren().Contains(transform)))
                Arrange();
        }

        private bool Vertical => this is VerticalLayoutGroup;

        private List<RectTransform> LayoutChildren()
        {
            var children = new List<RectTransform>();
            foreach (Transform t in transform)
                if (t is RectTransform child && child.gameObject.activeSelf && !(child.GetComponent<LayoutElement>() is LayoutElement e && e.ignoreLayout))
                    children.Add(child);
            return children;
        }

        /// <summary>
        /// Wie Unitys Gruppe: steuert sie die Größe der Kinder, bekommen sie ihre bevorzugte Länge (LayoutElement, Text,
        /// eigene Gruppe) und quer die volle Breite; dann werden sie von oben (bzw. links) gestapelt. Ein ContentSizeFitter
        /// an der Gruppe passt ihre eigene Länge an.
        /// </summary>
        internal void Arrange()
        {
            if (!(transform is RectTransform parent)) return;
            bool vertical = Vertical;
            var children = LayoutChildren();
            if (GetComponent<ContentSizeFitter>() is ContentSizeFitter fitter && (vertical ? fitter.verticalFit : fitter.horizontalFit) == ContentSizeFitter.FitMode.PreferredSize)
                parent.sizeDelta = vertical ? new Vector2(parent.sizeDelta.x, PreferredLength(true)) : new Vector2(PreferredLength(false), parent.sizeDelta.y);
            Rect area = parent.rect;
            // Children always stack from the top or left edge inside the padding, and no spare
            // space is shared out. childAlignment, reverseArrangement, child scale and flexible
            // sizes are ignored, unlike Unity's groups, which honor all of these.
            float offset = vertical ? area.height / 2f - padding.top : -area.width / 2f + padding.left;
            foreach (RectTransform child in children)
            {
                Vector2 size = child.rect.size;
                if (vertical ? childControlHeight : childControlWidth) size = vertical ? new Vector2(size.x, Preferred(child, true)) : new Vector2(Preferred(child, false), size.y);
                if ((vertical ? childControlWidth : childControlHeight) && (vertical ? childForceExpandWidth : childForceExpandHeight))
                    size = vertical ? new Vector2(area.width - padding.horizontal, size.y) : new Vector2(size.x, area.height - padding.vertical);
                child.anchorMin = child.anchorMax = new Vector2(0.5f, 0.5f);
                child.sizeDelta = size;
                child.anchoredPosition = vertical
                    ? new Vector2((padding.left - padding.right) / 2f + size.x * (child.pivot.x - 0.5f), offset - size.y * (1f - child.pivot.y))
                    : new Vector2(offset + size.x * child.pivot.x, (padding.bottom - padding.top) / 2f + size.y * (child.pivot.y - 0.5f));
                offset += vertical ? -(size.y + spacing) : size.x + spacing;
                child.GetComponent<HorizontalOrVerticalLayoutGroup>()?.Arrange();
            }
        }

        /// <summary>Die bevorzugte Länge der Gruppe entlang einer Achse: Polster plus Kinder (gestapelt oder das größte).</summary>
        internal float PreferredLength(bool vertical)
        {
            var lengths = LayoutChildren().ConvertAll(c => Preferred(c, vertical));
            bool along = vertical == Vertical;
            float content = lengths.Count == 0 ? 0f : along ? lengths.Sum() + spacing * (lengths.Count - 1) : lengths.Max();
            return content + (vertical ? padding.vertical : padding.horizontal);
        }

        internal static float Preferred(RectTransform child, bool vertical)
        {
            if (child.GetComponent<LayoutElement>() is LayoutElement e && (vertical ? e.preferredHeight : e.preferredWidth) >= 0f)
                return Mathf.Max(vertical ? e.minHeight : e.minWidth, vertical ? e.preferredHeight : e.preferredWidth);
            if (child.GetComponent<HorizontalOrVerticalLayoutGroup>() is HorizontalOrVerticalLayoutGroup group) return group.PreferredLength(vertical);
            if (child.GetComponent<TMPro.TMP_Text>() is TMPro.TMP_Text text)
                return vertical ? text.GetPreferredValues(text.text, child.rect.width > 0f ? child.rect.width : float.PositiveInfinity, float.PositiveInfinity).y : text.preferredWidth;
            if (child.GetComponent<LayoutElement>() is LayoutElement min && (vertical ? min.minHeight : min.minWidth) >= 0f) return vertical ? min.minHeight : min.minWidth;
            return vertical ? child.rect.height : child.rect.width;
        }
    }

    /// <summary>
    /// Holds settings only: nothing here places the children in cells, unlike Unity, which arranges
    /// them in a grid.
    /// </summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        [field: SerializeField] public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        [field: SerializeField] public Vector2 spacing { get; set; }
        [field: SerializeField] public Corner startCorner { get; set; }
        [field: SerializeField] public Axis startAxis { get; set; }
        [field: SerializeField] public Constraint constraint { get; set; }
        [field: SerializeField] public int constraintCount { get; set; } = 2;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [field: SerializeField] public FitMode horizontalFit { get; set; }
        [field: SerializeField] public FitMode verticalFit { get; set; }

        // Ohne Gruppe passt er einen Text an dessen bevorzugte Größe an (mit Gruppe tut es die Gruppe).
        private void LateUpdate()
        {
            // Only a text without a layout group is fitted, and MinSize is ignored, unlike Unity,
            // which fits any layout element to its min or preferred size.
            if (!(transform is RectTransform rect) || GetComponent<HorizontalOrVerticalLayoutGroup>() != null || GetComponent<TMPro.TMP_Text>() == null) return;
            if (horizontalFit == FitMode.PreferredSize) rect.sizeDelta = new Vector2(HorizontalOrVerticalLayoutGroup.Preferred(rect, false), rect.sizeDelta.y);
            if (verticalFit == FitMode.PreferredSize) rect.sizeDelta = new Vector2(rect.sizeDelta.x, HorizontalOrVerticalLayoutGroup.Preferred(rect, true));
        }
    }

    /// <summary>
    /// Holds settings only and never resizes its rect, unlike Unity, which adjusts width or height
    /// to the aspect mode.
    /// </summary>
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        [field: SerializeField] public AspectMode aspectMode { get; set; }
        [field: SerializeField] public float aspectRatio { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Only a vertical or horizontal group on the root itself is arranged, along with its
        /// nested groups, while Unity rebuilds every layout component under the root.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => layoutRoot?.GetComponent<HorizontalOrVerticalLayoutGroup>()?.Arrange();
        /// <summary>
        /// Does nothing here, unlike Unity, which queues the layout root for a rebuild; groups here
        /// are arranged in each LateUpdate anyway.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
