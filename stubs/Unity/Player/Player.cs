// Stand-in for a person at the game: the console player's actions (the commands and the tests call the same API).
// It runs frames, points at objects by their hierarchy path, and sends input through Input and the EventSystem.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ConsolePlayer
{
    public static class Player
    {
        private static GameObject hovered;

        // ---------- Start and frames ----------

        /// <summary>Ruft die RuntimeInitializeOnLoadMethod-Methoden auf (vor bzw. nach dem Laden der ersten Szene) und lädt die erste Szene.</summary>
        public static void Start(string firstScene, params Assembly[] assemblies)
        {
            var hooks = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (method: m, attr: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(h => h.attr != null).ToList();
            void Call(Func<RuntimeInitializeLoadType, bool> when)
            {
                foreach (var h in hooks.Where(h => when(h.attr.loadType))) Engine.Run(() => h.method.Invoke(null, null));
            }
            Call(t => t == RuntimeInitializeLoadType.SubsystemRegistration);
            // AfterAssembliesLoaded and BeforeSplashScreen hooks run in a single pass, so between
            // those two types they run in discovery order; Unity runs every AfterAssembliesLoaded
            // hook before any BeforeSplashScreen hook.
            Call(t => t == RuntimeInitializeLoadType.AfterAssembliesLoaded || t == RuntimeInitializeLoadType.BeforeSplashScreen);
            Call(t => t == RuntimeInitializeLoadType.BeforeSceneLoad);
            Engine.Run(() => SceneManager.LoadNow(firstScene));
            Call(t => t == RuntimeInitializeLoadType.AfterSceneLoad);
            Settle();
        }

        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private static double nextFrameAt;

        /// <summary>Ein Frame im Takt der echten Zeit (1/60 s), wie Unity ihn spielt: Task.Delay und Anfragen bekommen ihre Zeit.</summary>
        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            if (nextFrameAt > now) Thread.Sleep(TimeSpan.FromSeconds(nextFrameAt - now));
            nextFrameAt = Math.Max(now, nextFrameAt) + Time.FrameSeconds;
            Engine.Frame();
        }

        /// <summary>Läuft Frames für so viele Sekunden.</summary>
        public static void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / Time.FrameSeconds));
            for (int i = 0; i < frames && !Engine.Quitting; i++) Frame();
        }

        /// <summary>
        /// Nach einer Handlung: Frames, bis 0,2 s lang keine Anfrage lief und kein async-Code weiterlief (höchstens 15 s).
        /// Was danach erst nach einer Pause des Spiels (Task.Delay) geschieht, zeigt ein "wait".
        /// </summary>
        public static void Settle()
        {
            double deadline = clock.Elapsed.TotalSeconds + 15, quietSince = clock.Elapsed.TotalSeconds;
            long posted = Engine.Posted;
            while (!Engine.Quitting && clock.Elapsed.TotalSeconds < deadline)
            {
                Frame();
                double now = clock.Elapsed.TotalSeconds;
                if (Engine.Busy || Engine.Posted != posted) { posted = Engine.Posted; quietSince = now; }
                else if (now - quietSince >= 0.2) break;
            }
        }

        /// <summary>Läuft Frames, bis die Bedingung gilt; false nach timeout Sekunden.</summary>
        public static bool WaitUntil(Func<bool> condition, float timeout = 20f)
        {
            double deadline = clock.Elapsed.TotalSeconds + timeout;
            while (!condition())
            {
                if (Engine.Quitting || clock.Elapsed.TotalSeconds > deadline) return false;
                Frame();
            }
            return true;
        }

        // ---------- Finding objects ----------

        public static string PathOf(GameObject go)
        {
            var parts = new List<string>();
            for (Transform t = go.transform; t is not null; t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts);
        }

        /// <summary>
        /// Das Objekt, dessen Pfad so endet (aktive zuerst); null, wenn es keins gibt. Tragen mehrere aktive Objekte
        /// denselben Pfad (etwa Listeneinträge), wählt ein angehängtes "[n]" das n-te von oben (auch mitten im Pfad:
        /// "Liste[2]/Name").
        /// </summary>
        public static GameObject Find(string path)
        {
            string wanted = path.Trim().Trim('/');
            var inner = System.Text.RegularExpressions.Regex.Match(wanted, @"^(.*?\[\d+\])/(.+)$");
            if (inner.Success)
            {
                GameObject parent = Find(inner.Groups[1].Value);
                if (parent == null) return null;
                string below = PathOf(parent) + "/" + inner.Groups[2].Value;
                var under = parent.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).Where(g => PathOf(g) == below).ToList();
                return under.FirstOrDefault(g => g.activeInHierarchy) ?? under.FirstOrDefault();
            }
            int nth = 1;
            var index = System.Text.RegularExpressions.Regex.Match(wanted, @"^(.*)\[(\d+)\]$");
            if (index.Success) { wanted = index.Groups[1].Value; nth = int.Parse(index.Groups[2].Value); }
            var matches = Engine.AllObjects().Where(g => PathOf(g) == wanted || PathOf(g).EndsWith("/" + wanted)).ToList();
            if (index.Success) return matches.Where(g => g.activeInHierarchy).ElementAtOrDefault(nth - 1);
            return matches.FirstOrDefault(g => g.activeInHierarchy) ?? matches.FirstOrDefault();
        }

        public static GameObject Require(string path) =>
            Find(path) ?? throw new ArgumentException($"no object at '{path}'");

        public static T Get<T>(string path) where T : Component =>
            Require(path).GetComponent<T>() ?? throw new ArgumentException($"'{path}' has no {typeof(T).Name}");

        /// <summary>Wo das Objekt auf dem Bildschirm liegt: UI-Rechtecke über ihren Canvas, 3D-Objekte über die Hauptkamera.</summary>
        public static Vector2 ScreenPoint(GameObject go)
        {
            if (go.transform is RectTransform rt)
            {
                Canvas canvas = go.GetComponentInParent<Canvas>(true)?.rootCanvas;
                Rect r = rt.rect;
                Vector3 world = rt.TransformPoint(new Vector3(r.center.x, r.center.y, 0f));
                bool overlay = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay || canvas.worldCamera == null && canvas.renderMode == RenderMode.ScreenSpaceCamera;
                if (overlay) return new Vector2(world.x, world.y);
                Camera cam = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
                return cam != null ? (Vector2)cam.WorldToScreenPoint(world) : new Vector2(world.x, world.y);
            }
            return Camera.main != null ? (Vector2)Camera.main.WorldToScreenPoint(go.transform.position) : new Vector2(Screen.width / 2f, Screen.height / 2f);
        }

        // ---------- UI input (through the EventSystem, to the topmost target under the pointer) ----------

        private static PointerEventData Pointer(Vector2 position, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var data = new PointerEventData(EventSystem.current) { position = position, pressPosition = position, button = button };
            var hits = new List<RaycastResult>();
            EventSystem.current?.RaycastAll(data, hits);
            data.pointerCurrentRaycast = hits.FirstOrDefault();
            data.pointerPressRaycast = data.pointerCurrentRaycast;
            return data;
        }

        /// <summary>Der oberste UI-Treffer an der Stelle (oder null).</summary>
        public static GameObject TopmostAt(Vector2 position) => Pointer(position).pointerCurrentRaycast.gameObject;

        /// <summary>Ein Mausklick an der Bildschirmstelle: Zeiger runter, hoch, Klick an den obersten Treffer (wie Unitys Eingabemodul).</summary>
        public static GameObject ClickAt(Vector2 position, PointerEventData.InputButton button = PointerEventData.InputButton.Left, int clickCount = 1)
        {
            Input.mousePosition = position;
            EventSystem.PointerPosition = position;
            var data = Pointer(position, button);
            data.clickCount = clickCount;
            GameObject hit = data.pointerCurrentRaycast.gameObject;
            if (hit != null) Engine.Run(() =>
            {
                GameObject press = ExecuteEvents.ExecuteHierarchy(hit, data, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                data.pointerPress = press;
                // The selection is cleared only when nothing took the press; Unity's input module
                // also clears it when the selectable under the pointer differs from the selected
                // object.
                if (EventSystem.current != null && press == null) EventSystem.current.SetSelectedGameObject(null, data);
                ExecuteEvents.Execute(press, data, ExecuteEvents.pointerUpHandler);
                GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                if (click != null && (press == null || click == press)) ExecuteEvents.Execute(click, data, ExecuteEvents.pointerClickHandler);
            });
            return hit;
        }

        /// <summary>
        /// Klickt auf ein Objekt — an seiner Bildschirmstelle; liegt etwas darüber, bekommt das den Klick. Mit der rechten
        /// Maustaste oder als Doppelklick (clickCount 2), wo das Spiel danach fragt.
        /// </summary>
        public static GameObject Click(string path, PointerEventData.InputButton button = PointerEventData.InputButton.Left, int clickCount = 1)
        {
            GameObject target = Require(path);
            return Act(() => ClickAt(ScreenPoint(target), button, clickCount));
        }

        /// <summary>Tippt Text in ein Eingabefeld (klickt es an, ersetzt den Text).</summary>
        public static void Type(string path, string text)
        {
            var field = Get<TMP_InputField>(path);
            Act(() =>
            {
                ClickAt(ScreenPoint(field.gameObject));
                Engine.Run(() => field.Type(text));
                return field.gameObject;
            });
        }

        /// <summary>Zieht ein Objekt auf ein anderes – oder auf eine Bildschirmstelle "x,y" (Pixel von unten links).</summary>
        public static void Drag(string fromPath, string toPath)
        {
            GameObject source = Require(fromPath);
            var pixel = System.Text.RegularExpressions.Regex.Match(toPath.Trim(), @"^(\d+),(\d+)$");
            Vector2 to = pixel.Success ? new Vector2(float.Parse(pixel.Groups[1].Value), float.Parse(pixel.Groups[2].Value)) : ScreenPoint(Require(toPath));
            Act(() => DragBetween(ScreenPoint(source), to));
        }

        private static GameObject DragBetween(Vector2 from, Vector2 to)
        {
            var data = Pointer(from);
            GameObject hit = data.pointerCurrentRaycast.gameObject;
            if (hit == null) return null;
            Engine.Run(() =>
            {
                data.pointerPress = ExecuteEvents.ExecuteHierarchy(hit, data, ExecuteEvents.pointerDownHandler);
                GameObject dragged = ExecuteEvents.GetEventHandler<IDragHandler>(hit);
                ExecuteEvents.Execute(dragged, data, ExecuteEvents.initializePotentialDrag);
                data.pointerDrag = dragged;
                data.dragging = true;
                // The drag begins as soon as the pointer goes down; Unity's input module sends
                // beginDrag only after the pointer has moved past the EventSystem's drag
                // threshold.
                ExecuteEvents.Execute(dragged, data, ExecuteEvents.beginDragHandler);
            });
            const int steps = 10;
            Vector2 last = from;
            for (int i = 1; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
                Engine.Run(() =>
                {
                    data.delta = p - last; data.position = p; last = p;
                    Input.mousePosition = p; EventSystem.PointerPosition = p;
                    var hits = new List<RaycastResult>();
                    EventSystem.current?.RaycastAll(data, hits);
                    // Hits on the dragged object and its children are skipped, so the drop lands
                    // on whatever lies beneath it; Unity's raycast does not skip them, and a
                    // dragged object there is usually kept out of hits by a CanvasGroup that stops
                    // blocking raycasts.
                    data.pointerCurrentRaycast = hits.FirstOrDefault(h => data.pointerDrag == null || !h.gameObject.transform.IsChildOf(data.pointerDrag.transform));
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
                });
                Frame();
            }
            Engine.Run(() =>
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                if (data.pointerCurrentRaycast.gameObject != null)
                    ExecuteEvents.ExecuteHierarchy(data.pointerCurrentRaycast.gameObject, data, ExecuteEvents.dropHandler);
                data.dragging = false;
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            });
            return hit;
        }

        public static void Scroll(string path, float delta)
        {
            GameObject target = Require(path);
            Act(() =>
            {
                Vector2 at = ScreenPoint(target);
                var data = Pointer(at);
                data.scrollDelta = new Vector2(0f, delta);
                Input.mousePosition = at;
                Input.mouseScrollDelta = new Vector2(0f, delta);
                Engine.Run(() => ExecuteEvents.ExecuteHierarchy(data.pointerCurrentRaycast.gameObject, data, ExecuteEvents.scrollHandler));
                return data.pointerCurrentRaycast.gameObject;
            });
        }

        public static void Hover(string path)
        {
            GameObject target = Require(path);
            Act(() =>
            {
                Vector2 at = ScreenPoint(target);
                var data = Pointer(at);
                Input.mousePosition = at; EventSystem.PointerPosition = at;
                GameObject now = data.pointerCurrentRaycast.gameObject;
                Engine.Run(() =>
                {
                    // Exit goes to every ancestor of the old target and enter goes to every
                    // ancestor of the new one, shared parents included; Unity's input module stops
                    // both chains at the nearest common ancestor.
                    if (hovered != null && now != hovered)
                        for (Transform t = hovered.transform; t != null; t = t.parent) ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    if (now != null && now != hovered)
                        for (Transform t = now.transform; t != null; t = t.parent) ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
            });
            hovered = now;
            return now;
            });
        }

        private static GameObject Act(Func<GameObject> action)
        {
            GameObject result = null;
            Engine.Run(() => result = action());
            Settle();
            return result;
        }

        // ---------- Keys and mouse (Input) ----------

        /// <summary>Hält eine Taste so lange (mindestens einen Frame); Enter schickt ein ausgewähltes Eingabefeld ab.</summary>
        public static void Key(KeyCode key, float seconds = 0f)
        {
            Input.SetKey(key, true);
            // Only Return sends submit here; Unity's input module sends submit for every key or
            // button bound to its Submit input.
            if (key == KeyCode.Return && EventSystem.current?.currentSelectedGameObject is GameObject selected)
                Engine.Run(() => ExecuteEvents.Execute(selected, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler));
            Wait(Math.Max(seconds, Time.FrameSeconds));
            Input.SetKey(key, false);
            Settle();
        }

        /// <summary>Ein Mausklick am Fadenkreuz (Bildschirmmitte): für Input und für das UI darunter.</summary>
        public static GameObject Mouse(int button)
        {
            Vector2 centre = new Vector2(Screen.width / 2f, Screen.height / 2f);
            Input.mousePosition = centre;
            EventSystem.PointerPosition = centre;
            Input.SetKey(KeyCode.Mouse0 + button, true);
            GameObject hit = null;
            Engine.Run(() => hit = TopmostAt(centre) != null ? ClickAt(centre, (PointerEventData.InputButton)button) : null);
            Frame();
            Input.SetKey(KeyCode.Mouse0 + button, false);
            Settle();
            return hit;
        }

        // ---------- Moving the player (through the game's own controls: mouse look and WASD) ----------

        private static Vector3 LookDirection(GameObject target)
        {
            var collider = target.GetComponentInChildren<Collider>();
            Vector3 point = collider != null ? collider.bounds.center : target.transform.position;
            return point - Camera.main.transform.position;
        }

        /// <summary>Dreht die Sicht mit der Maus zum Objekt, bis das Fadenkreuz darauf zeigt (oder die Sicht sich nicht mehr dreht).</summary>
        public static bool Look(string path)
        {
            GameObject target = Require(path);
            if (Camera.main == null) return false;
            float degPerPixel = 0.2f;
            for (int i = 0; i < 60; i++)
            {
                Vector3 fwd = Camera.main.transform.forward, want = LookDirection(target).normalized;
                float yawError = Mathf.DeltaAngle(Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg);
                float pitchError = Mathf.Asin(Mathf.Clamp(want.y, -1f, 1f)) * Mathf.Rad2Deg - Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
                if (Mathf.Abs(yawError) < 0.5f && Mathf.Abs(pitchError) < 0.5f) break;
                Vector3 before = Camera.main.transform.forward;
                Vector2 delta = new Vector2(Mathf.Clamp(yawError / degPerPixel, -400f, 400f), Mathf.Clamp(pitchError / degPerPixel, -400f, 400f));
                Input.MoveMouse(delta);
                Frame();
                Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                float turned = Vector3.Angle(before, Camera.main.transform.forward);
                float asked = delta.magnitude;
                if (turned < 1e-3f) { if (i > 3) break; continue; }
                degPerPixel = Mathf.Clamp(turned / asked, 0.001f, 10f);
            }
            Settle();
            Vector3 f = Camera.main.transform.forward, w = LookDirection(target).normalized;
            return Vector3.Angle(f, w) < 2f;
        }

        /// <summary>Geht zum Objekt (W gedrückt, Blick dorthin), bis es in Reichweite ist oder der Weg versperrt; Trigger unterwegs feuern.</summary>
        public static bool Goto(string path, float reach = 1.5f)
        {
            GameObject target = Require(path);
            var body = UnityEngine.Object.FindObjectsOfType<CharacterController>().FirstOrDefault(c => c.GetComponentInChildren<Camera>() != null);
            if (body == null || Camera.main == null) return false;
            float stuck = 0f;
            Vector3 last = body.transform.position;
            for (int frame = 0; frame < 60 * 60; frame++)
            {
                Vector3 to = target.transform.position - body.transform.position;
                to.y = 0f;
                if (to.magnitude <= reach) break;
                Look(path);
                Input.SetKey(KeyCode.W, true);
                Wait(0.25f);
                Input.SetKey(KeyCode.W, false);
                float moved = (body.transform.position - last).magnitude;
                last = body.transform.position;
                stuck = moved < 0.01f ? stuck + 0.25f : 0f;
                if (stuck >= 1f) break;
            }
            Input.SetKey(KeyCode.W, false);
            Settle();
            Vector3 rest = target.transform.position - body.transform.position;
            rest.y = 0f;
            return rest.magnitude <= reach;
        }

        // ---------- Showing what is on screen ----------

        /// <summary>Die aktiven Objekte (unter path) mit ihrem UI-Zustand, eingerückt nach Hierarchie.</summary>
        public static string Show(string path = null)
        {
            var sb = new StringBuilder();
            IEnumerable<GameObject> roots = path == null ? Engine.AllObjects().Where(g => g.transform.parent == null) : new[] { Require(path) };
            foreach (var root in roots) Describe(root, 0, sb);
            return sb.ToString();
        }

        private static void Describe(GameObject go, int depth, StringBuilder sb)
        {
            if (!go.activeInHierarchy) return;
            string state = State(go);
            sb.Append(new string(' ', depth * 2)).Append(go.name);
            if (state.Length > 0) sb.Append("  ").Append(state);
            sb.AppendLine();
            foreach (Transform child in go.transform) Describe(child.gameObject, depth + 1, sb);
        }

        /// <summary>Was ein Sprite zeigt: seine häufigsten Farben mit ihrer Pixelzahl (so sieht man, ob und womit gemalt wurde).</summary>
        private static string Pixels(Texture2D texture)
        {
            var colours = texture.GetPixels32().GroupBy(p => (p.r, p.g, p.b, p.a)).OrderByDescending(g => g.Count()).Take(3)
                .Select(g => $"{g.Count()} #{g.Key.r:X2}{g.Key.g:X2}{g.Key.b:X2}{(g.Key.a == 255 ? "" : g.Key.a.ToString("X2"))}");
            return $"[sprite {texture.width}x{texture.height}: {string.Join(", ", colours)}]";
        }

        private static string State(GameObject go)
        {
            var parts = new List<string>();
            if (go.GetComponent<TMP_InputField>() is TMP_InputField input)
            {
                string hint = input.text.Length == 0 && input.placeholder is TMP_Text placeholder ? $" placeholder \"{placeholder.text}\"" : "";
                parts.Add($"[input \"{input.text}\"{hint}{(input.interactable ? "" : " disabled")}{(input.isFocused ? " focused" : "")}]");
            }
            else if (go.GetComponent<TMP_Text>() is TMP_Text text && text.enabled && go.GetComponentInParent<TMP_InputField>() == null)
            {
                parts.Add($"\"{Debug.StripTags(text.text).Replace("\n", " / ")}\"");
            }
            if (go.GetComponent<Button>() is Button button) parts.Add(button.IsInteractable() && button.isActiveAndEnabled ? "[button]" : "[button, cannot be pressed]");
            if (go.GetComponent<Toggle>() is Toggle toggle) parts.Add(toggle.isOn ? "[x]" : "[ ]");
            if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
                parts.Add("[dropdown " + string.Join(" | ", dropdown.options.Select((o, i) => (i == dropdown.value ? "*" : "") + o.text)) + "]");
            if (go.GetComponent<Image>() is Image image && image.sprite != null && !string.IsNullOrEmpty(image.sprite.name)) parts.Add($"[image {image.sprite.name}]");
            if (go.GetComponent<SpriteRenderer>() is SpriteRenderer sprite && sprite.sprite != null && sprite.sprite.texture != null) parts.Add(Pixels(sprite.sprite.texture));
            foreach (var audio in go.GetComponents<AudioSource>()) if (audio.isPlaying) parts.Add($"[playing {audio.clip.name}]");
            if (go.GetComponent<Scrollbar>() is Scrollbar bar) parts.Add($"[scrollbar {bar.value.ToString("0.00", CultureInfo.InvariantCulture)}]");
            if (go.GetComponent<Animator>() is Animator animator && animator.RaisedParameters.Any()) parts.Add($"[animator {string.Join(", ", animator.RaisedParameters)}]");
            bool worldCanvas = go.GetComponent<Canvas>() is Canvas c && c.isRootCanvas && c.renderMode == RenderMode.WorldSpace;
            if (worldCanvas || !(go.transform is RectTransform) && (go.GetComponent<Collider>() != null || go.GetComponent<Renderer>() != null || go.GetComponent<Camera>() != null))
                parts.Add("at " + go.transform.position + (go.transform.rotation == Quaternion.identity ? "" : " facing " + go.transform.forward));
            return string.Join(" ", parts);
        }
    }
}
