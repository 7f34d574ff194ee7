// Stand-in for the Unity engine's player loop: what the engine does between the project's
// calls. The host's part (example/, tests) drives it: a frame at a time, key presses, clicks
// and hovers. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class EngineHost
    {
        public const float FrameTime = 1f / 60f;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> assets = new List<Object>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> keysNext = new HashSet<KeyCode>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static GameObject hovered;

        // A new, empty world: no objects, the clock and the frame count at zero.
        public static void Reset()
        {
            foreach (var g in objects.ToList()) g.destroyed = true;
            foreach (var b in behaviours) b.destroyed = true;
            objects.Clear();
            assets.Clear();
            behaviours.Clear();
            pendingDestroy.Clear();
            keysDown.Clear();
            keysNext.Clear();
            coroutines.Clear();
            hovered = null;
            Time.frameCount = 0;
            Time.unscaledTime = 0f;
            Time.unscaledDeltaTime = FrameTime;
            Random.rng = new System.Random(1);
            EventSystem.current = null;
        }

        // Marks an object and everything under it as an asset (a prefab): never updated, and
        // outside any scene.
        public static void MakeAsset(GameObject go)
        {
            foreach (var g in go.Walk(true)) g.asset = true;
        }

        // The key goes down in the next frame.
        public static void Press(KeyCode key) => keysNext.Add(key);

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            keysDown.Clear();
            keysDown.UnionWith(keysNext);
            keysNext.Clear();

            // Only Start and Update are sent each frame; LateUpdate, FixedUpdate and OnEnable
            // never are, unlike in Unity.
            var live = behaviours.Where(Runs).ToList();
            foreach (var b in live)
                if (!b.started && Runs(b)) { b.started = true; Send(b, "Start"); }
            foreach (var b in live)
                if (Runs(b)) Send(b, "Update");
            foreach (var c in coroutines.ToList()) Step(c);
            coroutines.RemoveAll(c => c.done);

            keysDown.Clear();
            foreach (var o in pendingDestroy.ToList()) DestroyNow(o);
            pendingDestroy.Clear();
        }

        public static void Run(float seconds)
        {
            for (int n = (int)Math.Round(seconds / FrameTime); n > 0; n--) Frame();
        }

        private static bool Runs(Behaviour b) => !b.destroyed && b.enabled && !b.gameObject.asset && b.gameObject.activeInHierarchy;

        // A click on an object reaches the handlers of the first object up the tree that
        // takes clicks, unless a canvas group above it blocks raycasts.
        public static bool Click(GameObject target, PointerEventData.InputButton button)
        {
            var on = Handler<IPointerClickHandler>(target);
            if (on == null) return false;
            var data = new PointerEventData(EventSystem.current) { button = button };
            // Down and up reach only the object found by the click handler search, and no Graphic
            // is needed to receive the click; Unity searches for each handler type separately and
            // raycasts only against graphics.
            foreach (var h in on.GetComponents<IPointerDownHandler>()) h.OnPointerDown(data);
            foreach (var h in on.GetComponents<IPointerUpHandler>()) h.OnPointerUp(data);
            foreach (var h in on.GetComponents<IPointerClickHandler>()) h.OnPointerClick(data);
            return true;
        }

        // The pointer moves onto an object (or off everything, with null).
        public static void Hover(GameObject target)
        {
            var on = target == null ? null : Handler<IPointerEnterHandler>(target);
            if (on == hovered) return;
            var data = new PointerEventData(EventSystem.current);
            if (hovered != null) foreach (var h in hovered.GetComponents<IPointerExitHandler>()) h.OnPointerExit(data);
            hovered = on;
            if (on != null) foreach (var h in on.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(data);
        }

        private static GameObject Handler<T>(GameObject target)
        {
            if (target == null || !target.activeInHierarchy) return null;
            for (var t = target.transform; t != null; t = t.parent)
                if (t.GetComponents<CanvasGroup>().Any(g => !g.blocksRaycasts)) return null;
            for (var t = target.transform; t != null; t = t.parent)
                if (t.GetComponents<T>().Length > 0) return t.gameObject;
            return null;
        }

        internal static void Send(Component c, string message)
        {
            var type = c.GetType();
            if (!messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :  Engine] {type.Name}.{message}: {e.InnerException}"); }
        }

        // Runs the routine up to its first yield now, and on from there each frame.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Step(c);
            if (!c.done) coroutines.Add(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            if (c.done) return;
            if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            if (Time.unscaledTime < c.resumeAt) return;
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Console.WriteLine($"[Error  :  Engine] Coroutine of {c.owner.GetType().Name}: {e}");
                    c.done = true;
                    return;
                }
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator inner: c.stack.Push(inner); continue;
                    case WaitForSecondsRealtime w: c.resumeAt = Time.unscaledTime + w.seconds; return;
                    // Any other yielded value, including a Coroutine, resumes on the next frame;
                    // Unity waits for a yielded Coroutine to finish first.
                    default: return;
                }
            }
            c.done = true;
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                var inside = go.Walk(true).ToList();
                foreach (var b in inside.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Behaviour>()).Where(b => b.enabled).ToList())
                    Send(b, "OnDisable");
                go.transform.SetParent(null, false);
                foreach (var g in inside)
                {
                    g.destroyed = true;
                    foreach (var c in g.components) c.destroyed = true;
                    objects.Remove(g);
                }
                behaviours.RemoveAll(b => b.destroyed);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(b, "OnDisable");
                c.gameObject.components.Remove(c);
                c.destroyed = true;
                behaviours.Remove(c as Behaviour);
            }
            else
            {
                o.destroyed = true;
                assets.Remove(o);
            }
        }

        // A copy of the tree with its components' values; references inside the tree point at
        // the copies, and events start with no listeners, as the engine does.
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(original, map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            return copy;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, true) { layer = original.layer, selfActive = original.selfActive };
            map[original] = copy;
            foreach (var c in original.components)
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                // The copies get no Awake here, while Unity sends Awake to the components of an
                // instantiated object that is active.
                copy.Attach(clone);
                map[c] = clone;
            }
            foreach (var child in original.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static readonly HashSet<string> Structure = new HashSet<string> { "go", "parentT", "children", "started", "destroyed" };

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (Structure.Contains(f.Name)) continue;
                    var v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                    else if (v is UnityEvent || (v != null && v.GetType().BaseType?.IsGenericType == true && v.GetType().BaseType.GetGenericTypeDefinition() == typeof(UnityEvent<>)))
                        v = Activator.CreateInstance(v.GetType());
                    f.SetValue(to, v);
                }
        }
    }
}
