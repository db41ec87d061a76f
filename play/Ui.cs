using ConsolePlayer;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace Play
{
    /// <summary>
    /// Bausteine der Szenen, so angelegt wie im Unity-Editor: Kamera, EventSystem, Bildschirm-Canvas, Rechtecke,
    /// lokalisierte Texte, Eingabefelder, Buttons. Positionen sind Pixel relativ zur Mitte des Elternteils
    /// (Layout-Gruppen ordnen hier nichts an).
    /// </summary>
    public static class Ui
    {
        /// <summary>Ein Eintrag der Tabelle "UI", wie ein im Inspector gesetzter LocalizedString.</summary>
        public static LocalizedString Localized(string key) => new LocalizedString("UI", key);

        public static Camera Camera(Vector3 position)
        {
            var go = new GameObject("Main Camera") { tag = "MainCamera" };
            go.transform.position = position;
            go.AddComponent<AudioListener>();
            return go.AddComponent<Camera>();
        }

        public static EventSystem EventSystem()
        {
            var go = new GameObject("EventSystem");
            go.AddComponent<StandaloneInputModule>();
            return go.AddComponent<EventSystem>();
        }

        /// <summary>Ein Bildschirm-Canvas (Screen Space Overlay, skaliert auf 1920x1080, mit GraphicRaycaster).</summary>
        public static Canvas Canvas(string name = "Canvas")
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>
        /// Ein Canvas in der Welt (World Space) an position, 1 Einheit = 1 cm; sichtbar ist seine Vorderseite (transform.forward).
        /// Mit raycaster bekommt er Klicks über die Hauptkamera.
        /// </summary>
        public static Canvas WorldCanvas(Transform parent, string name, Vector3 position, Quaternion rotation, Vector2 size, bool raycaster = true)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.SetPositionAndRotation(position, rotation);
            rect.localScale = Vector3.one * 0.01f;
            rect.sizeDelta = size;
            var canvas = rect.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            if (raycaster) rect.gameObject.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>Ein Rechteck unter parent: Mitte an position (Pixel von der Mitte des Elternteils), Größe size.</summary>
        public static RectTransform CreateRect(Transform parent, string name, Vector2 position, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>Ein Text, der kein Klickziel ist; mit key folgt er dem Eintrag der Tabelle "UI" (LocalizeStringEvent).</summary>
        public static TextMeshProUGUI Text(Transform parent, string name, Vector2 position, Vector2 size, string key = null, float fontSize = 32f)
        {
            var text = CreateRect(parent, name, position, size).gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = fontSize;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            if (key != null) Localize(text, key);
            return text;
        }

        private static void Localize(TMP_Text text, string key)
        {
            var localize = text.gameObject.AddComponent<LocalizeStringEvent>();
            localize.Set("m_StringReference", Localized(key));
            localize.OnUpdateString.AddListener(text.SetText);
        }

        /// <summary>Ein Eingabefeld mit Hintergrund, Textkomponente und lokalisiertem Platzhalter.</summary>
        public static TMP_InputField InputField(Transform parent, string name, Vector2 position, Vector2 size, string placeholderKey, bool password = false)
        {
            var rect = CreateRect(parent, name, position, size);
            var background = rect.gameObject.AddComponent<Image>();
            var field = rect.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = background;
            field.textViewport = rect;
            var placeholder = Text(rect, "Placeholder", Vector2.zero, size, placeholderKey, 28f);
            placeholder.fontStyle = FontStyles.Italic;
            placeholder.alignment = TextAlignmentOptions.MidlineLeft;
            var text = Text(rect, "Text", Vector2.zero, size, null, 28f);
            text.alignment = TextAlignmentOptions.MidlineLeft;
            field.placeholder = placeholder;
            field.textComponent = text;
            if (password) field.contentType = TMP_InputField.ContentType.Password;
            return field;
        }

        /// <summary>Ein Button mit Bild (targetGraphic) und lokalisierter Beschriftung; onClick wie ein im Inspector gesetzter Listener.</summary>
        public static Button Button(Transform parent, string name, Vector2 position, Vector2 size, string labelKey, UnityAction onClick = null)
        {
            var rect = CreateRect(parent, name, position, size);
            var image = rect.gameObject.AddComponent<Image>();
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Text(rect, "Label", Vector2.zero, size, labelKey, 30f);
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>Ein Dropdown mit Bild (targetGraphic) und Beschriftung der gewählten Option.</summary>
        public static TMP_Dropdown Dropdown(Transform parent, string name, Vector2 position, Vector2 size)
        {
            var rect = CreateRect(parent, name, position, size);
            var image = rect.gameObject.AddComponent<Image>();
            var dropdown = rect.gameObject.AddComponent<TMP_Dropdown>();
            dropdown.targetGraphic = image;
            dropdown.captionText = Text(rect, "Label", Vector2.zero, size, null, 28f);
            return dropdown;
        }
    }
}
