// Stand-in for ForgeVisual (renderer): glow spots, ground markers, world text, material glow, shadow-only surfaces, particle pools.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>A small light-sprite riding a node at an offset.</summary>
    public sealed class GlowSpot
    {
        private readonly Transform _node;
        private bool _destroyed;

        private GlowSpot(Transform node) { _node = node; }

        public bool Alive => !_destroyed && _node != null;
        public bool Shown { get; private set; }
        public Color Colour { get; private set; }
        public float Size { get; private set; }

        /// <summary>A spot under <paramref name="parent"/> at a local offset; null without a parent.</summary>
        public static GlowSpot? Create(Transform parent, Vector3 local)
        {
            if (parent == null) return null;
            var node = new GameObject("ForgeVisual.GlowSpot").transform;
            node.SetParent(parent, false);
            node.localPosition = local;
            return new GlowSpot(node);
        }

        public void Show(Color colour, float size)
        {
            if (!Alive) return;
            Colour = colour;
            Size = size;
            if (Shown) return;
            Shown = true;
            Console.WriteLine($"[fx] glow on at {Log.Where(_node.position)} size {size:0.##}");
        }

        public void Hide()
        {
            if (!Shown) return;
            Shown = false;
            Console.WriteLine("[fx] glow off");
        }

        /// <summary>Moves the spot to a world point.</summary>
        public void Place(Vector3 at)
        {
            if (Alive) _node.position = at;
        }

        /// <summary>A flare that grows from one size to another and fades over its seconds.</summary>
        public void Pulse(Color colour, float seconds, float startSize, float endSize, float alpha)
        {
            if (!Alive) return;
            Console.WriteLine($"[fx] glow pulse at {Log.Where(_node.position)} for {seconds:0.##} s");
        }

        public void Destroy()
        {
            if (_destroyed) return;
            Hide();
            _destroyed = true;
            if (_node != null) UnityEngine.Object.Destroy(_node.gameObject);
        }
    }

    public enum GroundMarkerStyle { Ring, DoubleRingPulse, Reticle, Marking, Burn, Focus }

    /// <summary>A mark painted on the ground: a disc of a radius, or a strip along a heading.</summary>
    public sealed class GroundMarker
    {
        private GroundMarker(Vector3 at, float radius, Color colour, GroundMarkerStyle style)
        {
            Position = at;
            Radius = radius;
            Colour = colour;
            Hot = colour;
            Style = style;
        }

        public Vector3 Position { get; private set; }
        public float Radius { get; }
        /// <summary>How far its outer ring reaches (its radius unless given).</summary>
        public float Reach { get; private set; }
        public Vector3 Direction { get; private set; }
        public float HalfLength { get; private set; }
        public bool Moving { get; private set; }
        public Color Colour { get; }
        public GroundMarkerStyle Style { get; }
        public bool Alive { get; private set; } = true;

        public Color Hot { get; set; }
        public float Opacity { get; set; } = 1f;
        public float Urgency { get; set; }
        public float Remaining { get; set; }
        public float PingRate { get; set; }
        public float SweepSeconds { get; set; } = 1f;
        public int Blinks { get; private set; }

        /// <summary>A disc marker; <paramref name="reach"/> is how far its outer ring goes (its radius when 0).</summary>
        public static GroundMarker? Place(Vector3 at, float radius, Color colour, GroundMarkerStyle style, float reach = 0f)
        {
            if (!(radius > 0f)) return null;
            var marker = new GroundMarker(at, radius, colour, style) { Reach = reach > 0f ? reach : radius };
            Console.WriteLine($"[fx] {style} marker at {Log.Where(at)} radius {radius:0.##}");
            return marker;
        }

        /// <summary>A strip marker centred on a point along a heading; <paramref name="moving"/> when its danger sweeps along it.</summary>
        public static GroundMarker? PlaceStrip(Vector3 centre, Vector3 direction, float halfWidth, float halfLength,
            Color colour, GroundMarkerStyle style, bool moving = false)
        {
            if (!(halfWidth > 0f) || !(halfLength > 0f)) return null;
            var marker = new GroundMarker(centre, halfWidth, colour, style)
            {
                Reach = halfWidth, Direction = direction.normalized, HalfLength = halfLength, Moving = moving,
            };
            Console.WriteLine($"[fx] {style} strip at {Log.Where(centre)} {2f * halfWidth:0.##} wide, {2f * halfLength:0.##} long");
            return marker;
        }

        public void Move(Vector3 at)
        {
            if (Alive) Position = at;
        }

        public void Blink()
        {
            if (!Alive) return;
            Blinks++;
            Console.WriteLine($"[fx] {Style} marker blinks at {Log.Where(Position)}");
        }

        public void Remove()
        {
            if (!Alive) return;
            Alive = false;
            Console.WriteLine($"[fx] {Style} marker at {Log.Where(Position)} removed");
        }
    }

    public sealed class WorldTextStyle
    {
        public float FontSize { get; set; } = 1f;
        public Color Color { get; set; } = Color.white;
    }

    /// <summary>A line of text standing in the world.</summary>
    public sealed class WorldText
    {
        private readonly GameObject _object;
        private bool _shown;

        private WorldText(GameObject o, WorldTextStyle style)
        {
            _object = o;
            Style = style;
        }

        public WorldTextStyle Style { get; }
        public string Content { get; private set; } = "";
        public float Size { get; private set; }
        public bool Shown => _shown && Alive;
        public bool Alive => _object != null;
        public Vector3 Position => Alive ? _object.transform.position : default;

        public static WorldText Create(Transform? parent, string name, WorldTextStyle style)
        {
            var o = new GameObject(name);
            if (parent != null) o.transform.SetParent(parent, false);
            o.SetActive(false);
            return new WorldText(o, style ?? new WorldTextStyle());
        }

        public void SetContent(string text, float size)
        {
            var changed = text != Content;
            Content = text ?? "";
            Size = size;
            if (changed && Shown) Print();
        }

        public void SetLocalPosition(Vector3 local)
        {
            if (Alive) _object.transform.localPosition = local;
        }

        public void SetShown(bool shown)
        {
            if (!Alive || shown == _shown) return;
            _shown = shown;
            _object.SetActive(shown);
            if (shown) Print();
        }

        /// <summary>Turns the text to face a camera.</summary>
        public void FaceCamera(Transform camera)
        {
            if (!Alive || camera == null) return;
            var away = _object.transform.position - camera.position;
            if (away.sqrMagnitude > 1e-6f) _object.transform.rotation = Quaternion.LookRotation(away);
        }

        public void Destroy()
        {
            if (!Alive) return;
            UnityEngine.Object.Destroy(_object);
        }

        private void Print() => Console.WriteLine($"[world] text \"{Content}\" at {Log.Where(Position)}");
    }

    public enum GlowMode { Emissive }

    /// <summary>A renderer's glowing material, tinted by its owner; disposing puts its colour back.</summary>
    public sealed class GlowHandle : IDisposable
    {
        private const string Property = "_EmissiveColor";
        private readonly Material[] _materials;
        private readonly Color[] _before;

        internal GlowHandle(Material[] materials)
        {
            _materials = materials;
            _before = new Color[materials.Length];
            for (var i = 0; i < materials.Length; i++) _before[i] = materials[i].GetColor(Property);
        }

        public Color Colour { get; private set; }

        public void Set(Color colour)
        {
            Colour = colour;
            foreach (var material in _materials) material.SetColor(Property, colour);
        }

        public void Dispose()
        {
            for (var i = 0; i < _materials.Length; i++) _materials[i].SetColor(Property, _before[i]);
        }
    }

    public static class Glow
    {
        /// <summary>The glow of a renderer's materials; null when it has no material to light.</summary>
        public static GlowHandle? For(Renderer renderer, GlowMode mode)
        {
            if (renderer == null) return null;
            var materials = renderer.sharedMaterials;
            return materials.Length == 0 ? null : new GlowHandle(materials);
        }
    }

    public static class SurfaceLook
    {
        /// <summary>Shows a renderer only as its shadow, or fully again.</summary>
        public static void SetShadowOnly(Renderer renderer, bool shadowOnly)
        {
            if (renderer == null) return;
            renderer.shadowCastingMode = shadowOnly
                ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                : UnityEngine.Rendering.ShadowCastingMode.On;
        }
    }

    /// <summary>A pool of particle systems made from an effect prefab of a bundle, one channel per child system.</summary>
    public sealed class ParticlePool
    {
        private readonly ModelHandle _prefab;
        private readonly Dictionary<string, ParticleChannel> _channels = new(StringComparer.Ordinal);

        private ParticlePool(ModelHandle prefab) { _prefab = prefab; }

        public string Name => _prefab.Name;

        /// <summary>A pool over a bundle's prefab; null when the bundle has no such prefab.</summary>
        public static ParticlePool? Register(BundleHandle bundle, string prefab) =>
            bundle != null && bundle.TryModel(prefab, out var model) ? new ParticlePool(model) : null;

        /// <summary>The channel of a child particle system, holding at most <paramref name="capacity"/> live
        /// particles (0 for no limit); null when the prefab has no such child.</summary>
        public ParticleChannel? Channel(string child, int capacity)
        {
            if (_channels.TryGetValue(child, out var channel)) return channel;
            if (!_prefab.HasNode(path => Models.Last(path) == child)) return null;
            return _channels[child] = new ParticleChannel(Name + "/" + child, capacity);
        }

        /// <summary>Makes the systems; false when a channel has no look yet.</summary>
        public bool Warm()
        {
            foreach (var channel in _channels.Values)
                if (channel.Texture == null) return false;
            return _prefab.Ready;
        }
    }

    /// <summary>One particle system of a pool.</summary>
    public sealed class ParticleChannel
    {
        private readonly List<float> _ends = new();
        private int _burstFrame = -1;

        internal ParticleChannel(string name, int capacity)
        {
            Name = name;
            Capacity = capacity;
        }

        public string Name { get; }
        public int Capacity { get; }
        public Texture2D? Texture { get; private set; }
        public FxBlend Blend { get; private set; }

        /// <summary>The particles still alive.</summary>
        public int Live
        {
            get
            {
                var now = Time.time;
                _ends.RemoveAll(end => end <= now);
                return _ends.Count;
            }
        }

        /// <summary>Gives the channel its texture and blend; false without a texture.</summary>
        public bool Look(Texture2D texture, FxBlend blend)
        {
            if (texture == null) return false;
            Texture = texture;
            Blend = blend;
            return true;
        }

        /// <summary>Emits particles; those past the capacity are dropped.</summary>
        public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color colour, int count)
        {
            var now = Time.time;
            var live = Live;
            var room = Capacity > 0 ? Math.Max(0, Capacity - live) : count;
            var emitted = Math.Min(count, room);
            if (emitted <= 0) return;
            for (var i = 0; i < emitted; i++) _ends.Add(now + lifetime);
            // One line per burst: the first particle of a frame names it.
            if (Time.frameCount == _burstFrame) return;
            _burstFrame = Time.frameCount;
            Console.WriteLine($"[fx] {Name} burst at {Log.Where(position)}");
        }
    }
}
