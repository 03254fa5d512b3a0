/*
 * Hooks the local pilot's shooting. PilotBullet scales a bullet hit's damage by the suit gun's
 * multiplier, reports the hit point, then puts the damage back afterwards. PilotGunSwap turns a
 * fresh Ability1 press, with the special slot already wielded, into MechGun.ToggleKey.
 * SiegeFireRate runs MechGun.AfterShot after each PostFireCheck while piloting.
 */
using System;
using HarmonyLib;
using ForgeCore;

namespace ForgeOrdnance.Frames;

internal static class PilotBullet
{
    internal static void Subscribe()
    {
        GameHooks.BulletHit.Around(call => Prefix(call.Data), (call, original, _) => Restore(call.Data, original),
            (call, original, _) => Restore(call.Data, original));
    }

    /// <summary>
    /// Returns the damage before scaling, or 0 when nothing was changed; 0 works as the marker
    /// because 0 scaled stays 0.
    /// </summary>
    private static float Prefix(Weapon.WeaponHitData weaponRayData)
    {
        var original = 0f;
        if (LocalPilot.Unit == null || weaponRayData == null) return original;
        try
        {
            var owner = weaponRayData.owner;
            if (owner == null || !owner.IsLocallyOwned) return original;
            var multiplier = MechGun.DamageMultiplier(owner.Inventory?.WieldedItem);
            if (multiplier != 1f)
            {
                original = weaponRayData.damage;
                weaponRayData.damage *= multiplier;
            }
            // Every local shot's hit point reaches LocalPilot, whether or not it was scaled.
            LocalPilot.Shot(weaponRayData.rayHit.point);
        }
        catch (Exception error) { Plugin.Logger.ErrorOnce("Exosuit bullet hook failed: " + error); }
        return original;
    }

    /// <summary>
    /// Runs from both follow-up callbacks of the hook, so the scaled value doesn't stay on the hit
    /// data.
    /// </summary>
    private static void Restore(Weapon.WeaponHitData weaponRayData, float original)
    {
        if (original > 0f && weaponRayData != null)
            weaponRayData.damage = original;
    }
}

internal static class PilotGunSwap
{
    internal static void Prefix(PlayerInventoryLocal __instance, InputAction action, Player.InventorySlot slot)
    {
        if (action != InputAction.Ability1 || slot != Player.InventorySlot.GearSpecial
            || LocalPilot.Unit == null) return;
        try
        {
            // Only a press made this frame, with the special slot already wielded, toggles; a
            // press that first wields the slot is left to the game.
            if (__instance.WieldedSlot != Player.InventorySlot.GearSpecial
                || InputMapper.GetButtonDown == null
                || !InputMapper.GetButtonDown.Invoke(action, eFocusState.FPS)) return;
            MechGun.ToggleKey(UnityEngine.Time.time);
        }
        catch (Exception error) { Plugin.Logger.ErrorOnce("Exosuit gun swap hook failed: " + error); }
    }
}

[HarmonyPatch(typeof(Gear.BulletWeaponArchetype), nameof(Gear.BulletWeaponArchetype.PostFireCheck))]
internal static class SiegeFireRate
{
    [HarmonyPostfix]
    private static void Postfix(Gear.BulletWeaponArchetype __instance)
    {
        if (LocalPilot.Unit == null || __instance == null) return;
        try { MechGun.AfterShot(__instance); }
        catch (Exception error) { Plugin.Logger.ErrorOnce("Exosuit siege fire-rate hook failed: " + error); }
    }
}
