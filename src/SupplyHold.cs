using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeVisual;
using Il2CppInterop.Runtime.InteropTypes;
using LevelGeneration;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// Keeps a pickup hidden and unusable while its pod is still closed. This is
/// deliberately local and presentational.
/// </summary>
internal static class SupplyHold
{
    /// <summary>
    /// One held pickup, with the components it switched off, so Release can restore exactly those.
    /// </summary>
    private sealed class Held
    {
        internal GameObject Root;
        internal ulong Thrower;
        internal uint ThrowId;
        internal Interact_Timed[] Interacts = Array.Empty<Interact_Timed>();
        internal readonly List<Renderer> Renderers = new List<Renderer>();
        internal Light[] Lights = Array.Empty<Light>();
    }

    private static readonly List<Held> All = new List<Held>();

    internal static void Hold(GameObject root, ulong thrower, uint throwId)
    {
        // Holding the same root twice would hide it again and subscribe to release it twice.
        foreach (var item in All)
            if (item.Root == root) return;   // already held

        // Release from the same instance that drives each pod, not from a
        // map recomputed during landing.
        var pod = Deliveries.FindPod(thrower, throwId);
        // No pod or an already open pod means the pickup stays visible.
        if (pod == null || pod.IsOpen) return;
        var held = new Held { Root = root, Thrower = thrower, ThrowId = throwId };
        var interacts = new List<Interact_Timed>();
        foreach (var item in root.GetComponentsInChildren<Interact_Timed>(true))
            interacts.Add(item);
        held.Interacts = interacts.ToArray();
        var lights = new List<Light>();
        foreach (var light in root.GetComponentsInChildren<Light>(true))
            if (light.enabled) lights.Add(light);
        held.Lights = lights.ToArray();
        All.Add(held);

        foreach (var interact in held.Interacts) HoldPoint.Disable(interact);
        Models.HideRenderers(root.transform, null, held.Renderers);
        // The item remains real and authoritative, but its emissive beacon
        // and lamps must not quietly announce the supply while the pod holds it.
        ShutLights(held);
        // Both events release the item, whichever comes first; Release ignores the second call
        // because the item has already left All.
        pod.Opened += () => Release(held);
        pod.Left += () => Release(held);
    }

    internal static bool Any => All.Count != 0;

    internal static void Tick()
    {
        for (int i = All.Count - 1; i >= 0; i--)
        {
            var held = All[i];
            if (held.Root == null || held.Root.WasCollected) { All.RemoveAt(i); continue; }
            // Lights are switched off again every tick in case something else turns them on while
            // the pod is shut.
            ShutLights(held);
        }
    }

    internal static void Clear() => All.Clear();

    private static void ShutLights(Held held)
    {
        foreach (var light in held.Lights)
            if (light != null && !light.WasCollected && light.enabled)
                light.enabled = false;
    }

    private static void Release(Held held)
    {
        // A held item that was cleared or collected is never restored.
        if (!All.Remove(held))
            return;
        Models.ShowRenderers(held.Renderers);
        foreach (var light in held.Lights)
            if (light != null && !light.WasCollected) light.enabled = true;
        foreach (var interact in held.Interacts)
            if (interact != null && !interact.WasCollected) HoldPoint.Enable(interact);
    }
}

/// <summary>
/// Holds a supply pickup that is placed where a pod is still closed.
/// </summary>
internal static class SupplyHoldPatch
{
    internal static void Changed(LG_PickupItem_Sync item,
        pPickupItemState newState, bool isRecall)
    {
        try
        {
            // Recalls and states other than placed-in-level are ignored; only a placement inside a
            // shut pod is held.
            if (isRecall || newState.status !=
                ePickupItemStatus.PlacedInLevel) return;
            if (!Deliveries.TryShutPodAt(newState.placement.position,
                out ulong thrower, out uint throwId)) return;
            SupplyHold.Hold(item.gameObject, thrower, throwId);
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce(
                "Holding a supply pickup until its pod opens failed: " + e);
        }
    }
}
