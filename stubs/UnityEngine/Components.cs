// Stand-in for UnityEngine (engine): plain components (renderers, light, camera, rigidbody, colliders, mesh filter).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        static readonly List<Collider> _all = new();
        public Collider() { _all.Add(this); }
        internal static List<Collider> Live() { _all.RemoveAll(c => c.IsDestroyed); return new List<Collider>(_all); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>World box around the collider (a plain collider is a unit box at its transform).</summary>
        public virtual Bounds bounds => new(transform.position, Vector3.Scale(transform.lossyScale, Vector3.one));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// The box keeps its scaled size whatever the transform's rotation, whereas Unity's world
        /// bounds grow to enclose a rotated collider.
        /// </summary>
        public override Bounds bounds => new(transform.TransformPoint(center), Abs(Vector3.Scale(transform.lossyScale, size)));
        internal static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get
            {
                var size = Vector3.one * (2f * radius);
                size[direction] = MathF.Max(height, 2f * radius);
                // As with the box collider, rotation doesn't widen this box, unlike Unity.
                return new(transform.TransformPoint(center), BoxCollider.Abs(Vector3.Scale(transform.lossyScale, size)));
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        bool _sleeping;
        public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; _sleeping = true; }
        /// <summary>
        /// No physics runs here, so only Sleep makes a body sleep and any nonzero velocity set
        /// afterwards wakes it; Unity also puts bodies to sleep on its own once they come to rest.
        /// </summary>
        public bool IsSleeping() => _sleeping && velocity.sqrMagnitude == 0f && angularVelocity.sqrMagnitude == 0f;
    }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        Bounds? _localBounds;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null!; set => _materials = value == null ? Array.Empty<Material>() : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        protected virtual Mesh? DrawnMesh { get { var filter = GetComponent<MeshFilter>(); return filter != null ? filter.sharedMesh : null; } }
        /// <summary>Box in the renderer's own space: the mesh's box unless set, else a unit box.</summary>
        public Bounds localBounds
        {
            get => _localBounds ?? (DrawnMesh is { } mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one));
            set => _localBounds = value;
        }
        /// <summary>World box around the local box.</summary>
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var lo = local.min; var hi = local.max;
                var b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public bool updateWhenOffscreen { get; set; }
        protected override Mesh? DrawnMesh => sharedMesh;

        /// <summary>The mesh as posed now by its bones, in the renderer's space.</summary>
        public void BakeMesh(Mesh mesh)
        {
            var source = sharedMesh;
            if (source == null) { mesh.vertices = Array.Empty<Vector3>(); return; }
            var vertices = source.vertices;
            var weights = source.boneWeights;
            var binds = source.bindposes;
            if (weights.Length == vertices.Length && binds.Length == bones.Length && bones.Length > 0)
            {
                var toLocal = transform.worldToLocalMatrix;
                var skin = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                    skin[b] = bones[b] != null ? toLocal * bones[b].localToWorldMatrix * binds[b] : Matrix4x4.identity;
                for (int i = 0; i < vertices.Length; i++)
                {
                    var w = weights[i]; var v = vertices[i];
                    var p = Vector3.zero; float total = 0f;
                    void Add(int index, float weight)
                    {
                        if (weight <= 0f || index < 0 || index >= skin.Length) return;
                        p += skin[index].MultiplyPoint3x4(v) * weight; total += weight;
                    }
                    Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                    vertices[i] = total > 0f ? p / total : v;
                }
            }
            mesh.vertices = vertices;
            mesh.triangles = source.triangles;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Settable here; in Unity main is read-only and finds the enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }
}
