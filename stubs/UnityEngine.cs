// Stand-in for the Unity engine (UnityEngine): plain objects, components, transforms, assets and
// frames, enough for the mod and the game's stand-ins to run outside Unity. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Object
    {
        private bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        private static bool Gone(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Gone(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name; }

        // Destruction is immediate here, for Destroy as for DestroyImmediate.
        public static void Destroy(Object obj) { if (!Gone(obj)) obj.OnDestroyed(); }
        public static void DestroyImmediate(Object obj) { Destroy(obj); }
        internal virtual void OnDestroyed() { destroyed = true; }

        /// <summary>
        /// instantiateInWorldSpace is ignored, and the copy always keeps the source's local values
        /// under the new parent. In Unity, true keeps the world position instead. Only GameObjects
        /// can be copied here, because a Component or asset fails the cast. Unity would clone those
        /// too.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)(Object)Clone((GameObject)(Object)original, parent);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = Clone((GameObject)(Object)original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return (T)(Object)copy;
        }
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return Engine.roots.ToList().SelectMany(r => r.GetComponentsInChildren<T>()).ToArray();
        }

        // A copy of the object with its components (fields copied) and children; it wakes when active.
        private static GameObject Clone(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.layer = source.layer;
            copy.m_active = false;
            copy.transform.CopyFrom(source.transform);
            copy.transform.SetParent(parent, false);
            foreach (Component c in source.components.Skip(1))
            {
                var component = (Component)c.MemberwiseClone();
                component.gameObject = copy;
                component.awoken = false;
                copy.components.Add(component);
            }
            foreach (Transform child in source.transform.children)
                Clone(child.gameObject, copy.transform);
            copy.SetActive(source.activeSelf);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_active = true;
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            Engine.roots.Add(this);
            foreach (Type type in components.Where(c => !typeof(Transform).IsAssignableFrom(c)))
                AddComponent(type);
        }
        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy { get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Unity's SetActive also sends OnEnable and OnDisable. Here only Awake can run, through
        /// Engine.Wake, and making an object inactive calls nothing.
        /// </summary>
        public void SetActive(bool value) { m_active = value; Engine.Wake(this); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Engine.Wake(this);
            return c;
        }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.ToList()
                .SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Transform t = transform;
            foreach (Component c in components.Skip(1).ToList()) Destroy(c);
            foreach (Transform child in t.children.ToList()) Destroy(child.gameObject);
            t.SetParent(null, false);
            Engine.roots.Remove(this);
            Destroy(t);
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal override void OnDestroyed()
        {
            if (awoken) Engine.Call(this, "OnDestroy");
            base.OnDestroyed();
            gameObject.components.Remove(this);
        }
    }

    /// <summary>
    /// enabled is a plain field. Changing it sends no OnEnable or OnDisable as Unity's property
    /// does. Its only effect is to keep RunFrames from calling Update and LateUpdate.
    /// </summary>
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    /// <summary>Positions without rotation: forward is always +z.</summary>
    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;
        public virtual Vector3 localPosition { get; set; }

        public Transform parent { get { return m_parent; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public Vector3 forward { get { return Vector3.forward; } }
        public Vector3 lossyScale { get { return m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale); } }
        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + Vector3.Scale(m_parent.lossyScale, localPosition); }
            set
            {
                if (m_parent == null) { localPosition = value; return; }
                Vector3 s = m_parent.lossyScale, d = value - m_parent.position;
                localPosition = new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
            }
        }

        /// <summary>The local values are kept either way.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored. In Unity, true, which is also what the one-argument
            // form uses, recomputes the local values so the world position stays the same.
            if (m_parent != null) m_parent.children.Remove(this); else Engine.roots.Remove(gameObject);
            m_parent = parent;
            if (parent != null) parent.children.Add(this); else Engine.roots.Add(gameObject);
            Engine.Wake(gameObject);
        }
        private List<Transform> Siblings { get { return m_parent != null ? m_parent.children : Engine.roots.Select(r => r.transform).ToList(); } }
        public int GetSiblingIndex() { return Siblings.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            // A root object's order is never changed here, unlike Unity, where root objects are
            // reordered within the scene too.
            if (m_parent == null) return;
            m_parent.children.Remove(this);
            m_parent.children.Insert(Math.Max(0, Math.Min(index, m_parent.children.Count)), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }
        internal virtual void CopyFrom(Transform source)
        {
            localPosition = source.localPosition;
            localScale = source.localScale;
            rotation = source.rotation;
        }
    }

    /// <summary>
    /// A plain 2D model: the pivot sits at the anchor point within the parent's rect, moved by
    /// anchoredPosition; the rect's size is the anchors' share of the parent's plus sizeDelta.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta, anchoredPosition;
        private float z;

        private Rect ParentRect { get { return m_parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0); } }
        private Vector2 Anchor
        {
            get
            {
                Rect p = ParentRect;
                return new Vector2(p.x + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    p.y + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }
        public Rect rect
        {
            get
            {
                Rect p = ParentRect;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 a = Anchor; return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, z); }
            set { Vector2 a = Anchor; anchoredPosition = new Vector2(value.x - a.x, value.y - a.y); z = value.z; }
        }
        /// <summary>Bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position, s = lossyScale;
            corners[0] = p + new Vector3(r.xMin * s.x, r.yMin * s.y, 0);
            corners[1] = p + new Vector3(r.xMin * s.x, r.yMax * s.y, 0);
            corners[2] = p + new Vector3(r.xMax * s.x, r.yMax * s.y, 0);
            corners[3] = p + new Vector3(r.xMax * s.x, r.yMin * s.y, 0);
        }
        internal override void CopyFrom(Transform source)
        {
            base.CopyFrom(source);
            var r = (RectTransform)source;
            anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition;
        }
    }

    /// <summary>
    /// The stand-in's own part: the objects in the scene, their Awake and OnDestroy, and frames.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();

        internal static void Call(Component c, string method)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // As in Unity, an exception in a message is logged and the rest goes on.
                try { m.Invoke(c, null); }
                catch (TargetInvocationException e) { Console.WriteLine(t.Name + "." + method + ": " + e.InnerException); }
                return;
            }
        }

        /// <summary>Runs Awake once on each component that is now active in the hierarchy.</summary>
        internal static void Wake(GameObject go)
        {
            // Unlike Unity, no OnEnable, Start or OnDisable is ever sent. Anything a component
            // sets up in Start therefore stays unset here.
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToList())
                if (!c.awoken && c) { c.awoken = true; Call(c, "Awake"); }
            foreach (Transform child in go.transform.children.ToList()) Wake(child.gameObject);
        }

        /// <summary>Each frame advances the clock, then calls Update, then LateUpdate.</summary>
        public static void RunFrames(int count, float seconds)
        {
            for (int i = 0; i < count; i++)
            {
                Time.unscaledDeltaTime = seconds;
                Time.unscaledTime += seconds;
                foreach (string method in new[] { "Update", "LateUpdate" })
                    foreach (MonoBehaviour b in roots.ToList().SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>()).ToList())
                        if (b && b.enabled && b.gameObject.activeInHierarchy) Call(b, method);
            }
        }

        /// <summary>Destroys every object in the scene, the newest first; the clock keeps running.</summary>
        public static void Reset()
        {
            foreach (GameObject root in Enumerable.Reverse(roots.ToList())) Object.Destroy(root);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public static int GetInt(string key, int defaultValue) { return ints.TryGetValue(key, out int v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { ints[key] = value; }
        /// <summary>
        /// Values live only in memory for this process, and Save writes nothing. Unity stores them
        /// so they outlive the run.
        /// </summary>
        public static void Save() { }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public class Camera : Behaviour
    {
        public static Camera main;
        /// <summary>
        /// Unity's Camera.main is the first enabled camera tagged MainCamera. Here it is whichever
        /// camera woke last, and it stays set after that camera is destroyed.
        /// </summary>
        private void Awake() { main = this; }
    }

    public class Renderer : Component { public Material sharedMaterial; }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Collider : Component { }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class LODGroup : Component { }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertices.Aggregate(Vector3.Min), max = vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        /// <summary>
        /// Both do nothing here, so normals and tangents keep whatever was assigned. Unity computes
        /// them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            known[name] = this;
        }
        public static Shader Find(string name) { return known.TryGetValue(name, out Shader s) ? s : null; }
    }

    public class Material : Object
    {
        public Shader shader;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }
        public bool HasProperty(string name) { return shader != null && shader.properties.Contains(name); }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public Texture GetTexture(string name) { return values.TryGetValue(name, out object v) ? v as Texture : null; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Color color { get { return values.TryGetValue("_Color", out object v) ? (Color)v : Color.white; } set { SetColor("_Color", value); } }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        /// <summary>
        /// format, mipChain and linear are ignored here, and only the size and a pixel array are
        /// set up.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>
        /// Apply and Compress do nothing here. In Unity, Apply uploads the pixels to the GPU and
        /// Compress changes the texture's format.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void Compress(bool highQuality) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f); }
        /// <summary>
        /// pivot and pixelsPerUnit are dropped, so the sprite keeps only its texture and rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public static class ImageConversion
    {
        /// <summary>PNG and JPEG bytes only; the texture takes the image's size.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only the image's width and height are read, and the texture's pixels are left as
            // they were. Unity decodes the pixels into the texture. This is also a plain static
            // method rather than Unity's extension on Texture2D, so it must be called as
            // ImageConversion.LoadImage(tex, data).
            if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                tex.Resize(BigEndian(data, 16, 4), BigEndian(data, 20, 4));
                return true;
            }
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
            for (int i = 2; i + 9 < data.Length; i += 2 + BigEndian(data, i + 2, 2))
            {
                if (data[i] != 0xFF) return false;
                if (data[i + 1] >= 0xC0 && data[i + 1] <= 0xC3)
                {
                    tex.Resize(BigEndian(data, i + 7, 2), BigEndian(data, i + 5, 2));
                    return true;
                }
            }
            return false;
        }
        private static int BigEndian(byte[] data, int at, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | data[at + i];
            return v;
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1 }; } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color black { get { return new Color(0, 0, 0, 1); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 size { get { return new Vector2(width, height); } }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
