using System;
using ForgeAudio;
using ForgeCore;
using ForgeVisual;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The arsenal's three turret looks: their models, sizes, motions, sounds and muzzle flashes. The muzzle flashes are
/// bound in <see cref="ArsenalFxSlots.Load"/>.
/// </summary>
internal static class ArsenalTurrets
{
    internal const string Burst = "Arsenal:turret-burst";
    internal const string Sniper = "Arsenal:turret-sniper";
    internal const string Shotgun = "Arsenal:turret-shotgun";

    /// <summary>
    /// Each look has its own show, because ArsenalFxSlots.Load sets a different muzzle on each.
    /// </summary>
    internal static readonly TurretLookShow BurstShow = Show();
    internal static readonly TurretLookShow SniperShow = Show();
    internal static readonly TurretLookShow ShotgunShow = Show();

    /// <summary>The sound library is looked up when a sound plays.</summary>
    private static TurretLookShow Show() => new()
    {
        Sounds = () => PartSounds.Arsenal, Deploy = ArsenalAudio.Cue.TurretDeploy, Idle = ArsenalAudio.Cue.TurretIdle, Expire = ArsenalAudio.Cue.TurretExpire
    };

    // Each look: its key, model, world scale, burrow base scale and rise, motion and show.
    private static readonly (string Name, string Model, float Scale, float BaseScale, float Rise, TurretMotionSpec Motion, TurretLookShow Show)[] Looks =
    [
        (ArsenalTurrets.Burst, "turret-burst", 1.5f, 3.1f, 2f,
            new TurretMotionSpec { ScanDegrees = 28f, ScanSeconds = 7f, Recoil = 0.012f, Kick = 0.30f, MaxRecoil = 0.03f, RecoilReturn = 18f, BarrelSpin = 1500f },
            BurstShow),
        (ArsenalTurrets.Sniper, "turret-sniper", 1.75f, 2.55f, 2.2f,
            new TurretMotionSpec { ScanDegrees = 14f, ScanSeconds = 10f, Recoil = 0.05f, Kick = 3.5f, MaxRecoil = 0.06f, RecoilReturn = 7f, BarrelRecoil = 0.07f }, SniperShow),
        (ArsenalTurrets.Shotgun, "turret-shotgun", 1.5f, 2.35f, 1.94f,
            new TurretMotionSpec { ScanDegrees = 38f, ScanSeconds = 5f, Recoil = 0.045f, Kick = 5f, MaxRecoil = 0.07f, RecoilReturn = 9f, BarrelRecoil = 0.025f }, ShotgunShow)];

    /// <summary>Registers the looks with their models (called from ArsenalArt.Register).</summary>
    internal static void Register(Func<string, ModelHandle?> model)
    {
        foreach (var look in Looks)
        {
            // Every look burrows with the same 0.8 second turn.
            OrdnanceTurrets.RegisterLook(look.Name, model(look.Model), new TurretLookSpec
            {
                WorldScale = look.Scale,
                Burrow = new BurrowSpec { BaseScale = look.BaseScale, RiseHeight = look.Rise, TurnSeconds = 0.8f },
                Motion = look.Motion
            }, look.Show);
        }
    }
}
