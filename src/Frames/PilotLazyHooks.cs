/*
 * Registers the pilot's game changes lazily under this plugin's ID. Walk, jump, stamina, flinch
 * and heavy-carry speed defer to LocalPilot only while a unit is piloted. The wield check gets the
 * gun-swap prefix, reloads take PilotReload's factor, and carry blocking and held-item display
 * defer to PilotCarry.
 */
using HarmonyLib;
using ForgeCore;
using Patches = ForgeCore.Patches;

namespace ForgeOrdnance.Frames;

internal static class PilotLazyHooks
{
    internal static readonly LazyPatches Hooks = Patches.Lazy("EvtaNix.ForgeOrdnance", harmony =>
    {
        PlayerStats.Walk((owner, velocity) => LocalPilot.Unit == null ? velocity : LocalPilot.Velocity(owner, velocity));
        PlayerStats.CarryUnslowed(() => LocalPilot.Unit != null && LocalPilot.CarriesHeavy);
        PlayerStats.Jump(owner => LocalPilot.Unit == null ? 1f : LocalPilot.JumpSpeed(owner));
        PlayerStats.NoStamina(LocalPilot.NoStamina);
        PlayerStats.NoFlinch(() => LocalPilot.Unit != null);
        harmony.Patch(
            AccessTools.Method(typeof(PlayerInventoryLocal), nameof(PlayerInventoryLocal.CheckAndWield)),
            prefix: new HarmonyMethod(typeof(PilotGunSwap), nameof(PilotGunSwap.Prefix)));
        ForgeCore.Gear.LeaseReload("EvtaNix.ForgeOrdnance", PilotReload.Factor);
        GameHooks.WieldedSlotBlocked.Release(PilotCarry.Releases);
        GameHooks.LocalItemHeld.Hide(PilotCarry.OnBack);
    });
}
