// Stand-in for the Unity engine: the player loop (one frame at a time), object registry, lifecycle messages,
// coroutines, Invoke, deferred Destroy and a main-thread SynchronizationContext like Unity's.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly HashSet<GameObject> dontDestroy = new HashSet<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<Behaviour> enabledCalled = new HashSet<Behaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour target, string method, float at, float repeat)> invokes = new List<(MonoBehaviour, string, float, float)>();
        private static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly MainThreadContext context = new MainThreadContext();
        private static int building;
        private static int frameCount;
        private static Thread mainThread;

        public static SynchronizationContext Context => context;

        /// <summary>Fehler und Ausnahmen, die während der Frames geloggt wurden (Tests prüfen sie).</summary>
        public static int ErrorCount { get; internal set; }

        internal static bool Building => building > 0;
        internal static Scene CurrentScene { get; set; } = new Scene("Untitled", -1);

        // ---------- Registry ----------

        internal static void Register(GameObject go) => roots.Add(go);
        internal static void AddRoot(GameObject go) { if (!roots.Contains(go)) roots.Add(go); }
        internal static void RemoveRoot(GameObject go) => roots.Remove(go);
        internal static int RootIndex(GameObject go) => roots.IndexOf(go);

        internal static IEnumerable<GameObject> Roots() => roots.Where(g => !g.destroyed).ToList();

        public static IEnumerable<GameObject> AllObjects()
        {
            foreach (var root in Roots())
                foreach (var go in Subtree(root)) yield return go;
        }

        internal static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (var child in go.transformComponent.children.ToList())
                foreach (var g in Subtree(child.gameObject)) yield return g;
        }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (var go in AllObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.components.ToList())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go = go.transform.root.gameObject;
            dontDestroy.Add(go);
            foreach (var g in Subtree(go)) g.sceneRef = Scene.DontDestroy;
        }

        // ---------- Lifecycle ----------

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (!Building && c.gameObject.activeInHierarchy) Wake(c);
        }

        private static void Wake(Component c)
        {
            if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is Behaviour) Call(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (enabledCalled.Add(b)) Call(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (enabledCalled.Remove(b)) Call(b, "OnDisable");
        }

        internal static void Activate(GameObject go)
        {
            if (Building || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToList()) Wake(c);
            foreach (var child in go.transformComponent.children.ToList())
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToList())
                if (c is Behaviour b)
                {
                    Disable(b);
                    if (b is MonoBehaviour mb) StopCoroutines(mb);
                }
            foreach (var child in go.transformComponent.children.ToList()) Deactivate(child.gameObject);
        }

        /// <summary>Baut Objekte ohne Awake/OnEnable; danach werden die aktiven geweckt (wie beim Laden einer Szene).</summary>
        public static void Build(Action build)
        {
            building++;
            try { build(); }
            finally { building--; }
            if (!Building) foreach (var root in Roots()) Activate(root);
        }

        // ---------- Messages ----------

        private static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= 1)
                    .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                if (m != null) break;
            }
            methods[(type, name)] = m;
            return m;
        }

        /// <summary>Ruft eine Unity-Nachricht (Awake, Update, OnTriggerEnter …) auf, wenn das Skript sie hat; Ausnahmen werden geloggt.</summary>
        public static object Call(Component c, string name, object arg = null)
        {
            MethodInfo m = Find(c.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(c, m.GetParameters().Length == 1 ? new[] { arg } : null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        // Start und die On…-Nachrichten dürfen Coroutinen sein.
        private static void CallMessage(MonoBehaviour mb, string name, object arg = null)
        {
            if (Call(mb, name, arg) is IEnumerator routine && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
        }

        // ---------- Coroutines and Invoke ----------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            c.stack.Push(routine);
            Step(c);
            if (!c.done) coroutines.Add(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            c.waitingOn = null;
            c.lastFrame = frameCount;
            while (true)
            {
                if (c.stack.Count == 0) { c.done = true; return; }
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!moved) { c.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitingOn = y;
                if (y is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
                return;
            }
        }

        private static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.waitingOn)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= c.resumeAt;
                case Coroutine other: return !endOfFrame && other.done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                // WaitForFixedUpdate lands in this case, so it resumes in the next frame's pass
                // after Update, like yield null; Unity resumes it right after the physics step.
                default: return !endOfFrame && c.lastFrame < frameCount;
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToList())
            {
                if (c.done) continue;
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (Ready(c, endOfFrame)) Step(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in coroutines.Where(c => c.owner == owner && c.routine == routine)) c.done = true;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines.Where(c => ReferenceEquals(c.owner, owner))) c.done = true;
        }

        internal static void Invoke(MonoBehaviour target, string method, float delay, float repeat) =>
            invokes.Add((target, method, Time.time + delay, repeat));

        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            invokes.RemoveAll(i => ReferenceEquals(i.target, target) && (method == null || i.method == method));

        internal static bool IsInvoking(MonoBehaviour target, string method) =>
            invokes.Any(i => ReferenceEquals(i.target, target) && i.method == method);

        private static void RunInvokes()
        {
            foreach (var inv in invokes.ToList())
            {
                if (inv.at > Time.time || !invokes.Contains(inv)) continue;
                invokes.Remove(inv);
                if (inv.target == null) continue;
                if (inv.repeat > 0f) invokes.Add((inv.target, inv.method, inv.at + inv.repeat, inv.repeat));
                // A method name that Find cannot resolve is skipped without any log entry; Unity
                // logs an error when the method to invoke is missing.
                Call(inv.target, inv.method);
            }
        }

        // ---------- Destroy ----------

        internal static void Destroy(Object obj, float delay)
        {
            if (obj is null) return;
            destroyQueue.Add((obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transformComponent.children.ToList()) DestroyNow(child.gameObject);
                    foreach (var c in go.components.ToList()) if (!(c is Transform)) DestroyComponent(c);
                    if (go.transformComponent.parentTransform != null) go.transformComponent.parentTransform.children.Remove(go.transformComponent);
                    roots.Remove(go);
                    dontDestroy.Remove(go);
                    go.transformComponent.destroyed = true;
                    go.destroyed = true;
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b) Disable(b);
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                CancelInvoke(mb, null);
                if (mb.awoken) Call(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        private static void RunDestroys()
        {
            foreach (var d in destroyQueue.Where(d => d.at <= Time.time).ToList())
            {
                destroyQueue.Remove(d);
                DestroyNow(d.obj);
            }
        }

        // ---------- Scenes ----------

        internal static void UnloadScene()
        {
            foreach (var root in Roots())
                if (!dontDestroy.Contains(root)) DestroyNow(root);
            destroyQueue.RemoveAll(d => d.obj.destroyed);
        }

        // ---------- The frame ----------

        /// <summary>Vor dem ersten Frame oder zwischen Tests: alles entfernen und die Zeit zurücksetzen.</summary>
        public static void Reset()
        {
            // Anfragen des vorigen Spiels erst landen lassen (höchstens 15 s, im Takt der Frames): ihre Fertigmeldung steht
            // in der Warteschlange, die hier geleert wird; ginge sie verloren, pollte ihr await ewig weiter.
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (Busy && waited.Elapsed.TotalSeconds < 15)
            {
                Frame();
                Thread.Sleep(TimeSpan.FromSeconds(Time.FrameSeconds));
            }
            foreach (var root in Roots()) DestroyNow(root);
            roots.Clear(); dontDestroy.Clear(); behaviours.Clear(); enabledCalled.Clear();
            coroutines.Clear(); invokes.Clear(); destroyQueue.Clear();
            while (context.TryTake(out _)) { }
            Time.Reset();
            frameCount = 0;
            ErrorCount = 0;
            Quitting = false;
        }

        /// <summary>Führt Code mit dem Hauptthread-Kontext aus, wie ein Unity-Aufruf aus dem Spiel.</summary>
        public static void Run(Action action)
        {
            var previous = SynchronizationContext.Current;
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(context);
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>Ein Frame: Szenenwechsel, Start, FixedUpdate, Update, await-Fortsetzungen, Coroutinen, LateUpdate, Ende des Frames, Destroy.</summary>
        public static void Frame() => Run(() =>
        {
            SceneManagement.SceneManager.LoadPending();
            frameCount++;
            Time.Advance(frameCount);
            RunStarts();
            // FixedUpdate and one physics step run exactly once per frame; Unity may run them zero
            // or several times per frame, depending on the fixed timestep.
            ForEachActive("FixedUpdate");
            Physics.Step();
            ForEachActive("Update");
            RunInvokes();
            context.RunPending();
            RunCoroutines(false);
            ForEachActive("LateUpdate");
            RunCoroutines(true);
            RunDestroys();
            Input.EndFrame();
        });

        /// <summary>Ob noch Arbeit aussteht, die ohne weitere Frames nicht fertig wird (await-Fortsetzungen, laufende Anfragen).</summary>
        public static bool Busy => context.Pending > 0 || Networking.UnityWebRequest.InFlight > 0;

        /// <summary>Wie viele Fortsetzungen bisher auf den Hauptthread gestellt wurden (ändert sich, solange async-Code läuft).</summary>
        public static long Posted => context.Posted;

        private static void RunStarts()
        {
            foreach (var mb in behaviours.ToList())
                if (!mb.started && mb.awoken && !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy)
                {
                    mb.started = true;
                    CallMessage(mb, "Start");
                }
        }

        private static void ForEachActive(string message)
        {
            foreach (var mb in behaviours.ToList())
                if (mb.started && !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy)
                    Call(mb, message);
        }

        /// <summary>Schickt eine Nachricht an alle aktiven Skripte eines Objekts (Trigger, Kollisionen, Zeiger).</summary>
        public static void Send(GameObject go, string message, object arg)
        {
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
                if (!mb.destroyed && mb.enabled && go.activeInHierarchy) CallMessage(mb, message, arg);
        }

        internal static void Quit()
        {
            foreach (var mb in behaviours.ToList()) if (mb.awoken && !mb.destroyed) Call(mb, "OnApplicationQuit");
            Quitting = true;
        }

        public static bool Quitting { get; internal set; }

        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            private long posted;
            public int Pending => queue.Count;
            public long Posted => Interlocked.Read(ref posted);
            public bool TryTake(out (SendOrPostCallback, object) item) => queue.TryDequeue(out item);

            public override void Post(SendOrPostCallback d, object state)
            {
                Interlocked.Increment(ref posted);
                queue.Enqueue((d, state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == mainThread) d(state);
                else
                {
                    using var done = new ManualResetEventSlim();
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;

            public void RunPending()
            {
                int count = queue.Count;
                for (int i = 0; i < count && queue.TryDequeue(out var item); i++)
                {
                    try { item.callback(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
