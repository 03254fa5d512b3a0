// Stand-in for ForgeVisual (renderer): model handles that build GameObject trees from a bundle's node paths, and model helpers.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>One model of a pack: its prefab tree, spawned copies, and the body links it follows.</summary>
    public sealed class ModelHandle
    {
        private readonly List<ModelNode> _nodes;
        private readonly HashSet<string> _paths = new(StringComparer.Ordinal);
        private GameObject? _prefab;

        internal ModelHandle(string pack, string item, List<ModelNode> nodes)
        {
            Pack = pack;
            Item = item;
            _nodes = nodes;
            foreach (var node in nodes)
            {
                // Every path prefix is a node of its own.
                var parts = node.Path.Split('/');
                for (var i = 1; i <= parts.Length; i++) _paths.Add(string.Join("/", parts, 0, i));
            }
        }

        public string Pack { get; }
        public string Item { get; }

        /// <summary>The model's id, written Pack:item.</summary>
        public string Name => Pack + ":" + Item;

        /// <summary>The model's template tree; spawned copies are built like it.</summary>
        public GameObject Prefab
        {
            get
            {
                if (_prefab != null) return _prefab;
                _prefab = Build();
                Prefabs[_prefab] = this;
                return _prefab;
            }
        }

        private static readonly Dictionary<GameObject, ModelHandle> Prefabs = new();

        /// <summary>The model a prefab belongs to; null for any other object.</summary>
        internal static ModelHandle? OfPrefab(GameObject prefab) =>
            prefab != null && Prefabs.TryGetValue(prefab, out var model) ? model : null;

        /// <summary>Reading it readies the model; true once its prefab exists.</summary>
        public bool Ready => Prefab != null;

        /// <summary>The body links a suit model follows, once <see cref="FollowsBodies"/> accepted them.</summary>
        internal PoseLink[]? Links { get; private set; }
        internal PoseReach[]? Reach { get; private set; }
        internal int HeldLink { get; private set; } = -1;

        public bool HasNode(Func<string, bool> match)
        {
            foreach (var path in _paths)
                if (match(path)) return true;
            return false;
        }

        /// <summary>A fresh copy of the model at a pose, under an optional parent (keeping that world pose).</summary>
        public GameObject? Spawn(Vector3 position, Quaternion rotation, Transform? parent = null)
        {
            var root = Build();
            root.transform.SetPositionAndRotation(position, rotation);
            if (parent != null) root.transform.SetParent(parent, true);
            Console.WriteLine($"[fx] model {Name} appears at {Log.Where(position)}");
            return root;
        }

        /// <summary>Declares that this model follows a body: every link's node must be in the model, and
        /// <paramref name="heldLink"/> is the link a held gun sits on. Throws naming what is missing.</summary>
        public void FollowsBodies(PoseLink[] links, PoseReach[] reach, int heldLink)
        {
            var missing = new List<string>();
            foreach (var link in links)
                if (!HasNode(path => Models.Last(path) == link.Model)) missing.Add(link.Model);
            if (missing.Count > 0)
                throw new InvalidDataException($"model {Name} lacks the body nodes {string.Join(", ", missing)}.");
            foreach (var r in reach)
                if (!Within(r.Upper, links) || !Within(r.Fore, links) || !Within(r.Hand, links))
                    throw new InvalidDataException($"model {Name}: a reach names a link that is not there.");
            if (!Within(heldLink, links))
                throw new InvalidDataException($"model {Name}: the held link {heldLink} is not there.");
            Links = links;
            Reach = reach;
            HeldLink = heldLink;
        }

        private static bool Within(int index, PoseLink[] links) => index >= 0 && index < links.Length;

        private GameObject Build()
        {
            var root = new GameObject(Item);
            var skinned = new List<(SkinnedMeshRenderer, ModelNode)>();
            foreach (var node in _nodes)
            {
                var at = root.transform;
                foreach (var part in node.Path.Split('/'))
                {
                    var next = at.Find(part);
                    if (next == null)
                    {
                        next = new GameObject(part).transform;
                        next.SetParent(at, false);
                    }
                    at = next;
                }
                at.localPosition = node.At;
                var go = at.gameObject;
                if (node.Renderer == "mesh")
                {
                    go.AddComponent<MeshFilter>();
                    go.AddComponent<MeshRenderer>();
                }
                else if (node.Renderer == "skinned")
                    skinned.Add((go.AddComponent<SkinnedMeshRenderer>(), node));
                if (node.Material != null && go.GetComponent<Renderer>() is { } drawn)
                    drawn.sharedMaterial = new Material(Shader.Find(node.Material));
                if (node.Clips.Count > 0)
                {
                    var animation = go.AddComponent<Animation>();
                    foreach (var (name, length) in node.Clips)
                        animation.AddClip(new AnimationClip { name = name, length = length, legacy = true }, name);
                }
            }
            // Skins are bound once the whole tree stands: each bone's bind pose is its rest pose seen from the renderer.
            foreach (var (renderer, node) in skinned)
            {
                if (node.Skin.Count == 0) continue;
                var bones = new Transform[node.Skin.Count];
                var binds = new Matrix4x4[bones.Length];
                var vertices = new List<Vector3>();
                var weights = new List<BoneWeight>();
                for (var b = 0; b < bones.Length; b++)
                {
                    bones[b] = root.transform.Find(node.Skin[b].Bone);
                    if (bones[b] == null) throw new InvalidDataException($"model {Name}: the skin bone {node.Skin[b].Bone} is not a node.");
                    binds[b] = bones[b].worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    foreach (var v in node.Skin[b].Vertices)
                    {
                        vertices.Add(v);
                        weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
                    }
                }
                renderer.bones = bones;
                renderer.sharedMesh = new Mesh { name = node.Path, vertices = vertices.ToArray(), boneWeights = weights.ToArray(), bindposes = binds };
            }
            return root;
        }

        public override string ToString() => Name;
    }

    /// <summary>Options for dressing an object in a model.</summary>
    public sealed class DressOptions
    {
        public string? Name { get; set; }
        /// <summary>Whether the object's own renderers are hidden under the look.</summary>
        public bool HideNative { get; set; } = true;
        /// <summary>Whether the look takes the object's layer.</summary>
        public bool Layer { get; set; } = true;
    }

    /// <summary>A model worn by an object: the look spawned under it.</summary>
    public sealed class Dressed
    {
        internal Dressed(GameObject look, List<Renderer> hidden)
        {
            Look = look;
            Hidden = hidden;
        }

        public GameObject Look { get; }
        internal List<Renderer> Hidden { get; }
    }

    /// <summary>Model lookups and the small jobs done on model trees.</summary>
    public static partial class Models
    {
        /// <summary>A model by its id, written Pack:item; null when its pack or the item is unknown.</summary>
        public static ModelHandle? Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var colon = id.IndexOf(':');
            if (colon <= 0 || colon == id.Length - 1) return null;
            return Bundles.TryGet(id[..colon], out var bundle) && bundle.TryModel(id[(colon + 1)..], out var model)
                ? model
                : null;
        }

        /// <summary>The first node named <paramref name="name"/> anywhere under <paramref name="root"/>
        /// (a path with '/' is followed from the root); null when there is none.</summary>
        public static Transform? Find(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/')) return root.Find(name);
            var queue = new Queue<Transform>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                for (var i = 0; i < t.childCount; i++)
                {
                    var child = t.GetChild(i);
                    if (child.name == name) return child;
                    queue.Enqueue(child);
                }
            }
            return null;
        }

        internal static string Last(string path) => path[(path.LastIndexOf('/') + 1)..];

        /// <summary>The world box around every renderer of an object; an empty box at its position when it has none.</summary>
        public static Bounds WorldBounds(GameObject root)
        {
            if (root == null) return default;
            return WorldBounds(root.GetComponentsInChildren<Renderer>(true), out var bounds)
                ? bounds
                : new Bounds(root.transform.position, Vector3.zero);
        }

        /// <summary>The world box around the given renderers; false when none is left.</summary>
        public static bool WorldBounds(IEnumerable<Renderer> renderers, out Bounds bounds)
        {
            bounds = default;
            var any = false;
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                if (!any) bounds = renderer.bounds;
                else bounds.Encapsulate(renderer.bounds);
                any = true;
            }
            return any;
        }

        /// <summary>The box around the renderers under <paramref name="root"/>, in the root's own space,
        /// leaving out those <paramref name="skip"/> names; false when there are none.</summary>
        public static bool NativeBounds(Transform root, Func<Renderer, bool>? skip, ref Bounds bounds)
        {
            if (root == null) return false;
            var any = false;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || (skip != null && skip(renderer))) continue;
                var world = renderer.bounds;
                var lo = world.min;
                var hi = world.max;
                for (var i = 0; i < 8; i++)
                {
                    var corner = root.InverseTransformPoint(new Vector3(
                        (i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z));
                    if (!any) bounds = new Bounds(corner, Vector3.zero);
                    else bounds.Encapsulate(corner);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>Whether a renderer draws a mesh (a mesh or skinned renderer), not an effect.</summary>
        public static bool IsMesh(Renderer renderer) => renderer is MeshRenderer or SkinnedMeshRenderer;

        /// <summary>Hides the shown renderers under <paramref name="root"/> that <paramref name="keep"/> does not
        /// keep, adding each to <paramref name="hidden"/>.</summary>
        public static void HideRenderers(Transform root, Func<Renderer, bool>? keep, List<Renderer> hidden)
        {
            if (root == null) return;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled || (keep != null && keep(renderer))) continue;
                renderer.enabled = false;
                hidden.Add(renderer);
            }
        }

        /// <summary>Shows again the renderers that <see cref="HideRenderers"/> hid, and forgets them.</summary>
        public static void ShowRenderers(List<Renderer> hidden)
        {
            foreach (var renderer in hidden)
                if (renderer != null) renderer.enabled = true;
            hidden.Clear();
        }

        /// <summary>Sets the layer of a node and everything under it.</summary>
        public static void SetLayer(Transform root, int layer)
        {
            if (root == null) return;
            root.gameObject.layer = layer;
            for (var i = 0; i < root.childCount; i++) SetLayer(root.GetChild(i), layer);
        }

        /// <summary>Dresses an object in a model: a copy of the model under it, optionally on its layer and
        /// with its own renderers hidden. Null when the model cannot be readied.</summary>
        public static Dressed? Dress(GameObject target, ModelHandle model, DressOptions? options = null)
        {
            if (target == null || model == null || !model.Ready) return null;
            options ??= new DressOptions();
            var hidden = new List<Renderer>();
            if (options.HideNative) HideRenderers(target.transform, null, hidden);
            var look = model.Spawn(target.transform.position, target.transform.rotation, target.transform);
            if (look == null) return null;
            if (options.Name != null) look.name = options.Name;
            look.transform.localPosition = Vector3.zero;
            look.transform.localRotation = Quaternion.identity;
            look.transform.localScale = Vector3.one;
            if (options.Layer) SetLayer(look.transform, target.layer);
            return new Dressed(look, hidden);
        }
    }
}
