using System;
using Gear;
using LevelGeneration;

namespace ForgeOrdnance;

/// <summary>Check for resource packs placed in the level with no ammo left.</summary>
internal static class EmptyPackGuard
{
    /// <summary>Reports when a resource pack is placed in the level with nothing in it
    /// (status placed in level with ammo 0); other pickups are ignored.</summary>
    internal static void Changed(LG_PickupItem_Sync item, pPickupItemState state,
        pPickupItemState before, bool recall)
    {
        try
        {
            // Only a placement with no ammo left counts; a positive amount returns at once.
            if (state.status != ePickupItemStatus.PlacedInLevel || state.custom.ammo > 0f) return;
            // Other pickups also pass through here; only those holding a resource pack are
            // checked.
            if (item.gameObject.GetComponentInChildren<ResourcePackPickup>(true) == null) return;

            // Logged once only, so a long session does not fill the log.
            Plugin.Logger.ErrorOnce(
                $"A resource pack was put in the level with {state.custom.ammo} ammo points " +
                $"(before: {before.status} with {before.custom.ammo}; " +
                $"recall {recall}) at {ForgeCore.Log.Pos(state.placement.position)}.");
        }
        catch (Exception ex) { Plugin.Logger.ErrorOnce($"Checking a placed resource pack failed: {ex}"); }
    }
}
