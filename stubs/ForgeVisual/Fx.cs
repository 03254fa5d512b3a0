// Stand-in for ForgeVisual (renderer): effect slots read from a slot file, effects played as "[fx] ..." lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>How an effect's pixels blend. Add and Additive are one blend.</summary>
    public enum FxBlend { Add = 0, Additive = Add, Lit = 1 }

    /// <summary>One effect: a slot of a set (or one of the game's own effects).</summary>
    public sealed class FxHandle
    {
        internal FxHandle(string id, string prefab)
        {
            Id = id;
            Prefab = prefab;
        }

        public string Id { get; }
        /// <summary>The effect prefab behind the slot.</summary>
        public string Prefab { get; }

        public void Play(Vector3 at, Vector3 direction, float size, Color colour) =>
            Fx.Play(this, at, direction, size, colour);

        public override string ToString() => Id;
    }

    /// <summary>A set of effect slots, read from a slot file naming each slot's prefab in an effect bundle.</summary>
    public sealed class FxSlots
    {
        private readonly Dictionary<string, FxHandle> _slots = new(StringComparer.Ordinal);

        public static readonly FxSlots Empty = new();

        internal static readonly List<FxSlots> Loaded = new();

        /// <summary>
        /// Loads a set: the slot file is <c>{"slots": {"slot.id": "prefab", ...}}</c> and every prefab must be
        /// a model of the bundle (registered under <paramref name="pack"/>). Relative paths are under the calling
        /// mod's folder. On failure the reason is logged and the empty set is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FxSlots Load(string owner, string pack, string bundlePath, string slotsPath) =>
            Read(owner, pack, Bundles.Resolve(Assembly.GetCallingAssembly(), bundlePath),
                Bundles.Resolve(Assembly.GetCallingAssembly(), slotsPath));

        internal static FxSlots Read(string owner, string pack, string bundleFile, string slotsFile)
        {
            var bundle = Bundles.Register(owner, pack, bundleFile);
            if (bundle == null) return Empty;
            var set = new FxSlots();
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(slotsFile));
                foreach (var slot in document.RootElement.GetProperty("slots").EnumerateObject())
                {
                    var prefab = slot.Value.GetString() ?? "";
                    if (bundle.TryModel(prefab, out _)) set._slots[slot.Name] = new FxHandle(slot.Name, prefab);
                    else Log.Error($"effect slot {slot.Name}: {bundleFile} has no prefab '{prefab}'.");
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
                                              or InvalidOperationException or KeyNotFoundException)
            {
                Log.Error($"the effect slots {slotsFile} could not be read: {error.Message}");
                return Empty;
            }
            Loaded.Add(set);
            return set;
        }

        /// <summary>The slot with this id; null when the set does not declare it.</summary>
        public FxHandle? Find(string id) => _slots.TryGetValue(id ?? "", out var handle) ? handle : null;
    }

    /// <summary>A persistent area effect laid over the ground.</summary>
    public sealed class FxField
    {
        internal FxField(FxHandle fx, Vector3 centre, float radius, Func<Vector3, Vector3> place)
        {
            Fx = fx;
            Centre = centre;
            Radius = radius;
            Place = place;
        }

        public FxHandle Fx { get; }
        public Vector3 Centre { get; }
        public float Radius { get; }
        internal Func<Vector3, Vector3> Place { get; }
        /// <summary>Seconds the field takes to grow in; 0 shows it at once.</summary>
        public float GrowSeconds { get; set; }
    }

    public static class Fx
    {
        private static int _lastKey;
        private static readonly Dictionary<int, (FxHandle Fx, float At)> Held = new();
        /// <summary>A held effect not renewed for this long has gone; holding it again shows it anew.</summary>
        private const float HoldGap = 0.25f;

        /// <summary>A fresh key for held effects.</summary>
        public static int NewKey() => ++_lastKey;

        public static void Play(FxHandle fx, Vector3 at, Vector3 direction) => Play(fx, at, direction, float.NaN, Color.white);

        /// <summary>A one-shot effect; a NaN size keeps the effect's own size.</summary>
        public static void Play(FxHandle fx, Vector3 at, Vector3 direction, float size, Color colour)
        {
            if (fx == null) return;
            Console.WriteLine($"[fx] {fx.Id} at {Log.Where(at)}{Size(size)}{Tint(colour)}");
        }

        public static void Hold(FxHandle fx, int key, Vector3 at, Vector3 direction) =>
            Hold(fx, key, at, direction, float.NaN, Color.white);

        /// <summary>An effect kept alive under a key for as long as it is held each frame.</summary>
        public static void Hold(FxHandle fx, int key, Vector3 at, Vector3 direction, float size, Color colour)
        {
            if (fx == null) return;
            if (Starts(fx, key)) Console.WriteLine($"[fx] {fx.Id} held at {Log.Where(at)}{Size(size)}{Tint(colour)}");
        }

        /// <summary>A column effect between two points, held under a key; <paramref name="capped"/> when it ends on a roof.</summary>
        public static void Line(FxHandle fx, int key, Vector3 from, Vector3 to, bool capped, Color colour)
        {
            if (fx == null) return;
            if (Starts(fx, key))
                Console.WriteLine($"[fx] {fx.Id} from {Log.Where(from)} to {Log.Where(to)}{(capped ? " (to the roof)" : "")}{Tint(colour)}");
        }

        /// <summary>An area effect: points spread over the radius, each placed by <paramref name="place"/>.</summary>
        public static FxField Field(FxHandle fx, Vector3 centre, Vector3 up, float radius, Func<Vector3, Vector3> place)
        {
            Console.WriteLine($"[fx] {fx.Id} field at {Log.Where(place(centre))} radius {radius:0.##}");
            return new FxField(fx, centre, radius, place);
        }

        /// <summary>A bullet tracer between two points.</summary>
        public static void Tracer(Vector3 from, Vector3 to) =>
            Console.WriteLine($"[fx] tracer from {Log.Where(from)} to {Log.Where(to)}");

        /// <summary>An effect by id among the loaded slot sets, or one of the game's own effects ("Game:name").</summary>
        public static FxHandle? Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var set in FxSlots.Loaded)
                if (set.Find(id) is { } found) return found;
            return id.StartsWith("Game:", StringComparison.Ordinal) && id.Length > 5 ? new FxHandle(id, id[5..]) : null;
        }

        private static bool Starts(FxHandle fx, int key)
        {
            var now = Time.time;
            var fresh = !Held.TryGetValue(key, out var last) || last.Fx != fx || now - last.At > HoldGap;
            Held[key] = (fx, now);
            return fresh;
        }

        private static string Size(float size) => float.IsNaN(size) ? "" : $" size {size:0.##}";

        private static string Tint(Color c) =>
            c == Color.white ? "" : $" colour ({c.r:0.##}, {c.g:0.##}, {c.b:0.##}, {c.a:0.##})";
    }

    /// <summary>The library's heavy blast: one effect set registered by a mod, played at a point.</summary>
    public static class HeavyBlast
    {
        /// <summary>The blast's slot in its set.</summary>
        public const string Slot = "heavy.blast";

        private static string? _owner, _bundle, _slots;
        private static FxHandle? _blast;
        private static bool _loaded;

        /// <summary>Names the blast's effect bundle and slot file; relative paths are under the calling mod's folder.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Register(string owner, string bundlePath, string slotsPath)
        {
            var caller = Assembly.GetCallingAssembly();
            _owner = owner;
            _bundle = Bundles.Resolve(caller, bundlePath);
            _slots = Bundles.Resolve(caller, slotsPath);
            _loaded = false;
            _blast = null;
        }

        /// <summary>Reads the registered set once.</summary>
        public static void Load()
        {
            if (_loaded || _owner == null) return;
            _loaded = true;
            _blast = FxSlots.Read(_owner, "HeavyBlast", _bundle!, _slots!).Find(Slot);
            if (_blast == null) Log.Error($"the heavy blast set has no slot {Slot}.");
        }

        public static void Play(Vector3 at)
        {
            Load();
            if (_blast != null) Fx.Play(_blast, at, Vector3.up);
        }
    }

    /// <summary>A camera shake: its strength, how far it reaches, how long it lasts, its rate, and a delay.</summary>
    public readonly record struct ShakeSpec(float Intensity, float Range, float Life, float Min, float Delay = 0f);

    public static class CameraShake
    {
        /// <summary>Shakes the camera by a shake at a point, weaker with the camera's distance; nothing out of range.</summary>
        public static void Shake(Vector3 at, ShakeSpec spec)
        {
            var camera = Camera.main;
            var distance = camera != null ? Vector3.Distance(camera.transform.position, at) : 0f;
            if (spec.Range > 0f && distance > spec.Range) return;
            var strength = spec.Range > 0f ? spec.Intensity * (1f - distance / spec.Range) : spec.Intensity;
            if (strength <= 0f) return;
            Console.WriteLine($"[fx] camera shakes {strength:0.##} for {spec.Life:0.##} s");
        }
    }

    /// <summary>A point light: colour, range, peak intensity, life (0 while held), and flicker.</summary>
    public readonly record struct PointLightSpec(Color Colour, float Range, float Intensity, float Life, float Flicker = 0f);

    public static class PointLights
    {
        private static int _lastId;
        private static readonly HashSet<int> Lit = new();

        /// <summary>A short flash that fades over the spec's life.</summary>
        public static void Flash(Vector3 at, in PointLightSpec spec, float now, float gain) =>
            Console.WriteLine($"[fx] light flash at {Log.Where(at)} range {spec.Range:0.##} strength {spec.Intensity * gain:0.##}");

        /// <summary>Holds a light under a handle (0 makes a new one), moving it and setting its strength (only the handle is kept).</summary>
        public static void Hold(ref int handle, Vector3 at, in PointLightSpec spec, float now, float strength)
        {
            if (handle == 0 || !Lit.Contains(handle))
            {
                handle = ++_lastId;
                Console.WriteLine($"[fx] light on at {Log.Where(at)} range {spec.Range:0.##}");
            }
            Lit.Add(handle);
        }

        public static void Release(ref int handle)
        {
            if (handle != 0 && Lit.Remove(handle)) Console.WriteLine("[fx] light off");
            handle = 0;
        }
    }

    /// <summary>How a landing looks: its effect, light, shake and scorch decal.</summary>
    public sealed class ImpactLook
    {
        public FxHandle? Fx { get; set; }
        public float FxSize { get; set; } = 1f;
        public PointLightSpec Light { get; set; }
        public float LightLift { get; set; }
        public ShakeSpec Shake { get; set; }
        public SpriteSheet? Decal { get; set; }
        public float DecalSize { get; set; }
        public float DecalLife { get; set; }
        public float DecalFade { get; set; }
        public Color DecalColour { get; set; } = Color.black;
    }

    public static class Impacts
    {
        /// <summary>Plays a landing's look at a point on a surface: its effect at <paramref name="size"/>, its light and
        /// decal by <paramref name="strength"/>, and its shake.</summary>
        public static void Play(ImpactLook look, Vector3 at, Vector3 normal, float size, float strength)
        {
            if (look == null) return;
            if (look.Fx != null) ForgeVisual.Fx.Play(look.Fx, at, normal, look.FxSize * size, Color.white);
            if (look.Light.Range > 0f)
            {
                var light = look.Light;
                PointLights.Flash(at + normal * look.LightLift, in light, Time.time, strength);
            }
            CameraShake.Shake(at, look.Shake);
            if (look.Decal != null && look.DecalSize > 0f)
            {
                var clear = new Color(look.DecalColour.r, look.DecalColour.g, look.DecalColour.b, 0f);
                var spawn = SpriteSpawn.Of(look.Decal, SpriteFace.Horizontal, at, look.DecalLife,
                    look.DecalSize * strength, look.DecalSize * strength, look.DecalColour, clear);
                spawn.Normal = normal;
                spawn.Hold = look.DecalLife > 0f ? 1f - look.DecalFade / look.DecalLife : 0f;
                Decals.Shared.Place(ref spawn);
            }
        }
    }

    /// <summary>A thrown part's flight: a ballistic arc that spins, until it comes back down to its floor height.</summary>
    public readonly struct Thrown
    {
        private readonly Vector3 _from, _velocity, _axis;
        private readonly Quaternion _rotation;
        private readonly float _spin, _gravity;

        public Thrown(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 spinAxis,
            float spinDegrees, float floorY, float gravity)
        {
            _from = position;
            _rotation = rotation;
            _velocity = velocity;
            _axis = spinAxis;
            _spin = spinDegrees;
            _gravity = gravity;
            // The time y(t) = y0 + vy t - g t^2 / 2 comes back down to the floor.
            var drop = position.y - floorY;
            FlightSeconds = gravity > 0f
                ? (velocity.y + MathF.Sqrt(MathF.Max(0f, velocity.y * velocity.y + 2f * gravity * drop))) / gravity
                : 0f;
        }

        public float FlightSeconds { get; }

        /// <summary>The pose <paramref name="seconds"/> into the flight; it stays at the landing afterwards.</summary>
        public void Pose(float seconds, ref Vector3 position, ref Quaternion rotation)
        {
            var t = Math.Clamp(seconds, 0f, FlightSeconds);
            position = _from + _velocity * t + Vector3.down * (0.5f * _gravity * t * t);
            rotation = Quaternion.AngleAxis(_spin * t, _axis) * _rotation;
        }

        /// <summary>A point along an arc from one point to another that rises <paramref name="apex"/> above the straight line at its middle.</summary>
        public static Vector3 Arc(Vector3 from, Vector3 to, float apex, float progress)
        {
            var p = Math.Clamp(progress, 0f, 1f);
            return Vector3.Lerp(from, to, p) + Vector3.up * (4f * apex * p * (1f - p));
        }
    }
}
