// Stand-in for the game engine's core (UnityEngine): objects with the engine's null rule, the
// GameObject / Component / Transform hierarchy and its finds, Instantiate, Destroy, coroutines on a
// frame clock that the host advances, and the value types the plug-ins use. Plain, not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool destroyed;

        public virtual string name { get { return _name; } set { _name = value; } }

        // A destroyed object compares equal to null and converts to false.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        /// <summary>
        /// Equals and GetHashCode use plain reference identity here, so a destroyed object's
        /// Equals(null) is false. Unity's Object.Equals compares the same way as ==, so there a
        /// destroyed object equals null.
        /// </summary>
        public override bool Equals(object other) { return base.Equals(other); }
        public override int GetHashCode() { return base.GetHashCode(); }
        /// <summary>
        /// This gives the bare name. Unity's ToString adds the type in parentheses after the name.
        /// </summary>
        public override string ToString() { return name; }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The clone keeps the original's name, where Unity adds "(Clone)". Awake runs on every
            // copied component, inactive ones included, while Unity wakes only active objects.
            GameObject clone = Clone(original, parent);
            foreach (Component c in clone.GetComponentsInChildren<Component>(true)) Component.Wake(c);
            return clone;
        }

        private static GameObject Clone(GameObject original, Transform parent)
        {
            GameObject clone = new GameObject(original.name) { activeSelf = original.activeSelf };
            clone.transform.SetParent(parent);
            clone.transform.position = original.transform.position;
            foreach (Component c in original.components)
            {
                if (c is Transform) continue;
                // A shallow member copy: fields that point into the original hierarchy still point
                // there. Unity's Instantiate remaps such references to the matching parts of the
                // clone.
                Component copy = (Component)c.MemberwiseClone();
                copy.gameObject = clone;
                clone.components.Add(copy);
            }
            foreach (Transform child in original.transform) Clone(child.gameObject, clone.transform);
            return clone;
        }

        /// <summary>
        /// Destruction happens at once, inside this call. Unity defers it to the end of the current
        /// frame, so until then the object still compares non-null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                foreach (Transform child in go.transform) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null);
                go.transform.destroyed = true;
                GameObject.all.Remove(go);
            }
            Component component = obj as Component;
            if (component != null && !(component is Transform))
            {
                component.gameObject.components.Remove(component);
                Component.Send(component, "OnDisable");
                Component.Send(component, "OnDestroy");
            }
            obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target) { ((target as Component)?.gameObject ?? (GameObject)target).keepOnLoad = true; }

        // Active objects of the scene, never prefabs.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.all.ToArray().Where(go => go.inScene && go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<T>()).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
    }

    public static class Resources
    {
        // Every live object of the type, prefabs and inactive ones included.
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return GameObject.all.SelectMany(go => go.components).Where(type.IsInstanceOfType).ToArray<Object>();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene = true;
        internal bool keepOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// Only the host changes this. A change sends no OnEnable or OnDisable, unlike Unity's
        /// SetActive.
        /// </summary>
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        // Takes this hierarchy out of the scene: a prefab that finds never return.
        internal GameObject AsPrefab()
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) t.gameObject.inScene = false;
            return this;
        }

        public static GameObject Find(string name)
        {
            return all.FirstOrDefault(go => go.name == name && go.inScene && go.activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // Creates the component, then calls its Awake and OnEnable as the engine does.
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Component.Wake(c);
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>(false).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal static void Wake(Component c)
        {
            // Awake runs here even when the GameObject is inactive. Unity holds it back until the
            // object is first activated.
            Send(c, "Awake");
            if (c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        // Calls a message method (Awake, OnEnable, ...) declared anywhere in the component's class chain.
        internal static void Send(Component c, string message)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 position { get; set; }
        public Transform parent { get { return _parent; } set { SetParent(value); } }

        public void SetParent(Transform newParent)
        {
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
        }

        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return PlayerLoop.Start(this, routine); }
        public void StopAllCoroutines() { PlayerLoop.StopAll(this); }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    // The host's frame clock: each frame moves the time on and steps every coroutine that is due.
    public static class PlayerLoop
    {
        public const float FrameSeconds = 1f / 60f;
        private static readonly List<Coroutine> running = new List<Coroutine>();
        private static long frame;

        public static void Advance(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds / FrameSeconds); i++)
            {
                frame++;
                // Both clocks follow the frame count. In Unity, realtimeSinceStartup runs on
                // wall-clock time, apart from frames and time scale.
                Time.time = Time.realtimeSinceStartup = frame * FrameSeconds;
                foreach (Coroutine c in running.ToArray())
                {
                    if (running.Contains(c) && Time.time >= c.resumeAt) Step(c);
                }
            }
        }

        // Like the engine, a coroutine runs up to its first yield at once.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            running.Add(c);
            Step(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner) { running.RemoveAll(c => c.owner == owner); }

        private static void Step(Coroutine c)
        {
            bool more;
            try
            {
                more = c.owner != null && c.routine.MoveNext();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Error  : Engine] coroutine of " + c.owner?.GetType().Name + " threw: " + ex);
                more = false;
            }
            if (!more) { running.Remove(c); return; }
            WaitForSeconds wait = c.routine.Current as WaitForSeconds;
            c.resumeAt = wait != null ? Time.time + wait.seconds : 0f;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }
    }

    public struct Quaternion
    {
        public static Quaternion identity { get { return new Quaternion(); } }
    }

    public struct Color
    {
        /// <summary>
        /// There is no alpha channel. Unity's Color has a fourth field, a, which its three-argument
        /// constructor sets to 1.
        /// </summary>
        public float r, g, b;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
    }

    // A blank placeholder image that has only its name.
    public sealed class Sprite : Object
    {
        /// <summary>
        /// Unity's Sprite has no public constructor. Sprites there come from Sprite.Create or from
        /// loaded assets.
        /// </summary>
        public Sprite(string name) { this.name = name; }
    }
}
