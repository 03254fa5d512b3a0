/*
 * Each method turns one suit event into a particle effect played through Fx. Most take their
 * effect from a FramesFxSlots slot and play nothing when that slot is null. Ground effects start
 * 0.1 above the point given and face up. Trails are held by the caller in a ref field: the first
 * call rents one, later calls move it, and TrailEnd ends it and clears the field.
 */
using ForgeCore;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using ForgeVisual;
using static ForgeCore.Vec;

namespace ForgeOrdnance.Frames;

/// <summary>An exosuit's particle effects – kicks, landings, charge trails, shields, rockets – played through
/// ForgeVisual, so callers say only what happened and where.</summary>
internal static class FrameFx
{
    /// <summary>The rocket's exhaust ribbon.</summary>
    private static readonly TrailStyle RocketStyle = new()
    {
        RibbonPoints = 28,
        RibbonStep = 0.02f,
        RibbonWidth = 0.18f,
        RibbonTaper = 0.06f,
        RibbonHead = new Color(1f, 0.82f, 0.5f, 0.95f),
        RibbonTail = new Color(1f, 0.4f, 0.12f, 0f),
        RibbonBlend = FxBlend.Additive,
    };

    internal static void Kick(Vector3 ground, Color glow)
    {
        // The glow tints the effect. NaN fills the position where Pulse passes a diameter and
        // Explosion passes 8.
        if (FramesFxSlots.Kick is { } kick) Fx.Play(kick, ground + Up * 0.1f, Up, float.NaN, glow);
    }

    internal static void Landing(Vector3 ground, Color glow)
    {
        if (FramesFxSlots.Landing is { } landing) Fx.Play(landing, ground + Up * 0.1f, Up, float.NaN, glow);
    }

    internal static void Siege(Vector3 ground, Color glow)
    {
        if (FramesFxSlots.Siege is { } siege) Fx.Play(siege, ground + Up * 0.1f, Up, float.NaN, glow);
    }

    /// <summary>The charge's ribbon, in the suit's glow.</summary>
    internal static ForgeVisual.TrailStyle ChargeStyle(Color glow) => new()
    {
        RibbonPoints = 20,
        RibbonStep = 0.02f,
        RibbonWidth = 0.45f,
        RibbonTaper = 0.04f,
        RibbonHead = new Color(glow.r, glow.g, glow.b, 0.9f),
        RibbonTail = new Color(glow.r, glow.g, glow.b, 0f),
        RibbonBlend = FxBlend.Additive,
    };

    /// <summary>Keeps the charge's light at its owner's back; nothing in first person.</summary>
    internal static void ChargeTrail(ref Trail? trail, TrailStyle style, Vector3 back, bool firstPerson)
    {
        // Returns before renting, so in first person an existing trail is neither moved nor ended.
        if (firstPerson) return;
        // A trail is rented only while the field is null. Every later call just moves it to the
        // new back point.
        trail ??= Trails.Rent(back, style);
        trail?.Move(back);
    }

    internal static void TrailEnd(ref Trail? trail)
    {
        trail?.End();
        // Clearing the field makes the next ChargeTrail or RocketTrail call rent a fresh trail
        // rather than move an ended one. A null field is a no-op.
        trail = null;
    }

    internal static void RocketTrail(ref Trail? trail, Vector3 at)
    {
        trail ??= Trails.Rent(at, RocketStyle);
        trail?.Move(at);
    }

    internal static void ChargeDust(Vector3 feet)
    {
        if (FramesFxSlots.ChargeDust is { } dust) Fx.Play(dust, feet + Up * 0.1f, Up);
    }

    /// <summary>The ram impact, sprayed back against the direction of travel.</summary>
    internal static void Bash(Vector3 at, Vector3 forward, Color glow)
    {
        if (FramesFxSlots.Ram is { } bash) Fx.Play(bash, at, -forward, float.NaN, glow);
    }

    internal static void Pulse(Vector3 feet, float radius, Color glow)
    {
        // Doubled to a diameter: a radius of 3 is played at size 6.
        if (FramesFxSlots.Pulse is { } pulse) Fx.Play(pulse, feet + Up * 0.1f, Up, radius * 2f, glow);
    }

    internal static void Barrier(bool hit, Vector3 chest, Color glow)
    {
        // A hit plays ShieldHit; anything else plays ShieldBreak.
        if ((hit ? FramesFxSlots.ShieldHit : FramesFxSlots.ShieldBreak) is { } effect) Fx.Play(effect, chest, Up, float.NaN, glow);
    }

    internal static void Backblast(Vector3 at, Vector3 backward)
    {
        // A zero bearing is no bearing: Fx would be handed a zero direction.
        if (backward.SqrLength() < 1e-6f) return;
        if (FramesFxSlots.Backblast is { } blast) Fx.Play(blast, at, backward);
    }

    internal static void Explosion(Vector3 feet)
    {
        // Raised 1.1 above the feet, at size 8 and untinted.
        if (FramesFxSlots.Explosion is { } explosion) Fx.Play(explosion, feet + Up * 1.1f, Up, 8f, Color.white);
    }

    internal static void Wreck(int key, Vector3 feet, bool flame, bool smoke)
    {
        var at = feet + Up * 1f;
        // The flame is held under the given key rather than played once, both 1 unit above the
        // feet. The smoke sits 0.4 higher, at 1.4.
        if (flame && FramesFxSlots.Wreck is { } wreck) Fx.Hold(wreck, key, at, Up, float.NaN, Color.white);
        if (smoke && FramesFxSlots.WreckSmoke is { } smokeSlot) Fx.Play(smokeSlot, at + Up * 0.4f, Up);
    }

    /// <summary>A puff out of the plate, outward; nothing for a zero direction.</summary>
    internal static void Eject(Vector3 plate, Vector3 outward)
    {
        if (outward.SqrLength() < 1e-6f) return;
        if (FramesFxSlots.Eject is { } eject) Fx.Play(eject, plate, outward);
    }

    internal static void Vent(Vector3 at, Vector3 direction)
    {
        // Normalized here, so callers may pass a direction of any length.
        if (FramesFxSlots.Vent is { } vent) Fx.Play(vent, at, direction.normalized);
    }

    internal static void Heat(Vector3 shoulder)
    {
        if (FramesFxSlots.Heat is { } heat) Fx.Play(heat, shoulder, Up);
    }

    internal static void Tracer(Vector3 from, Vector3 to)
    {
        Fx.Tracer(from, to);
    }

    private static FxHandle? _explosion;

    internal static void RocketExplosion(Vector3 point)
    {
        // Looked up on first use and cached. While the lookup finds nothing, ??= tries again on
        // each call and nothing plays.
        _explosion ??= Fx.Find("Game:FX_Tripmine");
        if (_explosion != null) Fx.Play(_explosion, point, Up);
    }
}
