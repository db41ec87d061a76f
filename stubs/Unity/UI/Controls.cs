// Stand-in for the Unity engine: UI controls (Selectable, Button, Toggle, Scrollbar, ScrollRect) raising their events as Unity's do.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        [SerializeField] private bool m_Interactable = true;
        [field: SerializeField] public Graphic targetGraphic { get; set; }
        [field: SerializeField] public Transition transition { get; set; } = Transition.ColorTint;
        [field: SerializeField] public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        [field: SerializeField] public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        /// <summary>Wie Unity: nicht bedienbar, wenn eine CanvasGroup darüber es verbietet.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.interactable) return false;
                    if (group.ignoreParentGroups) break;
                }
            }
            return true;
        }

        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }

        /// <summary>
        /// Selects on any mouse button and whatever the navigation mode, unlike Unity, which reacts
        /// to the left button only and does not select when navigation is None.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { if (IsActive() && IsInteractable()) Select(); }
        /// <summary>
        /// These do nothing, and transition and colors are never applied, unlike Unity, where
        /// pointer and selection events update the selection state and tint or swap the target
        /// graphic.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class ToggleGroup : UIBehaviour
    {
        [field: SerializeField] public bool allowSwitchOff { get; set; }
        internal readonly List<Toggle> toggles = new List<Toggle>();
        public bool AnyTogglesOn() => toggles.Any(t => t.isOn);
        public IEnumerable<Toggle> ActiveToggles() => toggles.Where(t => t.isOn);
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleGroup m_Group;
        [field: SerializeField] public Graphic graphic { get; set; }
        [field: SerializeField] public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public ToggleGroup group
        {
            get => m_Group;
            set { m_Group?.toggles.Remove(this); m_Group = value; m_Group?.toggles.Add(this); }
        }

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            // Switches the graphic on or off through enabled, unlike Unity, which keeps it enabled
            // and fades its alpha.
            if (graphic != null) graphic.enabled = value;
            if (value && m_Group != null)
                foreach (var other in m_Group.toggles.Where(t => t != this && t.isOn).ToList()) other.isOn = false;
            if (notify) onValueChanged.Invoke(value);
        }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (m_IsOn && m_Group != null && !m_Group.allowSwitchOff) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public class Scrollbar : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] private float m_Value;
        [field: SerializeField] public RectTransform handleRect { get; set; }
        [field: SerializeField] public Direction direction { get; set; }
        [field: SerializeField] public float size { get; set; } = 0.2f;
        [field: SerializeField] public int numberOfSteps { get; set; }
        [field: SerializeField] public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp01(input);
            if (numberOfSteps > 1) v = Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1);
            if (Mathf.Approximately(v, m_Value)) return;
            m_Value = v;
            // Nothing moves handleRect, and size has no visual effect here, unlike Unity, which
            // resizes and places the handle to match value and size.
            if (notify) onValueChanged.Invoke(v);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || !(transform is RectTransform rt)) return;
            Rect r = rt.rect;
            bool vertical = direction == Direction.BottomToTop || direction == Direction.TopToBottom;
            float length = (vertical ? r.height : r.width) * (1f - size);
            if (length <= 0f) return;
            float d = (vertical ? eventData.delta.y : eventData.delta.x) / length;
            if (direction == Direction.RightToLeft || direction == Direction.TopToBottom) d = -d;
            value = m_Value + d;
        }
    }

    public class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IInitializePotentialDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [field: SerializeField] public RectTransform content { get; set; }
        [field: SerializeField] public RectTransform viewport { get; set; }
        [field: SerializeField] public bool horizontal { get; set; } = true;
        [field: SerializeField] public bool vertical { get; set; } = true;
        [field: SerializeField] public MovementType movementType { get; set; } = MovementType.Elastic;
        [field: SerializeField] public float elasticity { get; set; } = 0.1f;
        [field: SerializeField] public bool inertia { get; set; } = true;
        [field: SerializeField] public float decelerationRate { get; set; } = 0.135f;
        [field: SerializeField] public float scrollSensitivity { get; set; } = 1f;
        [field: SerializeField] public Scrollbar horizontalScrollbar { get; set; }
        [field: SerializeField] public Scrollbar verticalScrollbar { get; set; }
        [field: SerializeField] public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        [field: SerializeField] public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        [field: SerializeField] public float horizontalScrollbarSpacing { get; set; }
        [field: SerializeField] public float verticalScrollbarSpacing { get; set; }
        [field: SerializeField] public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get; set; }

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;

        // Wie weit der Inhalt über den Ausschnitt hinausragt (nie negativ).
        private Vector2 Overflow
        {
            get
            {
                if (content == null || View == null) return Vector2.zero;
                Rect c = content.rect, v = View.rect;
                return new Vector2(Mathf.Max(0f, c.width - v.width), Mathf.Max(0f, c.height - v.height));
            }
        }

        // Position des Inhalts: oberer/linker Rand des Inhalts gegen den oberen/linken Rand des Ausschnitts.
        private Vector2 ContentOffset
        {
            get
            {
                Vector3[] vc = new Vector3[4], cc = new Vector3[4];
                View.GetWorldCorners(vc); content.GetWorldCorners(cc);
                return new Vector2(vc[0].x - cc[0].x, cc[1].y - vc[1].y);
            }
        }

        public float horizontalNormalizedPosition
        {
            get { var o = Overflow; return o.x <= 0f ? 0f : ContentOffset.x / o.x; }
            set => SetNormalized(0, value);
        }

        public float verticalNormalizedPosition
        {
            get { var o = Overflow; return o.y <= 0f ? 1f : 1f - ContentOffset.y / o.y; }
            set => SetNormalized(1, value);
        }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalized(0, value.x); SetNormalized(1, value.y); }
        }

        private void SetNormalized(int axis, float value)
        {
            if (content == null) return;
            Vector2 o = Overflow, offset = ContentOffset, pos = content.anchoredPosition;
            if (axis == 0) pos.x += offset.x - value * o.x;
            else pos.y += (1f - value) * o.y - offset.y;
            content.anchoredPosition = pos;
            UpdateScrollbars();
            onValueChanged.Invoke(normalizedPosition);
        }

        private void MoveBy(Vector2 delta)
        {
            if (content == null) return;
            if (!horizontal) delta.x = 0f;
            if (!vertical) delta.y = 0f;
            content.anchoredPosition += delta;
            // Content is clamped at once, and velocity, inertia, elasticity and scrollbar
            // visibility are never used, unlike Unity, where Elastic lets content overshoot and
            // spring back and inertia keeps it gliding after a drag.
            if (movementType != MovementType.Unrestricted)
            {
                Vector2 o = Overflow, offset = ContentOffset, pos = content.anchoredPosition;
                pos.x += offset.x - Mathf.Clamp(offset.x, 0f, o.x);
                pos.y -= Mathf.Clamp(offset.y, 0f, o.y) - offset.y;
                content.anchoredPosition = pos;
            }
            UpdateScrollbars();
            onValueChanged.Invoke(normalizedPosition);
        }

        private void UpdateScrollbars()
        {
            verticalScrollbar?.SetValueWithoutNotify(verticalNormalizedPosition);
            horizontalScrollbar?.SetValueWithoutNotify(horizontalNormalizedPosition);
        }

        protected virtual void OnEnable()
        {
            verticalScrollbar?.onValueChanged.AddListener(v => verticalNormalizedPosition = v);
            horizontalScrollbar?.onValueChanged.AddListener(v => horizontalNormalizedPosition = v);
        }

        public void StopMovement() => velocity = Vector2.zero;

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive()) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            MoveBy(delta * scrollSensitivity);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => velocity = Vector2.zero;
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        /// <summary>
        /// Moves by the raw screen delta, unlike Unity, which converts the pointer position into
        /// the view's local space before moving the content.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { if (IsActive() && eventData.button == PointerEventData.InputButton.Left) MoveBy(eventData.delta); }
        public virtual void OnEndDrag(PointerEventData eventData) { }
    }
}
