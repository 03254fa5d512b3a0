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
        /// <summary>Objects kept across scene loads (host may read).</summary>
        public static readonly HashSet<Object> Kept = new();

        public int GetInstanceID() => _id;

        protected virtual void OnDestroyed() { }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj._destroyed = true;
            Kept.Remove(obj);
            obj.OnDestroyed();
        }
        public static void Destroy(Object obj, float t) => Destroy(obj);
        public static void DontDestroyOnLoad(Object target) { if (target is not null) Kept.Add(target); }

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

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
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
            var c = (Component)Activator.CreateInstance(type, true)!;
            Attach(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => transform.TryGetComponent(out component);
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => transform.GetComponentsInParent<T>(includeInactive);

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
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() { foreach (var c in gameObject.Components) if (c is T t) return t; return default!; }
        public Component GetComponent(Type type) { foreach (var c in gameObject.Components) if (type.IsInstanceOfType(c)) return c; return null!; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var list = new List<T>(); foreach (var c in gameObject.Components) if (c is T t) list.Add(t); return list.ToArray(); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default!;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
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
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.Components) if (c is T x) list.Add(x);
            return list.ToArray();
        }

        protected override void OnDestroyed() => _gameObject?.Detach(this);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }
    }

    public enum Space { World = 0, Self = 1 }
}
