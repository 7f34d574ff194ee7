// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and the
// transform tree. A plain stand-in, not Unity: no rendering, no physics, no layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        public Object()
        {
            if (!(this is GameObject) && !(this is Component)) EngineHost.assets.Add(this);
        }

        public virtual string name { get { return objectName; } set { objectName = value; } }
        public HideFlags hideFlags { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && destroyed);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>
        /// instantiateInWorldSpace is ignored, and only a GameObject can be passed: the cast fails
        /// for a component, where Unity would copy its GameObject and return the copy's component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)(Object)EngineHost.Clone((GameObject)(Object)original, parent);

        public static void Destroy(Object obj) { if (!IsNull(obj)) EngineHost.pendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) EngineHost.DestroyNow(obj); }
        /// <summary>
        /// The body is empty; in Unity this keeps the object alive through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;
        internal bool asset;

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(new Transform());
            EngineHost.objects.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool bare) { this.name = name; EngineHost.objects.Add(this); }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(!asset);

        internal void Attach(Component c)
        {
            c.go = this;
            if (c is Transform t) { transform = t; components.Insert(0, c); }
            else components.Add(c);
            if (c is Behaviour b) EngineHost.behaviours.Add(b);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform) || type == typeof(Canvas) || type.Namespace == "UnityEngine.UI" || type.Namespace == "TMPro") EnsureRect();
            if (type == typeof(RectTransform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake is sent at once, even when the object is inactive; Unity holds it back until
            // the object first becomes active.
            EngineHost.Send(c, "Awake");
            return c;
        }

        // Adding a RectTransform replaces the plain Transform, as in the engine.
        private void EnsureRect()
        {
            if (transform is RectTransform) return;
            var old = transform;
            var rt = new RectTransform { localScale = old.localScale };
            rt.go = this;
            rt.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            rt.children.AddRange(old.children);
            foreach (var c in rt.children) c.parentT = rt;
            components[0] = rt;
            transform = rt;
            old.destroyed = true;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        // This object and everything below it, depth first.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var g in child.gameObject.Walk(includeInactive)) yield return g;
        }

        /// <summary>
        /// Deactivating sends OnDisable, but activating sends neither OnEnable nor a pending Awake,
        /// unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == selfActive) return;
            var wasOn = value ? null : Walk(false).SelectMany(g => g.components.OfType<Behaviour>()).Where(b => b.enabled).ToList();
            selfActive = value;
            if (wasOn != null) foreach (var b in wasOn) EngineHost.Send(b, "OnDisable");
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get { return go.name; } set { go.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 position;

        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// localRotation and localEulerAngles are stored apart, so setting one leaves the other
        /// unchanged; in Unity they are two views of the same rotation.
        /// </summary>
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localEulerAngles { get; set; }
        public virtual Vector3 localPosition { get { return position; } set { position = value; } }
        public Transform parent => parentT;
        public int childCount => children.Count;

        /// <summary>
        /// worldPositionStays is ignored and the local values are always kept; Unity, when it is
        /// true, changes the local position so that the world position stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }

        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                cur = cur.children.FirstOrDefault(c => c.name == part);
                if (cur == null) return null;
            }
            return cur;
        }

        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Max(0, Math.Min(index, parentT.children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>
        /// Rotation plays no part here; Unity's TransformPoint rotates the point as well as scaling
        /// and moving it.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var s = localScale;
            var q = localPosition + new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            return parentT == null ? q : parentT.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var l = (parentT == null ? p : parentT.InverseTransformPoint(p)) - localPosition;
            var s = localScale;
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
    }

    // Sizes come from sizeDelta and the anchors within the parent's rect; a root canvas is
    // the 1920 x 1080 screen.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public float z;

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                var pr = parent as RectTransform;
                if (pr == null) size = gameObject.GetComponent<Canvas>() != null ? new Vector2(1920f, 1080f) : sizeDelta;
                else size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, pr.rect.size);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorPoint()
        {
            var pr = parent as RectTransform;
            if (pr == null) return Vector2.zero;
            var r = pr.rect;
            var a = Vector2.Lerp(anchorMin, anchorMax, pivot);
            return new Vector2(r.x + r.width * a.x, r.y + r.height * a.y);
        }

        public override Vector3 localPosition
        {
            get { var p = AnchorPoint() + anchoredPosition; return new Vector3(p.x, p.y, z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint(); z = value.z; }
        }

        public void GetWorldCorners(Vector3[] fourCorners)
        {
            var r = rect;
            fourCorners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCorners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCorners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCorners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rt = child as RectTransform;
            if (rt == null) return new Bounds(root.InverseTransformPoint(child.TransformPoint(Vector3.zero)), Vector3.zero);
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var b = new Bounds(root.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < 4; i++) b.Encapsulate(new Bounds(root.InverseTransformPoint(corners[i]), Vector3.zero));
            return b;
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        internal bool started;

        public bool enabled
        {
            get { return on; }
            // Turning a behaviour on sends no OnEnable, while Unity sends one when its object is
            // active.
            set
            {
                if (on == value) return;
                on = value;
                if (!value && go != null && go.activeInHierarchy) EngineHost.Send(this, "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal float resumeAt;
        internal bool done;
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// The body is empty; Unity rebuilds the layout and geometry of every canvas here.
        /// </summary>
        public static void ForceUpdateCanvases() { }
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t != null; t = t.parent) top = t.GetComponent<Canvas>() ?? top;
                return top;
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
        /// <summary>
        /// Only "_Color" counts as present; Unity asks the material's shader.
        /// </summary>
        public bool HasProperty(string property) => property == "_Color";
    }

    public class TextMesh : Component
    {
        public string text { get; set; }
    }

    public class Collider2D : Behaviour { }
    public class Animator : Behaviour { }

    public class Sprite : Object
    {
        public Vector4 border { get; private set; }

        /// <summary>
        /// Only the border is kept; the texture, rect, pivot and the other arguments are dropped,
        /// which Unity would store on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { border = border };
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        /// <summary>
        /// The pixels are thrown away, and Apply below does nothing; Unity stores the pixels and
        /// uploads them on Apply.
        /// </summary>
        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => EngineHost.objects.ToList().SelectMany(g => g.components.OfType<T>())
                .Concat(EngineHost.objects.OfType<T>()).Concat(EngineHost.assets.OfType<T>()).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
    }
}
