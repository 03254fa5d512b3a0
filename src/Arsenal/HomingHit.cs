using Gear;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

// The shooter's half of the tracking rifle: the locked quarry takes the withheld bullet, the shot goes to the
// host to be relayed, and the tracer is drawn here at once.
internal static partial class HomingFire
{
    private static void Resolve(BulletWeapon weapon)
    {
        var quarry = _locked;
        // Only a shot that locked withheld its bullet; an ordinary shot was already applied by the game.
        if (!WithheldBullet.Homing || quarry == null || quarry.WasCollected || !quarry.Alive) return;
        var owner = weapon.Owner;
        var eye = owner.FPSCamera.transform.position;
        var origin = ForgeCore.Combat.ShownMuzzle(weapon, eye);
        var at = ForgeCore.Enemies.AimPoint(quarry);
        var toward = (at - eye).normalized;
        ForgeCore.Combat.BulletDamage(quarry.Damage, weapon.ArchetypeData?.Damage ?? 0f, owner, at, toward, -toward);
        var shot = new HomingShot
        {
            Shooter = SNetwork.SNet.LocalPlayer.Lookup,
            OX = origin.x, OY = origin.y, OZ = origin.z,
            TX = at.x, TY = at.y, TZ = at.z,
            Seed = ++_seed,
        };
        // The host has no one to ask and relays its own shot; a client's goes through the host.
        if (ForgeCore.Session.IsHost) ArsenalNetwork.Homing.Broadcast(shot);
        else ArsenalNetwork.Homing.ToHost(shot);
        Show(shot);
    }
}
