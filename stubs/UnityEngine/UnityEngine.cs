// Stand-in for Unity's UnityEngine assembly: the engine cannot be had here. It holds only the
// members that the plug-in and the example call, and the engine behaviour that the plug-in rests
// on: AddComponent runs Awake, the host runs Update and OnGUI through SendMessage, Destroy runs
// OnDestroy at once, Input gives what the host set for the frame, and GUILayout.Label writes its
// text to standard output as the screen would show it. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

#pragma warning disable CS0660, CS0661 // == follows Unity: a destroyed object equals null
namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private bool m_destroyed;

        public Object() => s_live.Add(this);

        public string name { get; set; }

        private static bool IsNull(Object obj) => obj is null || obj.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) && IsNull(b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            s_live.Remove(obj);
            obj.m_destroyed = true;
            if (obj is GameObject go)
            {
                foreach (Component c in go.m_components.ToArray()) Destroy(c);
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                component.Send("OnDestroy");
                if (component is Transform t)
                {
                    foreach (Transform child in t.m_children.ToArray()) Destroy(child.gameObject);
                }
            }
        }

        public static GameObject Instantiate(GameObject original) => Instantiate(original, original.transform.position, original.transform.rotation);

        /// <summary>A prefab here is a GameObject that the host made; its copy is active and awake.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, null);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.m_active = false;
            copy.SetActive(true);
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.parent = parent;
            foreach (Component c in original.m_components.Where(c => !(c is Transform)))
            {
                // Unity points references within the copied hierarchy at the copies, but here
                // MemberwiseClone leaves every field holding an Object pointing at the original's
                // objects. It also copies non-serialized private fields, which Unity does not.
                var clone = (Component)CopySerialized(c);
                clone.gameObject = copy;
                copy.m_components.Add(clone);
            }
            foreach (Transform child in original.transform.m_children) Copy(child.gameObject, copy.transform);
            return copy;
        }

        // Like Unity's serializer, a copy gets its own instances of the project's [Serializable] classes.
        private static object CopySerialized(object original)
        {
            object copy = s_memberwiseClone.Invoke(original, null);
            if (copy is Object obj) s_live.Add(obj);
            for (Type t = copy.GetType(); t != typeof(Object) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(copy);
                    if (value != null && value.GetType().IsClass && value.GetType().IsSerializable && !(value is Object) && value.GetType().Assembly != typeof(object).Assembly)
                        f.SetValue(copy, CopySerialized(value));
                }
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Calls the message method on this component, found as Unity finds it, private or not.
        internal void Send(string method)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                value?.m_children.Add(this);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
        }

        public Transform transform { get; }

        /// <summary>
        /// Awake runs here when this object's own flag is set, whereas Unity requires it to be
        /// active in the hierarchy, parents included.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            if (m_active) component.Send("Awake");
            return component;
        }

        /// <summary>Waking an inactive object runs Awake on what it and its children hold.</summary>
        public void SetActive(bool value)
        {
            // Each wake sends Awake again to every component in the object and its children,
            // inactive ones too. Unity runs Awake once per component and skips children that are
            // themselves inactive.
            bool waking = value && !m_active;
            m_active = value;
            if (waking)
            {
                foreach (Component c in GetComponentsInChildren<Component>(true)) c.Send("Awake");
            }
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored and every child is searched, while Unity skips inactive ones
        /// when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public void SendMessage(string methodName)
        {
            // A message that no component takes is silently ignored, while Unity's default
            // RequireReceiver logs an error.
            foreach (Component c in m_components.ToArray()) c.Send(methodName);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Abs(float f) => Math.Abs(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public enum KeyCode
    {
        None, H, J, Equals, Plus, Minus, LeftBracket, RightBracket, KeypadPlus, KeypadMinus,
        LeftShift, RightShift, LeftAlt, RightAlt
    }

    public static class Input
    {
        private static HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
        public static Vector2 mouseScrollDelta { get; private set; }

        /// <summary>The host's part: the keys pressed in this frame, each held through it, and the wheel.</summary>
        public static void SetFrame(Vector2 scroll, params KeyCode[] keys)
        {
            mouseScrollDelta = scroll;
            s_keys = new HashSet<KeyCode>(keys);
        }

        /// <summary>
        /// Every key set for the frame reads as just pressed, while Unity's GetKeyDown is true only
        /// on the frame the key goes down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => s_keys.Contains(key);
        public static bool GetKey(KeyCode key) => s_keys.Contains(key);
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        private readonly int m_width;
        private readonly Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => m_pixels[y * m_width + x] = color;
        public void Apply() { } // Uploads to the graphics card; there is none here.
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are dropped, unlike Unity's Sprite, which keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public class Font : Object { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is a fixed 1920 × 1080, while Unity reports the actual screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            padding = other.padding;
            margin = other.margin;
            font = other.font;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            richText = other.richText;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
    }

    public sealed class GUILayoutOption { }

    /// <summary>Writes each label to standard output, a horizontal group as one line.</summary>
    public static class GUILayout
    {
        private static StringBuilder s_line;

        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => s_line = new StringBuilder();

        public static void EndHorizontal()
        {
            Console.WriteLine(s_line.ToString().TrimEnd());
            s_line = null;
        }

        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            if (style.richText) text = Regex.Replace(text, "<[^>]*>", "");
            if (s_line != null) s_line.Append(text).Append(' ');
            else Console.WriteLine(text);
        }
    }
}
