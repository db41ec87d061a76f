// Stand-in for the Unity engine: the EventSystem — raycasts over the UI, pointer data, handler interfaces, ExecuteEvents, EventTrigger.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system passed in is ignored and currentInputModule stays null; in Unity the
        /// data keeps that event system and currentInputModule returns its current input module.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { currentInputModule = null; }
        public object currentInputModule { get; }
        public bool used { get; private set; }
        public void Use() => used = true;
        /// <summary>
        /// Reads and sets the selection of EventSystem.current, whereas Unity's BaseEventData goes
        /// through the event system given to its constructor.
        /// </summary>
        public GameObject selectedObject { get => EventSystem.current?.currentSelectedGameObject; set => EventSystem.current?.SetSelectedGameObject(value); }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float distance;
        public int depth;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;
        public bool isValid => gameObject != null;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        /// <summary>
        /// Starts at 1 in this stub; Unity's PointerEventData constructor sets clickCount to 0.
        /// </summary>
        public int clickCount { get; set; } = 1;
        public float clickTime { get; set; }
        public int pointerId { get; set; } = -1;
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered { get; } = new List<GameObject>();
        public Camera enterEventCamera => pointerCurrentRaycast.module?.eventCamera;
        public Camera pressEventCamera => pointerPressRaycast.module?.eventCamera;
    }

    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public virtual Camera eventCamera => null;
    }

    /// <summary>
    /// Empty here, and RaycastAll below never consults it, whereas Unity's PhysicsRaycaster adds
    /// hits against 3D colliders.
    /// </summary>
    public class PhysicsRaycaster : BaseRaycaster { }

    public class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem currentSystem;
        private GameObject selected;

        public static EventSystem current
        {
            // Falls back to FindObjectOfType when none is set; Unity returns the first registered
            // event system and otherwise null.
            get { if (currentSystem == null) currentSystem = FindObjectOfType<EventSystem>(); return currentSystem; }
            set => currentSystem = value;
        }

        public GameObject currentSelectedGameObject => selected;
        public bool alreadySelecting { get; private set; }
        public int pixelDragThreshold { get; set; } = 10;

        /// <summary>Wo der Zeiger gerade steht (der Konsolen-Spieler und Tests setzen ihn); über dem UI?</summary>
        public static Vector2 PointerPosition { get; set; } = new Vector2(960f, 540f);

        protected virtual void OnEnable() { if (currentSystem == null) currentSystem = this; }
        protected virtual void OnDisable() { if (currentSystem == this) currentSystem = null; }

        public void SetSelectedGameObject(GameObject obj) => SetSelectedGameObject(obj, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject obj, BaseEventData data)
        {
            // A nested call made while alreadySelecting is true goes ahead here, unlike Unity,
            // which logs an error and returns.
            if (obj == selected) return;
            alreadySelecting = true;
            var old = selected;
            selected = obj;
            if (old != null) ExecuteEvents.Execute<IDeselectHandler>(old, data, (h, d) => h.OnDeselect(d));
            if (obj != null) ExecuteEvents.Execute<ISelectHandler>(obj, data, (h, d) => h.OnSelect(d));
            alreadySelecting = false;
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        /// <summary>
        /// pointerId is ignored: the stub raycasts at the static PointerPosition, while Unity asks
        /// the current input module whether that pointer is over an object.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            var results = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = PointerPosition }, results);
            return results.Count > 0;
        }

        /// <summary>
        /// Alle aktiven Raycast-Ziele unter dem Punkt, das oberste zuerst: Canvas mit höherer sortingOrder vor niedrigerer,
        /// innerhalb eines Canvas das später gezeichnete (weiter hinten in der Hierarchie) zuerst.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<(RaycastResult hit, int order, int index)>();
            int index = 0;
            // Only root canvases with an active GraphicRaycaster are searched, and each graphic is
            // tested directly; Unity instead collects results from every registered raycaster.
            foreach (var canvas in FindObjectsOfType<Canvas>().Where(c => c.isRootCanvas))
            {
                var raycaster = canvas.GetComponent<GraphicRaycaster>();
                if (raycaster == null || !raycaster.isActiveAndEnabled) continue;
                foreach (var graphic in canvas.GetComponentsInChildren<Graphic>())
                {
                    index++;
                    if (!graphic.raycastTarget || !graphic.isActiveAndEnabled || !Blocks(graphic)) continue;
                    if (!canvas.ScreenToCanvas(graphic.rectTransform, eventData.position, out Vector3 world, out float distance)) continue;
                    if (!InsideMasks(graphic, canvas, eventData.position)) continue;
                    var hit = new RaycastResult
                    {
                        gameObject = graphic.gameObject, module = raycaster, distance = distance, depth = index,
                        sortingOrder = SortingOrder(graphic, canvas), worldPosition = world, screenPosition = eventData.position,
                    };
                    hits.Add((hit, canvas.renderMode == RenderMode.ScreenSpaceOverlay ? 1 : 0, index));
                }
            }
            foreach (var h in hits.OrderByDescending(h => h.order).ThenByDescending(h => h.hit.sortingOrder)
                         .ThenBy(h => h.hit.distance).ThenByDescending(h => h.index))
                raycastResults.Add(h.hit);
        }

        // Ein Unter-Canvas mit overrideSorting (etwa eine aufgeklappte Dropdown-Liste) liegt mit seiner eigenen Reihenfolge.
        private static int SortingOrder(Graphic graphic, Canvas root)
        {
            for (Transform t = graphic.transform; t != null && t != root.transform; t = t.parent)
                if (t.GetComponent<Canvas>() is Canvas c && c.overrideSorting) return c.sortingOrder;
            return root.sortingOrder;
        }

        private static bool Blocks(Graphic graphic)
        {
            for (Transform t = graphic.transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.blocksRaycasts) return false;
                    if (group.ignoreParentGroups) return true;
                }
            }
            return true;
        }

        private static bool InsideMasks(Graphic graphic, Canvas canvas, Vector2 screen)
        {
            for (Transform t = graphic.transform.parent; t != null; t = t.parent)
            {
                bool masks = t.GetComponent<RectMask2D>() is RectMask2D r && r.enabled || t.GetComponent<Mask>() is Mask m && m.enabled;
                if (masks && t is RectTransform rt && !canvas.ScreenToCanvas(rt, screen, out _, out _)) return false;
            }
            return true;
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static readonly EventFunction<IInitializePotentialDragHandler> initializePotentialDrag = (h, d) => h.OnInitializePotentialDrag((PointerEventData)d);
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, d) => h.OnBeginDrag((PointerEventData)d);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, d) => h.OnDrag((PointerEventData)d);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, d) => h.OnEndDrag((PointerEventData)d);
        public static readonly EventFunction<IDropHandler> dropHandler = (h, d) => h.OnDrop((PointerEventData)d);
        public static readonly EventFunction<IScrollHandler> scrollHandler = (h, d) => h.OnScroll((PointerEventData)d);
        public static readonly EventFunction<ISubmitHandler> submitHandler = (h, d) => h.OnSubmit(d);

        private static IEnumerable<T> Handlers<T>(GameObject target) where T : IEventSystemHandler =>
            target == null || !target.activeInHierarchy
                ? Enumerable.Empty<T>()
                : target.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled);

        public static bool CanHandle<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Any();

        /// <summary>Ruft die Handler des Objekts selbst auf; true, wenn es welche hatte.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = Handlers<T>(target).ToList();
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        /// <summary>Das erste Objekt vom Ziel aufwärts, das den Handler hat.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandle<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            var handler = GetEventHandler<T>(root);
            if (handler != null) Execute(handler, eventData, callbackFunction);
            return handler;
        }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5, Drop = 6, Scroll = 7,
        UpdateSelected = 8, Select = 9, Deselect = 10, Move = 11, InitializePotentialDrag = 12, BeginDrag = 13, EndDrag = 14, Submit = 15, Cancel = 16
    }

    /// <summary>
    /// Entries for UpdateSelected, Move, InitializePotentialDrag, Submit and Cancel never fire
    /// here, because this stub does not implement those handler interfaces, unlike Unity's
    /// EventTrigger.
    /// </summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IScrollHandler, ISelectHandler, IDeselectHandler
    {
        [Serializable] public class TriggerEvent : Events.UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        [SerializeField] private List<Entry> m_Delegates = new List<Entry>();
        public List<Entry> triggers { get => m_Delegates; set => m_Delegates = value; }

        private void Fire(EventTriggerType id, BaseEventData data)
        {
            foreach (var e in m_Delegates.ToList()) if (e.eventID == id) e.callback.Invoke(data);
        }

        public void OnPointerEnter(PointerEventData d) => Fire(EventTriggerType.PointerEnter, d);
        public void OnPointerExit(PointerEventData d) => Fire(EventTriggerType.PointerExit, d);
        public void OnPointerDown(PointerEventData d) => Fire(EventTriggerType.PointerDown, d);
        public void OnPointerUp(PointerEventData d) => Fire(EventTriggerType.PointerUp, d);
        public void OnPointerClick(PointerEventData d) => Fire(EventTriggerType.PointerClick, d);
        public void OnBeginDrag(PointerEventData d) => Fire(EventTriggerType.BeginDrag, d);
        public void OnDrag(PointerEventData d) => Fire(EventTriggerType.Drag, d);
        public void OnEndDrag(PointerEventData d) => Fire(EventTriggerType.EndDrag, d);
        public void OnDrop(PointerEventData d) => Fire(EventTriggerType.Drop, d);
        public void OnScroll(PointerEventData d) => Fire(EventTriggerType.Scroll, d);
        public void OnSelect(BaseEventData d) => Fire(EventTriggerType.Select, d);
        public void OnDeselect(BaseEventData d) => Fire(EventTriggerType.Deselect, d);
    }
}
