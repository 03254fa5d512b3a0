using ForgeCore;
using UnityEngine;
using ForgeVisual;

namespace ForgeOrdnance;

/// <summary>The asset bundle in one place: its file, its prefabs, and the pod's expected
/// geometry.</summary>
internal static class OrdnanceAssets
{
    internal const string BundleFile = "Carrier/forge-ordnance.bundle";

    /// <summary>The pack the bundle is registered under.</summary>
    internal const string Pack = "Ordnance";

    internal const string PodPrefab = "drop-pod";
    internal const string ShellPrefab = "turret-shell";
    internal const string BeaconPrefab = "beacon";

    /// <summary>The shelf parts the pod model must carry.</summary>
    internal static readonly string[] ShelfPrefabs = { "shelf_1", "shelf_2" };

    /// <summary>The expected height of the first weapon anchor above the pod's root.</summary>
    internal const float BayFloorHeight = 0.783f;

    /// <summary>How far a pod door swings open.</summary>
    internal const float DoorOpenDegrees = 85f;

    internal static readonly Vector3 WeaponBayRoom = new(0.78f, 1.23f, 0.32f);
    internal static readonly Vector3 FloorTierRoom = new(0.78f, 0.59f, 0.32f);
    internal static readonly Vector3 ShelfTierRoom = new(0.78f, 0.61f, 0.32f);

    /// <summary>The loaded bundle handle; null until the load is attempted.</summary>
    internal static BundleHandle? Bundle { get; private set; }

    /// <summary>The loaded pod model; null when the bundle is missing or broken.</summary>
    internal static ModelHandle? Pod { get; private set; }

    /// <summary>The pod's bay reading over <see cref="Pod"/>; null exactly when that is null.</summary>
    internal static OrdnancePodAppearance? PodAppearance { get; private set; }

    /// <summary>One of the pod's weapon or pickup bays placed in the world; false when the pod is
    /// not loaded or the index is outside what this bundle carries.</summary>
    internal static bool TryBay(Vector3 podPosition, Quaternion podRotation, int index,
        bool weapon, out OrdnancePodBay bay)
    {
        bay = default;
        // Both must be loaded; Load sets them together and clears them together.
        if (PodAppearance is not { } appearance || Pod is not { } pod) return false;
        var sockets = weapon ? appearance.WeaponBays : appearance.PickupBays;
        if (index < 0 || index >= sockets.Length) return false;

        var socket = sockets[index];
        // Bay positions come from the prefab's local anchors, rotated and moved by the pod's pose.
        var floor = pod.Prefab.transform.Find(socket.Path).localPosition;
        bay = new OrdnancePodBay(
            podPosition + podRotation * floor,
            podRotation * socket.Rotation,
            socket.Size,
            null);
        return true;
    }

    /// <summary>The turret shell model; null when the bundle is missing or broken.</summary>
    internal static ModelHandle? Shell { get; private set; }

    /// <summary>The turret's stand-on marker model; null when the bundle is missing or broken.</summary>
    internal static ModelHandle? Beacon { get; private set; }

    /// <summary>Builds the pod's reading: four doors, two weapon bays and four pickup bays. A model
    /// without its shelves or with its bays at another height is a broken bundle, so the load
    /// fails loudly.</summary>
    private static OrdnancePodAppearance BuildPodAppearance(ModelHandle pod)
    {
        // Doors alternate their swing direction, with door_1 to door_4 in this order.
        var extents = new[]
        {
            DoorOpenDegrees,
            -DoorOpenDegrees,
            DoorOpenDegrees,
            -DoorOpenDegrees,
        };
        var doors = new OrdnancePodDoor[extents.Length];
        for (var i = 0; i < doors.Length; i++)
            doors[i] = new OrdnancePodDoor($"door_{i + 1}", Vec.Up, extents[i]);

        // The bays face either side of the model: a quarter turn each way about up.
        var toNegativeX = Quaternion.Euler(0f, 90f, 0f);
        var towardX = Quaternion.Euler(0f, -90f, 0f);
        var weapon = new[]
        {
            new OrdnancePodSocket("weapon_anchor_1", WeaponBayRoom, toNegativeX),
            new OrdnancePodSocket("weapon_anchor_2", WeaponBayRoom, towardX),
        };
        var pickup = new[]
        {
            new OrdnancePodSocket("pickup_anchor_1", FloorTierRoom, toNegativeX),
            new OrdnancePodSocket("pickup_anchor_2", FloorTierRoom, towardX),
            new OrdnancePodSocket("pickup_anchor_3", ShelfTierRoom, toNegativeX),
            new OrdnancePodSocket("pickup_anchor_4", ShelfTierRoom, towardX),
        };

        foreach (var name in ShelfPrefabs)
            if (pod.Prefab.transform.Find(name) == null)
                throw new System.IO.InvalidDataException(
                    $"The drop pod lacks {name}; rebuild forge-ordnance.bundle.");

        // The anchor's height is checked against BayFloorHeight to within 0.01.
        if (System.Math.Abs(pod.Prefab.transform.Find("weapon_anchor_1").localPosition.y
            - BayFloorHeight) > 0.01f)
            throw new System.IO.InvalidDataException(
                "The drop pod's bays are not where this build expects them; " +
                "rebuild forge-ordnance.bundle.");

        return new OrdnancePodAppearance(pod, doors, weapon, pickup);
    }

    /// <summary>Loads the bundle once; a failed load is logged and leaves every handle null.</summary>
    internal static void Load()
    {
        // A failed load leaves Bundle null, so the next call tries again.
        if (Bundle != null) return;
        try
        {
            LoadChecked();
        }
        catch (System.Exception ex)
        {
            Bundle = null;
            Beacon = null;
            Shell = null;
            Pod = null;
            PodAppearance = null;
            Plugin.Logger.ErrorOnce(
                $"Forge Ordnance art could not be loaded; the ball keeps the glow stick look, " +
                $"supplies and turrets arrive without the drop pod and shell: {ex}");
        }
    }

    private static void LoadChecked()
    {
        // A bundle already registered under Pack is reused instead of being registered twice.
        var bundle = ForgeVisual.Bundles.TryGet(Pack, out var existing)
            ? existing
            : ForgeVisual.Bundles.Register("EvtaNix.ForgeOrdnance", Pack, BundleFile);
        if (bundle == null)
            throw new System.InvalidOperationException(
                $"ForgeVisual did not register {BundleFile} (its error is in the log)");

        var pod = Model(bundle, PodPrefab);
        var shell = Model(bundle, ShellPrefab);

        // Handles are set only after the pod and the shell are both found; the beacon is optional.
        Bundle = bundle;
        Pod = pod;
        Shell = shell;
        Beacon = bundle.TryModel(BeaconPrefab, out var beacon) ? beacon : null;
        // Runs after the handles are set; if it throws, Load clears them all.
        PodAppearance = BuildPodAppearance(pod);
        // Reading Ready on each model is done only for its effect.
        _ = pod.Ready;
        _ = shell.Ready;
        _ = Beacon?.Ready;

        // A bundle built without the impact particles still loads.
        try { PodImpactEffects.Load(bundle); }
        catch (System.Exception ex)
        {
            Plugin.Logger.ErrorOnce($"Pod impact particles could not be prepared: {ex}");
        }
    }

    private static ModelHandle Model(BundleHandle bundle, string prefab)
    {
        if (!bundle.TryModel(prefab, out var handle))
            throw new System.IO.InvalidDataException(
                $"The bundle has no prefab '{prefab}'.");
        return handle;
    }
}
