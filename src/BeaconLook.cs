using System;
using System.Collections.Generic;
using Agents;
using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// A dropped or held summoning ball, shown as a signal beacon.
/// </summary>
/// <remarks>
/// The item's own renderers are hidden: a renderer without children is scaled
/// to nothing, one with children is disabled, so triggers and siblings stay. The
/// beacon model is mounted beside the largest of them and follows its
/// visibility.
/// </remarks>
internal static class BeaconLook
{
    /// <summary>
    /// Model height in its own units; the world and hand heights are divided by it to get the mount
    /// scale.
    /// </summary>
    internal const float ModelHeight = 0.0817f;
    internal const float WorldHeight = 0.11f;
    internal const float HandWorldHeight = 0.072f;
    private const float HandHold = 0.5f;
    private const float RescanSeconds = 1.5f;

    private static readonly Color Amber = new(1f, 0.58f, 0.12f, 1f);
    /// <summary>
    /// One entry per dressed item; removed in Tick once the item is collected, or all at once by
    /// Clear.
    /// </summary>
    private static readonly List<Entry> Entries = new();
    private sealed class Entry
    {
        internal readonly int RibbonKey = ForgeVisual.Fx.NewKey();

        internal Item Item = null!;
        internal ItemMode Mode;
        internal Renderer? Source;
        internal MeshRenderer[] Ours = Array.Empty<MeshRenderer>();
        /// <summary>
        /// Native pointers of renderers already claimed, so rescans never hide or weigh one twice.
        /// </summary>
        internal readonly List<nint> Handled = new();
        internal float RescanUntil;
        internal float NextScan;
    }

    internal static void Apply(Item item, ItemMode mode)
    {
        ForgeVisual.ModelHandle? model = OrdnanceAssets.Beacon;
        if (model == null)
        {
            return;
        }

        var entry = new Entry
        {
            Item = item,
            Mode = mode,
            RescanUntil = Time.time + RescanSeconds
        };
        Entries.Add(entry);
        Dress(entry, model);
    }

    private static void Dress(Entry entry, ForgeVisual.ModelHandle model)
    {
        // The largest renderer found becomes the anchor the model is mounted on.
        Renderer? anchor = null;
        float largest = 0f;
        Vector3 anchorScale = Vector3.one;
        bool dressed = false;

        foreach (Renderer renderer in entry.Item.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers without a mesh, and this mod's own by name or ancestry, are skipped.
            if (renderer == null
                || entry.Handled.Contains(renderer.Pointer)
                || MeshOf(renderer) == null
                || renderer.name.StartsWith("ForgeOrdnance", StringComparison.Ordinal))
            {
                continue;
            }

            // A renderer inside this mod's own look is never claimed.
            Transform candidate = renderer.transform;
            if (UnderLook(candidate))
            {
                continue;
            }

            entry.Handled.Add(renderer.Pointer);
            Vector3 local = MeshOf(renderer)!.bounds.size;
            float span = Math.Max(local.x, Math.Max(local.y, local.z));
            if (span > largest)
            {
                largest = span;
                anchor = renderer;
                anchorScale = candidate.localScale;
            }
            Hide(renderer, candidate);
            dressed = true;
        }

        // With nothing new claimed, the mount and glow colour are left as they are.
        if (!dressed)
        {
            return;
        }

        // The model is mounted only once per item; later rescans just hide newly found renderers.
        if (entry.Source == null && anchor != null)
        {
            entry.Source = anchor;
            // The anchor's scale is read before Hide may set it to zero.
            entry.Ours = Mount(anchor, anchorScale, model, entry.Mode);
        }

        // A thrown glow stick's light takes the beacon's amber.
        if (entry.Mode == ItemMode.Instance
            && entry.Item.TryCast<GlowstickInstance>() is { } flame)
        {
            flame.m_LightColorTarget = Amber;
        }
    }

    private static Mesh? MeshOf(Renderer renderer)
    {
        if (renderer.TryCast<SkinnedMeshRenderer>() is { } skinned)
        {
            return skinned.sharedMesh;
        }

        if (renderer.TryCast<MeshRenderer>() == null)
        {
            return null;
        }

        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        return filter != null ? filter.sharedMesh : null;
    }

    private static bool UnderLook(Transform t)
    {
        for (Transform? up = t; up != null; up = up.parent)
        {
            if (up.name == "ForgeOrdnance.BeaconLook")
            {
                return true;
            }
        }

        return false;
    }

    private static void Hide(Renderer renderer, Transform t)
    {
        // A lone model's own scale stands in for it. A transform with children
        // disables its own renderer instead, leaving every child's transform alone.
        if (t.childCount == 0)
        {
            t.localScale = Vec.Zero;
        }
        else
        {
            renderer.enabled = false;
        }
    }

    /// <summary>
    /// Whether the hidden anchor stands shown: its own visibility, except that an anchor with
    /// children was disabled by Hide, so its look is shown.
    /// </summary>
    private static bool Shown(Renderer anchor) => anchor.enabled || anchor.transform.childCount > 0;

    private static MeshRenderer[] Mount(Renderer anchor, Vector3 anchorScale,
        ForgeVisual.ModelHandle model, ItemMode mode)
    {
        Mesh mesh = MeshOf(anchor)!;
        Transform anchorTransform = anchor.transform;

        var look = new GameObject("ForgeOrdnance.BeaconLook");
        Transform t = look.transform;
        t.SetParent(anchorTransform.parent, false);
        t.localPosition = anchorTransform.localPosition;
        t.localRotation = anchorTransform.localRotation;
        t.localScale = anchorScale;

        Bounds bounds = mesh.bounds;
        Vector3 extent = bounds.size;
        // The longest side of the mesh bounds is the axis the model stands along; ties go to x,
        // then y.
        Vector3 along = extent.x >= extent.y && extent.x >= extent.z ? Vector3.right
            : extent.y >= extent.z ? Vec.Up
            : Vec.Forward;
        float span = Vec.Dot(extent, along);

        // Pointed upward in the world, whatever the anchor's own rotation.
        if (t.TransformDirection(along).y < 0f)
        {
            along = -along;
        }

        // A held beacon is sized for the hand, any other for the world.
        bool held = mode == ItemMode.ThirdPerson;
        float bodyHeight = held ? HandWorldHeight : WorldHeight;

        ForgeVisual.Dressed? dressed = ForgeVisual.Models.Dress(look, model, new ForgeVisual.DressOptions
        {
            Name = "ForgeOrdnance.BeaconModel",
            HideNative = false,
            Layer = false
        });
        if (dressed is null)
        {
            UnityEngine.Object.Destroy(look);
            return Array.Empty<MeshRenderer>();
        }

        GameObject modelObject = dressed.Look;
        Transform modelTransform = modelObject.transform;
        modelTransform.localRotation = Quaternion.FromToRotation(Vec.Up, along);

        // The scale divides out the anchor's own along-axis scale.
        float alongScale = Math.Abs(Vec.Dot(t.lossyScale, along));
        // For a world beacon, 0.11 / 0.0817 is about 1.35, further divided by the anchor's scale
        // along that axis; a near-zero scale falls back to 1.
        float mountScale = alongScale > 0.0001f ? bodyHeight / ModelHeight / alongScale : 1f;
        modelTransform.localScale = Vector3.one * mountScale;

        float structureLength = bodyHeight * HandHold;

        // A held beacon is pushed along its axis toward the far end of the
        // anchor's mesh.
        float free = held && alongScale > 0.0001f
            ? Math.Max(0f, span * 0.5f - 0.5f * structureLength / alongScale)
            : 0f;
        modelTransform.localPosition = bounds.center + along * free;
        ForgeVisual.Models.SetLayer(t, anchor.gameObject.layer);

        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<MeshRenderer> renderers = modelObject.GetComponentsInChildren<MeshRenderer>(true);

        // The look starts with the anchor's visibility.
        bool state = Shown(anchor);
        foreach (MeshRenderer renderer in renderers)
        {
            if (renderer != null && renderer.enabled != state)
            {
                renderer.enabled = state;
            }
        }
        // Kept so Tick can keep these renderers in step with the anchor.
        return (MeshRenderer[])renderers;
    }

    internal static void Tick(float now)
    {
        // Walks backward so removing an entry does not skip the next one.
        for (int index = Entries.Count - 1; index >= 0; index--)
        {
            Entry entry = Entries[index];
            if (entry.Item == null || entry.Item.WasCollected)
            {
                Entries.RemoveAt(index);
                continue;
            }

            // A thrown beacon trails a ribbon.
            if (entry.Mode == ItemMode.Instance && OrdnanceFxSlots.Ribbon is { } ribbon)
            {
                ForgeVisual.Fx.Hold(ribbon, entry.RibbonKey, entry.Item.transform.position, Vec.Up,
                    float.NaN, Color.white);
            }

            // Rescans run every quarter second until the rescan window closes, and only while the
            // asset is loaded.
            if (now < entry.RescanUntil && now >= entry.NextScan)
            {
                // For a short while after the first dressing, renderers that
                // appeared since are claimed too.
                if (OrdnanceAssets.Beacon is { } asset)
                {
                    entry.NextScan = now + 0.25f;
                    Dress(entry, asset);
                }
            }

            if (entry.Source == null || entry.Source.WasCollected)
            {
                continue;
            }

            // The look follows the hidden anchor's visibility.
            bool show = Shown(entry.Source);
            foreach (MeshRenderer renderer in entry.Ours)
            {
                if (renderer != null
                    && !renderer.WasCollected
                    && renderer.enabled != show)
                {
                    renderer.enabled = show;
                }
            }
        }
    }

    internal static void Clear() => Entries.Clear();
}
