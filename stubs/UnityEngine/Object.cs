// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Transform, Component,
// Behaviour, MonoBehaviour), which these machines lack. Destroy acts at once; a destroyed object
// compares equal to null; components get Awake, OnEnable, OnDisable and OnDestroy as in the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static implicit operator bool(Object o) { return !Dead(o); }
        public static bool operator ==(Object a, Object b) { return Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// This compares references only, so a destroyed object is not Equals(null) here, while the
        /// engine's Equals treats it as null, the same way == does.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static void Destroy(Object o) { if (!Dead(o)) o.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// The copy keeps the original's name, where the engine appends "(Clone)". A copied
        /// GameObject shares the original's component list and transform and is not added to the
        /// scene list, where the engine clones the whole hierarchy and its components.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            // Meshes hand out and take copies of their arrays, so a shallow copy is a whole one.
            var copy = (Object)original.MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject owner in GameObject.All.ToArray())
                if (owner.activeInHierarchy)
                    foreach (Component component in owner.components)
                        if (type.IsInstanceOfType(component)) found.Add(component);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
        }
        public GameObject() : this("New Game Object") { }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy
        {
            get { return active && this && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Host.Refresh(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Host.Refresh(this);
            return component;
        }
        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (type.IsInstanceOfType(component)) return component;
            return null;
        }
        public T[] GetComponents<T>() { return components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray(); }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (Component component in InChildren(type, includeInactive)) return component;
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return InChildren(typeof(T), includeInactive).ConvertAll(c => (T)(object)c).ToArray();
        }
        List<Component> InChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            if (!includeInactive && !activeInHierarchy) return found;
            found.AddRange(components.FindAll(type.IsInstanceOfType));
            foreach (Transform child in transform.children) found.AddRange(child.gameObject.InChildren(type, includeInactive));
            return found;
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            for (int i = components.Count - 1; i > 0; i--) components[i].DestroyNow();
            transform.SetParent(null, false);
            All.Remove(this);
            base.DestroyNow();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        /// <summary>
        /// worldPositionStays is ignored, since transforms here hold no position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (this.parent != null) this.parent.children.Remove(this);
            this.parent = parent;
            if (parent != null) parent.children.Add(this);
            Host.Refresh(gameObject);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }

        internal override void DestroyNow()
        {
            var behaviour = this as Behaviour;
            if (behaviour != null && behaviour.live) Host.Send(this, "OnDisable");
            if (behaviour != null && behaviour.awoken) Host.Send(this, "OnDestroy");
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal bool awoken, live;
        public bool enabled
        {
            get { return on; }
            set { if (on == value) return; on = value; Host.Sync(this); }
        }
        public bool isActiveAndEnabled { get { return on && this && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour { }
}
