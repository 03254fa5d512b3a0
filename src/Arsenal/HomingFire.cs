using System;
using ForgeCore;
using ForgeVisual;
using Gear;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

// The tracking rifle. `HomingFire` picks a target before the shot goes off; `ArcTrails` draws the bullet
// as a VFX-only arc.
internal static partial class HomingFire
{
    /// <summary>
    /// Tracer flight time is distance over 70 m/s, held between 0.22 s and 0.6 s; a 28 m shot takes
    /// 0.4 s, a 5 m shot is stretched to 0.22 s.
    /// </summary>
    private const float TracerSpeed = 70f, TracerMin = 0.22f, TracerMax = 0.6f;
    private static Enemies.EnemyAgent _locked;             // what the shooter was aiming at, for everyone else
    private static uint _seed;
    private static TrailStyle _style;

    // Choose the quarry before the shot leaves; once the shot is done, resolve it and reset the lock.
    internal static void Subscribe()
    {
        GameHooks.Fire.BulletWeapon.Before(weapon =>
        {
            // A failed lock must not leave the tag flag set, or the next ordinary shot would be
            // treated as homing.
            try { Lock(weapon); }
            catch (Exception ex) { WithheldBullet.Homing = false; _locked = null; Plugin.Logger.ErrorOnce("Tracking rifle lock failed: " + ex); }
        });
        GameHooks.Fire.BulletWeapon.After((weapon, hit) =>
        {
            try { Resolve(weapon); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("Tracking rifle hit failed: " + ex); }
            finally { WithheldBullet.Homing = false; _locked = null; }
        });
    }

    // Lock the quarry before the shot leaves — but only for the local player firing from the special-weapon slot.
    private static void Lock(BulletWeapon weapon)
    {
        // Reset first so every early return below leaves an ordinary shot.
        WithheldBullet.Homing = false;
        _locked = null;
        var spec = HeavyWeapons.ActiveHoming;
        var owner = weapon.Owner;
        if (spec == null || owner == null || owner != ForgeCore.Players.Local || weapon.ItemDataBlock?.inventorySlot != Player.InventorySlot.GearSpecial) return;
        var eye = owner.FPSCamera.transform;
        _locked = ArsenalCombat.PickAimed(owner, eye.position, eye.forward, spec.Angle, spec.Range);
        // The tag flag is raised only when a target was actually found.
        WithheldBullet.Homing = _locked != null;
    }

    // A shot from another player: the host checks and relays it, and every peer but the shooter draws it.
    internal static void OnShot(ulong sender, HomingShot shot)
    {
        var origin = new Vector3(shot.OX, shot.OY, shot.OZ); var quarry = new Vector3(shot.TX, shot.TY, shot.TZ);
        // Summing the six coordinates makes a single finiteness test catch any NaN or infinity;
        // shots longer than 150 m are dropped too.
        if (!(float.IsFinite(origin.x + origin.y + origin.z + quarry.x + quarry.y + quarry.z)
            && ForgeCore.Vec.SqrLength(quarry - origin) <= HomingShot.MaxReach * HomingShot.MaxReach)) return;
        if (ForgeCore.Session.IsHost)
        {
            // The host relays only shots the sender claims for itself and only from a known
            // player, so one peer cannot speak for another.
            if (sender != shot.Shooter || !OrdnanceNetwork.Channel.IsPlayer(sender)) return;
            ArsenalNetwork.Homing.Broadcast(shot);
        }
        else if (!OrdnanceNetwork.Channel.FromHost(sender)) return;
        // The shooter skips its own relayed shot.
        if (shot.Shooter == SNetwork.SNet.LocalPlayer?.Lookup) return;
        Show(shot);
    }

    // The bullet, drawn as a swept ribbon that arcs out from the muzzle on its way to the target. The arc is
    // VFX only.
    private static void Show(in HomingShot shot)
    {
        ArsenalAudio.PlayShot("weapon.homing_fire", new Vector3(shot.OX, shot.OY, shot.OZ), shot.Shooter == SNetwork.SNet.LocalPlayer?.Lookup);
        var art = ArsenalArt.Sheets;
        // Built once and shared by every tracer; the glow sheet is read at that moment, so a sheet
        // that loads later is not picked up.
        _style ??= new TrailStyle
        {
            RibbonPoints = 22, RibbonStep = 0.012f, RibbonWidth = 0.13f,
            RibbonHead = new Color(0.55f, 0.95f, 1f, 1f), RibbonTail = new Color(0.2f, 0.6f, 1f, 0f), RibbonBlend = FxBlend.Add,
            Glow = art?.Glow, GlowSize = 0.55f, GlowColour = new Color(0.5f, 0.9f, 1f, 0.9f), HeadBack = 0f, Flicker = 0.2f
        };
        ArcTrails.Start(new Vector3(shot.OX, shot.OY, shot.OZ), new Vector3(shot.TX, shot.TY, shot.TZ), shot.Seed, _style, TracerSpeed, TracerMin, TracerMax);
    }

    // The world reset — the tag flag and the lock both have to be back to neutral, or the next ordinary
    // shot would take on a quarry.
    internal static void Clear() { WithheldBullet.Homing = false; _locked = null; ArcTrails.Clear(); }
    private static readonly ForgeCore.Combat.Shot Shot = new();        // reused
}
