// Stand-in for UnityEngine (engine): Transform, a node with a parent, children and a local position/rotation/scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform? _parent;
        readonly List<Transform> _children = new();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal List<Transform> Children() => new(_children);

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, whereas Unity
        /// throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform? p) => SetParent(p, true);
        public void SetParent(Transform? p, bool worldPositionStays)
        {
            for (var t = p; t != null; t = t._parent) if (ReferenceEquals(t, this)) return;
            var pos = position; var rot = rotation; var scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform? next = null;
                foreach (var c in t._children) if (c.name == part) { next = c; break; }
                if (next == null) return null!;
                t = next;
            }
            return t;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                return _parent == null ? s : Vector3.Scale(_parent.lossyScale, s);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(localPosition, localRotation, localScale); return _parent == null ? m : _parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        /// <summary>
        /// Enumerates a copy of the child list, so reparenting inside a foreach does not disturb
        /// it; Unity walks the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => Children().GetEnumerator();
    }
}
