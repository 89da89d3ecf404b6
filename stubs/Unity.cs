// Stand-in for the Unity engine (UnityEngine and UnityEngine.UI), which can't be had here. It keeps
// game objects with components and children, a frame loop that the host steps, held keys, box
// colliders that ray casts and distances see, and the UI types the HUD builds. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        internal bool destroyed;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => (bool)a || (bool)b ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        internal Object Copy() => (Object)MemberwiseClone();

        public static void Destroy(Object o)
        {
            // Only game objects are destroyed; a component passed in is left as it is, whereas
            // Unity destroys just that component.
            if (o is not GameObject go || !go) return;
            foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
            foreach (Component c in go.components.ToList()) { c.Send("OnDestroy"); c.destroyed = true; }
            go.destroyed = true;
            // Destruction happens at once, while Unity delays it until the end of the current
            // frame.
            go.transform.SetParent(null, false);
            GameObject.Live.Remove(go);
        }

        /// <summary>
        /// Clones a prefab with its components and children into the world, where it wakes.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position)
        {
            GameObject copy = Clone(original, null);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            // The clone is always activated, whereas Unity keeps the original's active state, so
            // an inactive prefab gives an inactive clone.
            copy.SetActive(true);
            return copy;
        }

        private static GameObject Clone(GameObject source, Transform parent)
        {
            GameObject go = new(source.name) { activeSelf = parent && source.activeSelf };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.forward = source.transform.forward;
            foreach (Component c in source.components.Where(c => c is not Transform))
            {
                Component copy = (Component)c.Copy();
                copy.gameObject = go;
                copy.awake = false;
                go.components.Add(copy);
            }
            foreach (Transform child in source.transform.children) Clone(child.gameObject, go.transform);
            return go;
        }

        public static T[] FindObjectsOfType<T>() => GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> components = new();
        public Transform transform;
        public bool activeSelf = true;

        public GameObject(string name = "", params Type[] types)
        {
            this.name = name;
            Live.Add(this);
            transform = (Transform)AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy) Wake();
        }

        // Awake runs once, when a component first finds itself in an active object.
        private void Wake()
        {
            foreach (Component c in components.Where(c => !c.awake).ToList()) { c.awake = true; c.Send("Awake"); }
            foreach (Transform child in transform.children.ToList()) if (child.gameObject.activeSelf) child.gameObject.Wake();
        }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (transform && activeInHierarchy) { c.awake = true; c.Send("Awake"); }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => GetComponent<T>() ?? (transform.parent ? transform.parent.gameObject.GetComponentInParent<T>() : default);
        public T[] GetComponentsInChildren<T>() => components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool awake;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        /// <summary>
        /// Calls a message method such as Awake, Update or OnDestroy, private ones included.
        /// </summary>
        internal void Send(string message)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null) { method.Invoke(this, null); return; }
            }
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// The host's frame: time moves on, then Update runs on every active behaviour.
        /// </summary>
        public static void Frame(float seconds)
        {
            Time.time += seconds;
            Time.deltaTime = seconds;
            Input.NextFrame();
            foreach (MonoBehaviour b in FindObjectsOfType<MonoBehaviour>()) if (b) b.Send("Update");
        }
    }

    public class Transform : Component
    {
        public Transform parent;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Vector3 forward = new(0f, 0f, 1f);
        /// <summary>
        /// World position is the parent's position plus the local offset, with no parent rotation
        /// or scale, which Unity would apply.
        /// </summary>
        public Vector3 position { get => parent ? parent.position + localPosition : localPosition; set => localPosition = parent ? value - parent.position : value; }
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored and the local position is kept, whereas with true Unity
        /// adjusts it to keep the world position.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
        public Vector3 ClosestPoint(Vector3 p) => new(Math.Clamp(p.x, min.x, max.x), Math.Clamp(p.y, min.y, max.y), Math.Clamp(p.z, min.z, max.z));
    }

    public static class Mathf
    {
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int RoundToInt(float v) => (int)MathF.Round(v);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Application { public static bool isFocused = true; }
    public static class Screen { public static int width = 1280; }

    public static class Time
    {
        public static float time, deltaTime;
        public static float unscaledTime => time;
    }

    public enum KeyCode { None, A, D, G, S, W, Space, LeftAlt, Mouse0, Mouse1 }

    /// <summary>
    /// Keys that the host presses and releases; a press reads as down on the next frame only.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new(), pressed = new(), down = new();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static void Press(KeyCode key) { if (held.Add(key)) pressed.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
        public static void ReleaseAll() => held.Clear();

        internal static void NextFrame()
        {
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public Vector3 size = new(1f, 1f, 1f);
        /// <summary>
        /// Bounds are an axis-aligned box of the size around the position, ignoring rotation and
        /// scale.
        /// </summary>
        public Bounds bounds => new(transform.position, size);
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class MeshCollider : Collider { public bool convex; }

    public class Camera : MonoBehaviour { public static Camera main; }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Every name gives -1, all layers, unlike Unity, which builds a mask from the named layers.
    /// </summary>
    public static class LayerMask { public static int GetMask(params string[] names) => -1; }

    public static class Physics
    {
        /// <summary>
        /// Casts against the boxes of the enabled colliders in active objects; layers are not kept.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            hit.distance = float.MaxValue;
            foreach (Collider c in Object.FindObjectsOfType<Collider>().Where(c => c.enabled))
            {
                // near starts at 0, so a box containing the origin is hit at distance 0, whereas
                // Unity's ray casts skip colliders that contain the origin.
                float near = 0f, far = maxDistance;
                Bounds b = c.bounds;
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Math.Abs(direction[axis]) < 1e-6f)
                    {
                        if (origin[axis] < b.min[axis] || origin[axis] > b.max[axis]) near = float.MaxValue;
                        continue;
                    }
                    float t1 = (b.min[axis] - origin[axis]) / direction[axis], t2 = (b.max[axis] - origin[axis]) / direction[axis];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far && near < hit.distance) hit = new RaycastHit { collider = c, point = origin + direction * near, distance = near };
            }
            return hit.collider;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Font : Object { }

    public class Texture2D : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        private Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Reinitialize(width, height);
        public void Reinitialize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public void SetPixels32(Color32[] colors) => pixels = colors;
        public Color32[] GetPixels32() => pixels;
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The arguments are ignored and the sprite holds no texture, unlike Unity's, which refers
        /// to the texture region.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new();
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public Color color;
        public bool supportRichText, raycastTarget;
        public HorizontalWrapMode horizontalOverflow;
        public string text = "";
    }

    public class Image : Component
    {
        public enum Type { Simple, Sliced }
        public bool raycastTarget;
        public Color color;
        public Sprite sprite;
        public Type type;
    }

    public class CanvasScaler : Component { public float scaleFactor = 1f; }
    public class RectMask2D : Component { }
}
