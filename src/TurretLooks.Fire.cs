using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// The firing side of the turret looks: each shot kicks the model and flashes its muzzle, and on
/// the host the model lays on the sentry's detected target.
/// </summary>
internal static partial class TurretLooks
{
    /// <summary>
    /// A sentry fired. If it wears a look, the head recoils (capped at MaxRecoil), the holder tips
    /// up by Kick degrees, the barrel slides back and spins up, and the look's muzzle effect plays
    /// at the model's barrel tip. Draw decays all of it again.
    /// </summary>
    internal static void Fired(SentryGunInstance_Firing_Bullets firing)
    {
        if (firing == null || firing.WasCollected) return;
        foreach (var look in Looks)
        {
            if (look.Firing == null || look.Firing.WasCollected || look.Firing.Pointer != firing.Pointer) continue;
            var motion = look.Motion;
            look.Recoil = Mathf.Min(look.Recoil + motion.Recoil, motion.MaxRecoil);
            look.Tip += motion.Kick;
            look.BarrelSlide = motion.BarrelRecoil;
            look.SpinSpeed = motion.BarrelSpin;
            var muzzle = look.Show?.Muzzle;
            if (muzzle != null && !Gone(look.ModelMuzzle) && !Gone(look.NativeMuzzle))
                Fx.Play(muzzle, look.ModelMuzzle.position, look.NativeMuzzle.forward);
            return;
        }
    }

    /// <summary>
    /// The host's aim: the point the sentry's detection is aiming at, or null while it holds no
    /// target.
    /// </summary>
    private static Vector3? AimPoint(Look look)
    {
        var detection = look.Detection;
        var aim = detection != null && !detection.WasCollected && detection.HasTarget ? detection.TargetAimTrans : null;
        return Gone(aim) ? null : aim!.position;
    }

    /// <summary>
    /// Whether a renderer belongs to an Ordnance look: some transform between it and the
    /// sentry's root is a look's spawned model.
    /// </summary>
    private static bool Ours(Renderer renderer, nint root)
    {
        for (var t = renderer.transform; t != null && t.Pointer != root; t = t.parent)
            if (t.name == "ForgeOrdnance.TurretLook") return true;
        return false;
    }
}
