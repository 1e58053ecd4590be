// Stand-in for the Unity engine, not Unity itself: only the types and members that the plugins,
// the example and the tests call, with the engine behaviour that the plugins rely on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every object that exists and is not destroyed, for FindObjectsOfType.
        private static readonly List<Object> LiveObjects = new List<Object>();
        private bool destroyed;
        private string objectName;
        public HideFlags hideFlags;

        public Object()
        {
            LiveObjects.Add(this);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // Immediate here; the engine waits for the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            GameObject gameObject = obj as GameObject;
            if (gameObject != null) gameObject.DestroyContents();
            Component component = obj as Component;
            if (component != null) component.Detach();
            obj.destroyed = true;
            LiveObjects.Remove(obj);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Components on inactive objects are listed here too; Unity's FindObjectsOfType skips
            // them.
            return LiveObjects.OfType<T>().ToArray();
        }
    }

    public enum HideFlags
    {
        DontSave
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; private set; }

        public void SetActive(bool value)
        {
            // Only the flag changes in this stub. Unity also sends OnDisable or OnEnable to the
            // behaviours of the object and its children.
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Runs Awake and OnEnable like the engine.
        public Component AddComponent(Type type)
        {
            // UI components live on a RectTransform.
            if (type.Namespace == "UnityEngine.UI" && !(transform is RectTransform)) UseRectTransform();
            Component component = (Component)Activator.CreateInstance(type);
            Attach(component);
            // Awake runs even on an inactive object here; Unity waits until the object is
            // activated.
            component.Send("Awake");
            if (active) component.Send("OnEnable");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            CollectComponents(found, includeInactive);
            return found.ToArray();
        }

        // Calls the named method on each component of this object that has it.
        public void SendMessage(string methodName)
        {
            // A method that no component has is passed over silently here. By default, Unity's
            // SendMessage logs an error when nothing receives the call.
            foreach (Component component in components.ToArray()) component.Send(methodName);
        }

        internal bool IsActive
        {
            get { return active; }
        }

        internal void Remove(Component component)
        {
            components.Remove(component);
        }

        internal void DestroyContents()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in components.ToArray()) Destroy(component);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        private void CollectComponents<T>(List<T> found, bool includeInactive)
        {
            if (!active && !includeInactive) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.CollectComponents(found, includeInactive);
        }

        private void UseRectTransform()
        {
            Transform old = transform;
            RectTransform rect = new RectTransform();
            rect.position = old.position;
            rect.rotation = old.rotation;
            rect.localScale = old.localScale;
            components[components.IndexOf(old)] = rect;
            rect.gameObject = this;
            transform = rect;
            if (old.parent != null) rect.SetParent(old.parent, false);
            foreach (Transform child in old.children.ToArray()) child.SetParent(rect, true);
            old.SetParent(null, false);
            Destroy(old);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal void Send(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(this, null);
        }

        internal void Detach()
        {
            Behaviour behaviour = this as Behaviour;
            if (behaviour != null && behaviour.enabled && gameObject.IsActive) Send("OnDisable");
            Send("OnDestroy");
            gameObject.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain world value, so a child never
        /// follows its parent here. In Unity a child moves with its parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero
        {
            get { return new Vector2(0f, 0f); }
        }

        public static Vector2 one
        {
            get { return new Vector2(1f, 1f); }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one
        {
            get { return new Vector3(1f, 1f, 1f); }
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public static Vector3 right
        {
            get { return new Vector3(1f, 0f, 0f); }
        }

        public static Vector3 forward
        {
            get { return new Vector3(0f, 0f, 1f); }
        }

        public float sqrMagnitude
        {
            get { return Dot(this, this); }
        }

        public float magnitude
        {
            get { return (float)Math.Sqrt(sqrMagnitude); }
        }

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this * (1f / length) : new Vector3(0f, 0f, 0f);
            }
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator -(Vector3 a)
        {
            return new Vector3(-a.x, -a.y, -a.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public override string ToString()
        {
            return "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")";
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(0f, 0f, 0f, 1f); }
        }

        // The rotation whose forward axis is forward and whose up axis leans toward up.
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(up, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            // Rotation matrix with columns r, u, f, turned into a quaternion.
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Max(params float[] values)
        {
            // An empty list throws here, while Unity's Mathf.Max returns 0 for it.
            return values.Max();
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }

        public static float Sqrt(float value)
        {
            return (float)Math.Sqrt(value);
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static float InverseLerp(float a, float b, float value)
        {
            return a == b ? 0f : Clamp01((value - a) / (b - a));
        }

        // Hermite cubic between from and to.
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
    }

    // Set by the game loop each frame and physics step.
    public static class Time
    {
        public static float time;
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Screen
    {
        public static int width;
        public static int height;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public enum ForceMode
    {
        Acceleration
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic;

        // An acceleration acts for one physics step, whatever the mass.
        public void AddForce(Vector3 force, ForceMode mode)
        {
            // Velocity changes at once and isKinematic is not checked. In Unity the force acts in
            // the next physics step and does not move a kinematic body.
            velocity += force * Time.fixedDeltaTime;
        }
    }

    public sealed class Light : Behaviour
    {
        public float range;
        public float intensity;
        public float spotAngle;
        public Color color;
    }

    public sealed class LensFlare : Behaviour
    {
        public float brightness;
    }

    public sealed class Renderer : Component
    {
        public bool enabled = true;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        // The render loop calls these for every camera, before culling and after rendering.
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public int cullingMask = -1;

        public static Camera[] allCameras
        {
            // Disabled cameras are included here; Unity's allCameras lists only enabled ones.
            get { return FindObjectsOfType<Camera>(); }
        }
    }

    public static class LayerMask
    {
        // The project's layer names, by layer number.
        public static readonly string[] LayerNames = new string[32];

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(LayerNames, layerName);
        }
    }

    public enum FogMode
    {
        Linear,
        ExponentialSquared
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static FogMode fogMode;
        public static float fogDensity;
        public static Color fogColor;
        public static Color ambientLight;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, Vector4> GlobalVectors = new Dictionary<string, Vector4>();

        public static void SetGlobalVector(string propertyName, Vector4 value)
        {
            GlobalVectors[propertyName] = value;
        }

        public static Vector4 GetGlobalVector(string propertyName)
        {
            Vector4 value;
            GlobalVectors.TryGetValue(propertyName, out value);
            return value;
        }
    }

    public enum TextureFormat
    {
        RGB24
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public sealed class Texture2D : Object
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            // format and mipChain are ignored here; only the size is kept.
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }

        public int height { get; private set; }

        // Takes the size from a PNG's header chunk; other bytes are refused. Pixels are not kept.
        public bool LoadImage(byte[] data)
        {
            // JPEG data, which Unity's LoadImage also accepts, fails in this stub.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            width = BigEndianInt(data, 16);
            height = BigEndianInt(data, 20);
            return width > 0 && height > 0;
        }

        private static int BigEndianInt(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public bool overrideSorting;
        public int sortingOrder;
        public bool pixelPerfect;
    }
}
