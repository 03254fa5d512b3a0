using ForgeCore;
using ForgeVisual;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// Summoned ordnance's effects, played through ForgeVisual's particle system.
/// </summary>
internal static class OrdnanceFx
{
    /// <summary>
    /// The named child particle system of a prefab. Missing is a packaging bug, so it fails
    /// here.
    /// </summary>
    internal static ParticleChannel Channel(ParticlePool pool, string child, int capacity) =>
        pool.Channel(child, capacity)
        ?? throw new System.InvalidOperationException(
            "The effect prefab " + pool.Name + " lacks particle system " + child + ".");

    /// <summary>
    /// The channel's own texture from the bundle. Missing is a packaging bug, so it fails
    /// rather than playing untextured.
    /// </summary>
    internal static void Look(BundleHandle bundle, ParticleChannel channel, string texture, FxBlend blend)
    {
        // A missing texture throws here instead of letting the channel play untextured.
        if (!bundle.TryTexture(texture, out var look))
            throw new System.InvalidOperationException("rebuild forge-ordnance.bundle with the texture " + texture);
        // Look reports false when the particle shader cannot be had, and that is treated as fatal
        // like a missing texture.
        if (!channel.Look(look, blend))
            throw new System.InvalidOperationException("ForgeVisual's particle shader is unavailable");
    }

    /// <summary>Whether a burst of a given size fits in the channel's pool.</summary>
    internal static bool Room(ParticleChannel channel, int count) =>
        channel.Capacity <= 0 || channel.Live + count <= channel.Capacity;

    /// <summary>A pod's footprint, which its effects scale to.</summary>
    internal static float ScaleOf(UnityEngine.Vector3 size) =>
        System.Math.Clamp(System.Math.Max(size.x, size.z), 0.3f, 6f);

    /// <summary>The pod has come down: gravel kicked up, then the landing burst where it
    /// comes to rest.</summary>
    internal static void PodLanded(UnityEngine.Vector3 ground, UnityEngine.Vector3 size)
    {
        var scale = ScaleOf(size);
        // Gravel is played before the landing burst. Any slot that Load left unset is skipped by
        // the null-conditional, so a missing effect never throws.
        OrdnanceFxSlots.PodGravel?.Play(ground, Vec.Up, scale, UnityEngine.Color.white);
        OrdnanceFxSlots.PodLand?.Play(ground, Vec.Up, scale, UnityEngine.Color.white);
    }

    /// <summary>The pod's doors give way: its glow, and the vent and servo sparks at each
    /// hinge that is still alive.</summary>
    internal static void PodOpened(UnityEngine.Vector3 centre, UnityEngine.Transform[] hinges,
        UnityEngine.Vector3 size)
    {
        var scale = ScaleOf(size);
        OrdnanceFxSlots.PodGlow?.Play(centre, Vec.Up, scale, UnityEngine.Color.white);
        // Hinges that were destroyed on the native side still exist as managed wrappers.
        // WasCollected filters those out so their position is never read.
        foreach (var hinge in hinges)
            if (hinge != null && !hinge.WasCollected)
            {
                // Vent and sparks share one scale, taken from the whole pod's footprint rather
                // than from each hinge.
                OrdnanceFxSlots.PodVent?.Play(hinge.position, Vec.Up, scale, UnityEngine.Color.white);
                OrdnanceFxSlots.ServoSparks?.Play(hinge.position, Vec.Up, scale, UnityEngine.Color.white);
            }
    }

    /// <summary>The pod is lifted off for redeploy: dust, and the vents again as it goes.</summary>
    internal static void PodLeaving(UnityEngine.Vector3 ground, UnityEngine.Vector3 size)
    {
        // The vent is lifted 0.4 above the ground, while the leave dust stays at ground level.
        OrdnanceFxSlots.PodVent?.Play(ground + Vec.Up * 0.4f, Vec.Up, ScaleOf(size),
            UnityEngine.Color.white);
        OrdnanceFxSlots.PodLeave?.Play(ground, Vec.Up, ScaleOf(size), UnityEngine.Color.white);
    }

    /// <summary>A beacon has landed: the impact bloom, tinted with the given hot colour.</summary>
    internal static void BeaconImpact(UnityEngine.Vector3 ground, UnityEngine.Color hot) =>
        OrdnanceFxSlots.BeaconImpact?.Play(ground, Vec.Up, 1f, hot);

    /// <summary>A dropped sentry has gone live: the activation burst.</summary>
    internal static void SentryOnline(UnityEngine.Vector3 at) =>
        OrdnanceFxSlots.SentryOnline?.Play(at, Vec.Up, 1f, Online);

    /// <summary>A sentry's uptime is up, and it is going for good.</summary>
    internal static void SentryExpired(UnityEngine.Vector3 at) =>
        OrdnanceFxSlots.SentryExpired?.Play(at, Vec.Up, 1f, UnityEngine.Color.white);

    /// <summary>
    /// A fixed cyan tint for the online burst. The expiry burst stays white.
    /// </summary>
    private static readonly UnityEngine.Color Online = new(0.35f, 0.85f, 1f, 1f);
}

/// <summary>
/// Where ordnance finds its effect slots, looked up by id in the shared slot set.
/// </summary>
internal static class OrdnanceFxSlots
{
    /// <summary>
    /// Each slot stays unset until Load runs. Callers reach them through ?., so an unfound id only
    /// silences that effect.
    /// </summary>
    internal static FxHandle Pillar, Ribbon, PodFall, PodGravel, PodLand, PodGlow, PodVent,
        PodLeave, ServoSparks, ShellUnfold, TurretRise, BeaconImpact, HandPulse,
        SentryOnline, SentryExpired;

    /// <summary>Every slot the shared set declared.</summary>
    internal static FxSlots Set = FxSlots.Empty;

    internal static void Load()
    {
        var set = FxSlots.Load("EvtaNix.ForgeOrdnance", "OrdnanceFx",
            "Vfx/forge-ordnance-fx.bundle", "Vfx/fx-slots.forge");
        // Set is replaced whole before the lookups, so it always matches the handles found below.
        Set = set;
        Pillar = set.Find("beacon.pillar");
        Ribbon = set.Find("beacon.ribbon");
        PodLeave = set.Find("pod.leave");
        BeaconImpact = set.Find("beacon.impact");
        SentryOnline = set.Find("sentry.online");
        SentryExpired = set.Find("sentry.expired");
        PodFall = set.Find("pod.fall");
        PodGravel = set.Find("pod.gravel");
        PodLand = set.Find("pod.land");
        PodGlow = set.Find("pod.glow");
        PodVent = set.Find("pod.vent");
        ServoSparks = set.Find("mech.servo.sparks");
        ShellUnfold = set.Find("shell.unfold");
        TurretRise = set.Find("turret.rise");
        HandPulse = set.Find("hand.pulse");
    }
}
