// Stand-in for the Unity engine (UnityEngine), which can't be had here. It holds the objects,
// components, transforms, maths and time that CharmCore and its example use, and Frame.Step, which
// plays the engine's frame: Start, Update, then coroutines. A destroyed object reads as null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public class Object
    {
        private static int lastInstanceId;

        private int instanceId = ++lastInstanceId;
        private string objectName = string.Empty;
        internal bool destroyed;

        public HideFlags hideFlags;

        // A component's name is its GameObject's, as in Unity.
        public string name
        {
            get { return this is Component component ? component.gameObject.name : objectName; }
            set
            {
                if (this is Component component)
                {
                    component.gameObject.name = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public int GetInstanceID()
        {
            return instanceId;
        }

        /// <summary>
        /// Destruction happens at once here and calls OnDisable but never OnDestroy, whereas Unity
        /// defers it to the end of the frame and then calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.DestroyTree();
            }
            else if (obj is Component component)
            {
                Frame.Leave(component);
                component.gameObject.components.Remove(component);
            }
            else if (!ReferenceEquals(obj, null))
            {
                obj.destroyed = true;
            }
        }

        /// <summary>
        /// The rotation is ignored because the stub keeps none, whereas Unity applies it to the
        /// copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Clone(original, null);
            RootOf(copy).transform.position = position;
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Clone(original, parent);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Frame.Live.OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            var aNull = ReferenceEquals(a, null) || a.destroyed;
            var bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return obj != null;
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private static GameObject RootOf(Object obj)
        {
            return obj as GameObject ?? ((Component)obj).gameObject;
        }

        // Copies the whole object that holds original, named "<name>(Clone)", points every reference
        // into the original at its copy, then wakes the copy's components.
        private static T Clone<T>(T original, Transform parent) where T : Object
        {
            var source = RootOf(original);
            var map = new Dictionary<Object, Object>();
            var copy = source.CloneTree(map);
            foreach (var component in map.Values.OfType<Component>())
            {
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(component) is Object target && map.TryGetValue(target, out var mapped))
                        {
                            field.SetValue(component, mapped);
                        }
                    }
                }
            }
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            foreach (var component in map.Values.OfType<Component>().ToList())
            {
                Frame.Enter(component);
            }
            return (T)map[original];
        }

        internal Object CopyObject()
        {
            // MemberwiseClone leaves a list or any other non-Object reference shared by the
            // original and the copy, and Clone remaps only fields that hold an Object directly,
            // whereas Unity's Instantiate gives the copy its own serialized lists and remaps
            // references inside them too.
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++lastInstanceId;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform among the types takes the place of the Transform, as in Unity.
            var rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            foreach (var type in components.Where(type => type != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        private GameObject()
        {
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Frame.Enter(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject { name = name, hideFlags = hideFlags };
            map[this] = copy;
            foreach (var component in components)
            {
                var clone = (Component)component.CopyObject();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour)
                {
                    behaviour.started = false;
                }
                copy.components.Add(clone);
                map[component] = clone;
            }
            copy.transform.children = new List<Transform>();
            foreach (var child in transform.children)
            {
                var childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToList())
            {
                child.gameObject.DestroyTree();
            }
            transform.SetParent(null, false);
            foreach (var component in components)
            {
                Frame.Leave(component);
            }
            destroyed = true;
        }

        // A prefab is an asset, not part of the scene: its components get no frames.
        internal void LeaveScene()
        {
            foreach (var child in transform.children)
            {
                child.gameObject.LeaveScene();
            }
            Frame.Live.RemoveAll(components.Contains);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            for (var node = transform; node != null; node = node.parent)
            {
                var found = node.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        // Turning a live behaviour on or off calls its OnEnable or OnDisable, as Unity does.
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    if (Frame.Live.Contains(this))
                    {
                        Frame.Call(this, value ? "OnEnable" : "OnDisable");
                    }
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Frame.StartCoroutine(this, routine);
        }
    }

    public class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
        internal float ResumeAt { get; set; }
    }

    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        /// <summary>
        /// A plain field here that nothing updates, whereas in Unity forward is computed from the
        /// rotation and setting it turns the transform.
        /// </summary>
        public Vector3 forward = Vector3.forward;

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public Vector3 lossyScale
        {
            get { return parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); }
        }

        /// <summary>
        /// Only the parent's position and scale are composed, whereas Unity also applies every
        /// parent's rotation.
        /// </summary>
        public Vector3 position
        {
            get
            {
                return parentTransform == null
                    ? localPosition
                    : parentTransform.position + Vector3.Scale(parentTransform.lossyScale, localPosition);
            }
            set
            {
                if (parentTransform == null)
                {
                    localPosition = value;
                    return;
                }
                var offset = value - parentTransform.position;
                var scale = parentTransform.lossyScale;
                localPosition = new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
            }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }

        /// <summary>
        /// Matches a direct child's exact name only, whereas Unity's Find also takes a
        /// slash-separated path down through descendants.
        /// </summary>
        public Transform Find(string childName)
        {
            return children.FirstOrDefault(child => child.name == childName);
        }

        public int GetSiblingIndex()
        {
            return parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform.children.Insert(Math.Min(index, parentTransform.children.Count), this);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        /// <summary>
        /// Simply the x and y of localPosition, whereas Unity measures anchoredPosition from the
        /// anchors' reference point, so the two agree only when that point is the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        // Bottom-left, top-left, top-right and bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            // The size comes from sizeDelta alone and rotation is ignored, whereas in Unity
            // sizeDelta equals the size only when anchorMin equals anchorMax.
            var scale = lossyScale;
            var width = sizeDelta.x * scale.x;
            var height = sizeDelta.y * scale.y;
            var left = position.x - pivot.x * width;
            var bottom = position.y - pivot.y * height;
            fourCorners[0] = new Vector3(left, bottom, position.z);
            fourCorners[1] = new Vector3(left, bottom + height, position.z);
            fourCorners[2] = new Vector3(left + width, bottom + height, position.z);
            fourCorners[3] = new Vector3(left + width, bottom, position.z);
        }
    }

    // Screen and world coincide here, as on an overlay canvas.
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam,
            out Vector3 worldPoint)
        {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Fixed sizes, whereas Unity reports the size of the camera's render target.
        /// </summary>
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, whereas Unity reports the current window or display size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Time
    {
        /// <summary>
        /// With no timeScale, time and unscaledTime only ever advance together, in Frame.Step,
        /// whereas in Unity time is scaled by Time.timeScale.
        /// </summary>
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    // The engine's frame, played by the example and the tests.
    public static class Frame
    {
        internal static readonly List<Component> Live = new List<Component>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        // Advances time, runs Start once before a behaviour's first Update, then Update on every
        // enabled live behaviour, then the coroutines that are due.
        public static void Step(float seconds)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            foreach (var behaviour in Live.OfType<MonoBehaviour>().ToList())
            {
                if (!behaviour.destroyed && behaviour.enabled && !behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            }
            foreach (var behaviour in Live.OfType<MonoBehaviour>().ToList())
            {
                if (!behaviour.destroyed && behaviour.enabled)
                {
                    Call(behaviour, "Update");
                }
            }
            foreach (var coroutine in Coroutines.ToList())
            {
                if (coroutine.Owner.destroyed)
                {
                    Coroutines.Remove(coroutine);
                }
                else if (Time.time >= coroutine.ResumeAt)
                {
                    Advance(coroutine);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            // The routine runs up to its first yield at once, as in Unity.
            var coroutine = new Coroutine(owner, routine);
            Coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void Enter(Component component)
        {
            Live.Add(component);
            Call(component, "Awake");
            if (component is Behaviour behaviour && behaviour.enabled)
            {
                Call(component, "OnEnable");
            }
        }

        internal static void Leave(Component component)
        {
            if (component is Behaviour behaviour && behaviour.enabled && Live.Contains(component))
            {
                Call(component, "OnDisable");
            }
            Live.Remove(component);
            component.destroyed = true;
        }

        // Lifecycle methods are found by name, private ones and those of base classes too.
        internal static void Call(Component component, string method)
        {
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    found.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }

        private static void Advance(Coroutine coroutine)
        {
            if (!coroutine.Routine.MoveNext())
            {
                Coroutines.Remove(coroutine);
                return;
            }
            // Null waits one frame; WaitForSeconds waits on Time.time.
            coroutine.ResumeAt = coroutine.Routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : 0f;
        }
    }

    // What the game's part registers under a path is what Load returns.
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static void Add(string path, Object asset)
        {
            (asset as GameObject)?.LeaveScene();
            Assets[path] = asset;
        }

        public static T Load<T>(string path) where T : Object
        {
            return Assets.TryGetValue(path, out var asset) ? asset as T : null;
        }
    }

    // There are no colliders here, so a ray never hits.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask)
        {
            hitInfo = default;
            return false;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return Math.Clamp(value, min, max);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }

        public static int FloorToInt(float value)
        {
            return (int)Math.Floor(value);
        }

        public static int CeilToInt(float value)
        {
            return (int)Math.Ceiling(value);
        }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-45f * 8f);
        }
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => (float)Math.Sqrt(Dot(this, this));

        public Vector3 normalized => magnitude > 1E-05f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            var square = Dot(planeNormal, planeNormal);
            return square < 1E-15f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / square);
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
        }
    }

    public struct Quaternion
    {
        /// <summary>
        /// The stub holds no components, so identity is just the default value, whereas in Unity
        /// default(Quaternion) is all zeros and is not the identity.
        /// </summary>
        public static Quaternion identity => default;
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

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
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

    public class Texture2D : Object
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public int width { get; }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[y * width + x] = color;
        }

        // Uploads the pixels to the graphics card; there is none here.
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot is ignored, whereas Unity stores it as the sprite's pivot.
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
