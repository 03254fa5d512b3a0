// Stand-in for ForgeVisual (renderer): a model worn over a game gun in place of its own parts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Gear;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>Where the hands grip each model, read from a mod's embedded data.</summary>
    public sealed class GunGrips
    {
        internal GunGrips(IReadOnlyDictionary<string, JsonElement> entries) { Entries = entries; }
        public IReadOnlyDictionary<string, JsonElement> Entries { get; }

        /// <summary>Reads an embedded JSON object of grips; an absent resource gives none (logged).</summary>
        public static GunGrips Read(Assembly assembly, string resource) => new(Embedded.Read(assembly, resource));
    }

    /// <summary>Where each model's sights sit, read from a mod's embedded data.</summary>
    public sealed class GunSights
    {
        internal GunSights(IReadOnlyDictionary<string, JsonElement> entries) { Entries = entries; }
        public IReadOnlyDictionary<string, JsonElement> Entries { get; }

        /// <summary>Reads an embedded JSON object of sights; an absent resource gives none (logged).</summary>
        public static GunSights Read(Assembly assembly, string resource) => new(Embedded.Read(assembly, resource));
    }

    internal static class Embedded
    {
        internal static IReadOnlyDictionary<string, JsonElement> Read(Assembly assembly, string resource)
        {
            var entries = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream == null)
            {
                Log.Error($"{assembly.GetName().Name} has no embedded {resource}; guns are fitted without it.");
                return entries;
            }
            using var document = JsonDocument.Parse(stream);
            foreach (var entry in document.RootElement.EnumerateObject()) entries[entry.Name] = entry.Value.Clone();
            return entries;
        }
    }

    /// <summary>How a model mounts on a gun: its front, the name of its node, and the grips and sights.</summary>
    public sealed class GunMountOptions
    {
        public Quaternion Front { get; set; } = Quaternion.identity;
        public string Name { get; set; } = "ForgeVisual.GunMount";
        public GunGrips? Grips { get; set; }
        public GunSights? Sights { get; set; }
    }

    /// <summary>The points of a game gun a mount fits to: both hands and the muzzle (nodes named RightHand,
    /// LeftHand and Muzzle under the gun).</summary>
    public readonly struct GunNodes
    {
        public Transform RightHand { get; init; }
        public Transform LeftHand { get; init; }
        public Transform Muzzle { get; init; }

        public static GunNodes Of(GearPartHolder parts, ItemEquippable gun)
        {
            var root = gun != null ? gun.transform : parts != null ? parts.transform : null;
            if (root == null) return default;
            return new GunNodes
            {
                RightHand = Models.Find(root, "RightHand")!,
                LeftHand = Models.Find(root, "LeftHand")!,
                Muzzle = Models.Find(root, "Muzzle")!,
            };
        }
    }

    /// <summary>How the mounted model is held: the length it shows in front of the hands.</summary>
    public sealed class GunHold
    {
        public float ShownLength { get; internal set; }
    }

    /// <summary>A model worn over a gun's part holder, hiding the gun's own parts.</summary>
    public sealed class GunMount
    {
        public static class Rules
        {
            /// <summary>The longest a mounted model may show, in metres.</summary>
            public const float LengthMax = 1.6f;
        }

        private static readonly Dictionary<GearPartHolder, GunMount> Mounts = new();

        private readonly GearPartHolder _holder;
        private readonly GameObject _look;
        private readonly List<Renderer> _hidden = new();

        private GunMount(GearPartHolder holder, GameObject look)
        {
            _holder = holder;
            _look = look;
        }

        public GunHold Hold { get; } = new();

        public bool Alive => _holder != null && _look != null;

        /// <summary>The live mount on a holder; null when it has none.</summary>
        public static GunMount? Of(GearPartHolder holder)
        {
            if (holder == null || !Mounts.TryGetValue(holder, out var mount)) return null;
            if (mount.Alive) return mount;
            Mounts.Remove(holder);
            return null;
        }

        /// <summary>Mounts a model's prefab on a gun's part holder. Throws when the prefab is not a model's.</summary>
        public static GunMount Create(GearPartHolder holder, GameObject prefab, GunMountOptions options)
        {
            if (holder == null) throw new ArgumentNullException(nameof(holder));
            var model = ModelHandle.OfPrefab(prefab) ?? throw new ArgumentException("the prefab is not a ForgeVisual model.", nameof(prefab));
            options ??= new GunMountOptions();
            var look = model.Spawn(holder.transform.position, holder.transform.rotation * options.Front, holder.transform)!;
            look.name = options.Name;
            var mount = new GunMount(holder, look);
            mount.Refresh();
            var bounds = default(Bounds);
            mount.Hold.ShownLength = Models.NativeBounds(look.transform, null, ref bounds)
                ? Math.Min(bounds.size.z, Rules.LengthMax)
                : Rules.LengthMax;
            Mounts[holder] = mount;
            return mount;
        }

        /// <summary>Hides gun parts that appeared since the mount was made.</summary>
        public void Refresh()
        {
            if (!Alive) return;
            Models.HideRenderers(_holder.transform, r => r.transform.IsChildOf(_look.transform), _hidden);
        }
    }
}
