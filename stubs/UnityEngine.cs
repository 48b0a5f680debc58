// Stand-in for the Unity engine: objects, components, transforms, input and time, driven by Frame.Step instead of the engine's loop.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// Destroy takes effect at once here: OnDestroy is called and the object compares equal to
        /// null straight away. Unity defers destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsAlive(obj))
            {
                obj.OnDestroyed();
            }
        }

        /// <summary>
        /// Copies the object with its children and their components, then places the copy under parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // The copy keeps the original's name here, whereas Unity appends "(Clone)" to it.
            GameObject copy = original.Copy();
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
        }

        private static bool IsAlive(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !IsAlive(a) && !IsAlive(b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj && this == obj;

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        private GameObject()
        {
        }

        public GameObject(string name, params System.Type[] types)
        {
            this.name = name;
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());

            foreach (System.Type type in types.Where(t => t != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(System.Type type) => Attach((Component)System.Activator.CreateInstance(type, true));

        /// <summary>
        /// Adds the component; a MonoBehaviour starts receiving frames and its Awake runs.
        /// </summary>
        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);

            if (component is Transform t)
            {
                transform = t;
            }

            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Add(behaviour);
                // Awake runs here even when the object is inactive; Unity delays Awake until the
                // object becomes active.
                behaviour.Call("Awake");
            }

            return component;
        }

        internal GameObject Copy()
        {
            GameObject copy = new GameObject { name = name, activeSelf = activeSelf };

            foreach (Component component in components)
            {
                copy.Attach(component.Copy());
            }

            foreach (Transform child in transform.children)
            {
                child.gameObject.Copy().transform.SetParent(copy.transform, false);
            }

            return copy;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            transform.SetParent(null, false);

            foreach (Transform child in transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }

            foreach (Component component in components.ToArray())
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        /// <summary>
        /// Searches this object and its descendants, skipping inactive ones unless includeInactive.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.SelfAndDescendants()
                .Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.GetComponents<T>())
                .ToArray();

        internal virtual Component Copy() => (Component)MemberwiseClone();

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        /// <summary>
        /// Calls a message method such as Awake or Update by name, as the engine does.
        /// </summary>
        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            live.Remove(this);
            Call("OnDestroy");
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Only direct children with exactly this name are found here; Unity's Find also accepts a
        /// path of names separated by slashes.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);

        /// <summary>
        /// worldPositionStays is ignored here and localPosition never changes, whereas in Unity
        /// true adjusts localPosition to keep the world position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        internal IEnumerable<Transform> SelfAndDescendants() => children.SelectMany(c => c.SelfAndDescendants()).Prepend(this);

        internal override Component Copy()
        {
            Transform copy = (Transform)base.Copy();
            copy.children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    /// <summary>
    /// These record structs compare exactly, field by field, with ==; Unity's Vector2, Vector3,
    /// Vector4 and Color == allow a small tolerance.
    /// </summary>
    public record struct Vector2(float x, float y)
    {
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public record struct Vector4(float x, float y, float z, float w)
    {
        public static Vector4 zero => default;
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color red => new Color(1f, 0f, 0f, 1f);
    }

    public enum KeyCode
    {
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8,
        LeftAlt = 308
    }

    public static class Input
    {
        internal static HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> before = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);

        /// <summary>
        /// True only on the frame the key goes down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Mathf
    {
        public static float Sin(float f) => (float)System.Math.Sin(f);
    }

    public class Sprite : Object
    {
    }

    public class Material : Object
    {
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    /// <summary>
    /// The engine's loop: one step holds the given keys, advances time by 0.1 and calls Update on every
    /// enabled MonoBehaviour whose object is active.
    /// </summary>
    public static class Frame
    {
        public static void Step(params KeyCode[] keys)
        {
            Input.before = Input.held;
            Input.held = new HashSet<KeyCode>(keys);
            Time.time += 0.1f;

            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray())
            {
                if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.Call("Update");
                }
            }
        }
    }
}
