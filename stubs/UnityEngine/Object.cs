// Stand-in for UnityEngine (engine): plain GameObject/Transform/Component trees; Destroy marks an object gone.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        bool _destroyed;

        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        /// <summary>True once Destroy ran on it (the host may read it).</summary>
        public bool IsDestroyed => _destroyed;

        public int GetInstanceID() => _id;

        protected virtual void OnDestroyed() { }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            // The object counts as gone at once, whereas Unity destroys it only after the current
            // update loop.
            obj._destroyed = true;
            obj.OnDestroyed();
        }
        /// <summary>
        /// An empty body; there are no scene loads here, where Unity keeps the target across them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        static bool Alive(Object? o) => o is not null && !o._destroyed;
        public static implicit operator bool(Object? o) => Alive(o);
        public static bool operator ==(Object? a, Object? b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : (other is null && !Alive(this));
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public class GameObject : Object
    {
        readonly List<Component> _components = new();
        bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only a flag is set; Unity also runs the components' enable and disable callbacks.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        internal IReadOnlyList<Component> Components => _components;

        void Attach(Component c)
        {
            c.Bind(this);
            _components.Add(c);
        }
        internal void Detach(Component c) => _components.Remove(c);

        public Component AddComponent(Type type)
        {
            // Made without Unity's lifecycle: no Awake, OnEnable or Start is called on the new
            // component.
            var c = (Component)Activator.CreateInstance(type, true)!;
            Attach(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        protected override void OnDestroyed()
        {
            foreach (var child in transform.Children()) Destroy(child.gameObject);
            transform.SetParent(null);
            foreach (var c in _components.ToArray()) if (c is not Transform) Destroy(c);
        }
    }

    public class Component : Object
    {
        GameObject? _gameObject;
        internal void Bind(GameObject go) => _gameObject = go;

        public GameObject gameObject => _gameObject!;
        public Transform transform => _gameObject!.transform;
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() { foreach (var c in gameObject.Components) if (c is T t) return t; return default!; }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default!;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            foreach (var c in t.gameObject.Components) if (c is T x) list.Add(x);
            foreach (var child in t.Children()) Collect(child, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.Components) if (c is T x) return x;
            return default!;
        }

        protected override void OnDestroyed() => _gameObject?.Detach(this);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }
}
