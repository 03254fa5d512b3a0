#nullable disable
using ForgeCore;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The strike and device effect slots, looked up once by <see cref="Load"/>. A slot that is missing stays null, and
/// its plays are skipped.
/// </summary>
internal static class ArsenalFxSlots
{
    /// <summary>
    /// Slots that Load leaves null are skipped by Play, so every caller must go through these
    /// helpers or check for null itself.
    /// </summary>
    internal static FxHandle BigBlast, SmallBlast, GasBurst, StasisPulse, StrafeHit;
    internal static FxHandle ShellTrail, HunterTrail;
    // The persistent areas' slots.
    internal static FxHandle GasCloud, StasisField, FireZone, BeamBody, SlowAura, Floodlight, ScannerSweep, FoamSpray;
    internal static FxHandle MineBlast, MineRise, FoamRise, MineArm, MineScatter;
    internal static FxHandle RocketMuzzle, RocketBackblast, RocketBlast, GrenadeMuzzle, AmrMuzzle, MgMuzzle;
    internal static FxHandle Cluster, Incendiary;
    internal static FxHandle BeamCharge, BeamBurn, StrikeReturn;

    /// <summary>A one-shot effect at a point, aimed along a direction.</summary>
    internal static void Play(FxHandle fx, Vector3 at, Vector3 direction)
    {
        // A missing slot skips the play instead of throwing.
        if (fx != null) Fx.Play(fx, at, direction);
    }

    /// <summary>A one-shot effect at a point, aimed along a direction, at a given size.</summary>
    internal static void Play(FxHandle fx, Vector3 at, Vector3 direction, float size)
    {
        if (fx != null) Fx.Play(fx, at, direction, size, Color.white);
    }

    /// <summary>The kind's persistent-area slot.</summary>
    internal static FxHandle AreaOf(StrikeKind kind) => kind switch
    {
        StrikeKind.Gas => GasCloud,
        StrikeKind.Stasis => StasisField,
        _ => FireZone
    };

    /// <summary>
    /// A persistent area's field. A point the centre can see stands on the ground; any other point is lifted far above.
    /// </summary>
    internal static FxField FieldOf(StrikeKind kind, Vector3 centre, float radius)
    {
        // Kinds that are not gas or stasis all use the fire slot.
        var slot = AreaOf(kind);
        if (slot == null) return null;
        // A point blocked from the centre is raised 100 above, out of view, so the area does not
        // show through walls. The line of sight is tested one unit above the point.
        var field = Fx.Field(slot, centre, Vec.Up, radius, point => Level.HasSight(centre, point + Vec.Up) ? Strikes.Ground(point) : point + Vec.Up * 100f);
        // Gas and fire grow in over a moment; other fields appear at once.
        field.GrowSeconds = kind switch { StrikeKind.Gas => 1.5f, StrikeKind.Incendiary => 0.9f, _ => 0f };
        return field;
    }

    /// <summary>This frame's beam body between two points.</summary>
    internal static void LineBeam(int key, Vector3 from, Vector3 to)
    {
        // Drawn per frame under its key, so a caller must call again each frame to keep the beam.
        if (BeamBody != null) Fx.Line(BeamBody, key, from, to, true, Color.white);
    }

    /// <summary>Binds the slots.</summary>
    internal static void Load()
    {
        var slots = OrdnanceFxSlots.Set;
        // The heavy blast slots load before the lookups below.
        HeavyBlast.Load();
        ShellTrail = slots.Find("strike.shell");
        HunterTrail = slots.Find("strike.hunter");
        GasCloud = slots.Find("strike.gas.cloud");
        StasisField = slots.Find("strike.stasis.field");
        FireZone = slots.Find("strike.fire");
        BeamBody = slots.Find("strike.beam");
        SlowAura = slots.Find("strike.stasis.slow");
        Floodlight = slots.Find("light.tower");
        ScannerSweep = slots.Find("scan.sweep");
        FoamSpray = slots.Find("foam.spray");
        MineBlast = slots.Find("mine.blast");
        MineRise = slots.Find("mine.rise");
        FoamRise = slots.Find("foam.rise");
        MineArm = slots.Find("mine.arm");
        MineScatter = slots.Find("mine.scatter");
        RocketMuzzle = slots.Find("rocket.muzzle");
        RocketBackblast = slots.Find("rocket.backblast");
        RocketBlast = slots.Find("rocket.blast");
        GrenadeMuzzle = slots.Find("heavy.gl.muzzle");
        AmrMuzzle = slots.Find("heavy.amr.muzzle");
        MgMuzzle = slots.Find("heavy.mg.muzzle");
        Cluster = slots.Find("strike.cluster");
        Incendiary = slots.Find("strike.incendiary");
        BeamCharge = slots.Find("strike.beam.charge");
        BeamBurn = slots.Find("strike.beam.burn");
        StrikeReturn = slots.Find("strike.return");
        // The turret looks keep their muzzle slots on the shared show objects, so they must exist
        // before this runs; they are static fields, set when the class loads.
        ArsenalTurrets.BurstShow.Muzzle = slots.Find("turret.rapid.muzzle");
        ArsenalTurrets.SniperShow.Muzzle = slots.Find("turret.sniper.muzzle");
        ArsenalTurrets.ShotgunShow.Muzzle = slots.Find("turret.shotgun.muzzle");
        BigBlast = slots.Find("strike.big");
        SmallBlast = slots.Find("strike.small");
        GasBurst = slots.Find("strike.gas.burst");
        StasisPulse = slots.Find("strike.stasis.pulse");
        StrafeHit = slots.Find("strike.strafe");
    }
}
