// Stand-in for UnityEngine (engine): plain asset objects (material, shader, textures, sprite, mesh, animation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader by that name, where Unity returns null for a shader it can't
        /// find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Shader shader { get; set; }

        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width; base.height = height; format = textureFormat;
        }
        public TextureFormat format { get; }
    }

    public class Sprite : Object { }

    public class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class AnimationClip : Object
    {
        readonly Dictionary<string, SortedList<float, (Vector3 position, Quaternion rotation)>> _keys = new();
        float? _length;
        /// <summary>The clip's length: as set, else its last key's time.</summary>
        public float length
        {
            get
            {
                if (_length is { } l) return l;
                float last = 0f;
                foreach (var keys in _keys.Values) if (keys.Count > 0) last = MathF.Max(last, keys.Keys[keys.Count - 1]);
                return last;
            }
            // Unity's clip length is read-only; this stub also lets it be set, and a set value
            // then overrides the last key's time.
            set => _length = value;
        }
        public float frameRate { get; set; } = 30f;
        public bool legacy { get; set; }

        /// <summary>Poses the object's nodes as the clip has them at this time (between keys: blended).</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            // Only a position and rotation per path are applied, blended linearly, whereas Unity
            // samples every curve the clip holds.
            foreach (var (path, keys) in _keys)
            {
                if (keys.Count == 0) continue;
                var node = path.Length == 0 ? go.transform : go.transform.Find(path);
                if (node == null) continue;
                int after = 0;
                while (after < keys.Count && keys.Keys[after] < time) after++;
                (Vector3 position, Quaternion rotation) pose;
                if (after == 0) pose = keys.Values[0];
                else if (after == keys.Count) pose = keys.Values[keys.Count - 1];
                else
                {
                    float t0 = keys.Keys[after - 1], t1 = keys.Keys[after];
                    float t = t1 > t0 ? (time - t0) / (t1 - t0) : 1f;
                    var a = keys.Values[after - 1]; var b = keys.Values[after];
                    pose = (Vector3.Lerp(a.position, b.position, t), Quaternion.Slerp(a.rotation, b.rotation, t));
                }
                node.localPosition = pose.position;
                node.localRotation = pose.rotation;
            }
        }
    }

    public class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; internal set; } = "";
    }

    public class Animation : Behaviour, System.Collections.IEnumerable
    {
        readonly List<AnimationState> _states = new();
        public bool playAutomatically { get; set; } = true;

        public AnimationState this[string name] { get { foreach (var s in _states) if (s.name == name) return s; return null!; } }
        public void AddClip(AnimationClip clip, string newName)
        {
            var old = this[newName];
            if (old != null) _states.Remove(old);
            _states.Add(new AnimationState { clip = clip, name = newName });
        }
        public AnimationClip GetClip(string name) => this[name]?.clip!;
        public System.Collections.IEnumerator GetEnumerator() => _states.GetEnumerator();
    }

    /// <summary>
    /// An empty body: no controller, parameters or playback, unlike Unity's animator.
    /// </summary>
    public class Animator : Behaviour { }
}
