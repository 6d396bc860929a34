// Stand-in for the Unity engine: a plain tree of objects, components and transforms, with no
// rendering. Destroyed objects compare equal to null, as Unity's do.
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None,
        HideAndDontSave
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9
    }

    public struct Vector3
    {
        public Single x;
        public Single y;
        public Single z;

        public Vector3(Single x, Single y, Single z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, Single d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    public struct Quaternion
    {
        public Single x;
        public Single y;
        public Single z;
        public Single w;
    }

    public static class Time
    {
        public static Int32 frameCount { get; internal set; }
        public static Single deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static Boolean GetKeyDown(KeyCode key)
        {
            return KeysDown.Contains(key);
        }
    }

    public class Object : Il2CppObjectBase
    {
        internal Boolean destroyed;

        public Object()
        {
        }

        public Object(IntPtr pointer) : base(pointer)
        {
        }

        public virtual String name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                // Destruction happens at once here, whereas Unity defers it to the end of the
                // frame. A destroyed component stays in its object's list and is only marked.
                gameObject.transform.SetParent(null);
                gameObject.Unload();
            }
            obj.destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only GameObjects can be copied: their children come along, but none of their
            // components. The copy keeps the source's name, whereas Unity copies components and
            // adds "(Clone)" to the name.
            GameObject copy = Copy((GameObject)(Object)original);
            copy.transform.SetParent(parent);
            return (T)(Object)copy;
        }

        private static GameObject Copy(GameObject source)
        {
            GameObject copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Transform child in source.transform.children)
            {
                Copy(child.gameObject).transform.SetParent(copy.transform);
            }
            return copy;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).persistent = true;
        }

        public static Boolean operator ==(Object a, Object b)
        {
            Boolean aNull = a is null || a.destroyed;
            Boolean bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static Boolean operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override Boolean Equals(System.Object other)
        {
            return other is Object o && this == o;
        }

        public override Int32 GetHashCode()
        {
            return Pointer.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Boolean persistent;

        public GameObject(String name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            All.Add(this);
        }

        public Transform transform { get; internal set; }
        public Boolean activeSelf { get; private set; } = true;

        public void SetActive(Boolean value)
        {
            // Only the flag changes, whereas Unity also sends OnEnable or OnDisable to the
            // object's behaviours.
            activeSelf = value;
        }

        public static GameObject Find(String name)
        {
            // Inactive objects are found too, whereas Unity's Find returns only active ones.
            return All.FirstOrDefault(g => g.name == name);
        }

        public T AddComponent<T>() where T : Component
        {
            T component;
            if (typeof(T).GetConstructor(Type.EmptyTypes) != null)
            {
                component = (T)Activator.CreateInstance(typeof(T));
            }
            else if (ClassInjector.Registered.Contains(typeof(T)))
            {
                // An injected type has only the pointer constructor.
                component = (T)Activator.CreateInstance(typeof(T), NewPointer());
            }
            else
            {
                throw new InvalidOperationException(typeof(T) + " was not registered with IL2CPP");
            }
            component.gameObject = this;
            components.Add(component);
            component.Attached();
            if (activeSelf && component is MonoBehaviour behaviour)
            {
                behaviour.Send("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        internal void Unload()
        {
            destroyed = true;
            transform.destroyed = true;
            All.Remove(this);
            components.ForEach(c => c.destroyed = true);
            transform.children.ToList().ForEach(c => c.gameObject.Unload());
        }
    }

    public class Component : Object
    {
        public Component()
        {
        }

        public Component(IntPtr pointer) : base(pointer)
        {
        }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override String name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        internal virtual void Attached()
        {
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parent;

        internal Boolean parentless => parent is null;
        public Int32 childCount => children.Count;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Transform GetChild(Int32 index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent)
        {
            // Local position, rotation and scale stay as they are, whereas Unity's SetParent keeps
            // the world position by default and adjusts the local values.
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
        }

        // Unity calls its messages, such as Update and OnEnable, by name, whatever their access.
        internal void Send(String message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }
}
