// Stand-in for UnityEngine (engine): plain asset objects (material, shader, textures, sprite, mesh, animation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
        }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => _props[name] = value;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null!;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width; base.height = height; format = textureFormat;
        }
        public TextureFormat format { get; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 position => new(x, y);
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }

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

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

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
            set => _length = value;
        }
        public float frameRate { get; set; } = 30f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }

        /// <summary>Poses the object's nodes as the clip has them at this time (between keys: blended).</summary>
        public void SampleAnimation(GameObject go, float time)
        {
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
        public float time { get; set; }
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; }
        public bool enabled { get; set; }
        public float length => clip?.length ?? 0f;
        public WrapMode wrapMode { get; set; }
    }

    public class Animation : Behaviour, System.Collections.IEnumerable
    {
        readonly List<AnimationState> _states = new();
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }

        public AnimationState this[string name] { get { foreach (var s in _states) if (s.name == name) return s; return null!; } }
        public void AddClip(AnimationClip clip, string newName)
        {
            var old = this[newName];
            if (old != null) _states.Remove(old);
            _states.Add(new AnimationState { clip = clip, name = newName, wrapMode = clip.wrapMode });
        }
        public AnimationClip GetClip(string name) => this[name]?.clip!;
        public bool Play() => clip != null && Play(clip.name);
        public bool Play(string animation)
        {
            var s = this[animation];
            if (s == null) return false;
            foreach (var o in _states) o.enabled = false;
            s.enabled = true; s.weight = 1f; s.time = 0f;
            return true;
        }
        public void Stop() { foreach (var s in _states) s.enabled = false; }
        public void Stop(string name) { var s = this[name]; if (s != null) s.enabled = false; }
        public System.Collections.IEnumerator GetEnumerator() => _states.GetEnumerator();
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> _params = new();
        public float speed { get; set; } = 1f;
        public void SetFloat(string name, float value) => _params[name] = value;
        public float GetFloat(string name) => _params.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void Play(string stateName) => _params["$state"] = stateName;
        public void Play(string stateName, int layer, float normalizedTime) => _params["$state"] = stateName;
    }
}
