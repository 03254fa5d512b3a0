/*
 * Lifts carry rules for a piloting local player. Releases lets a blocked wield through on the
 * local inventory when FrameRules allows it. OnBack hides the in-level carry item while a heavy
 * load rides on the back and another slot is wielded.
 */
namespace ForgeOrdnance.Frames;

/// <summary>Game behaviour a piloted frame changes.</summary>
internal static class PilotCarry
{
    internal static bool Releases(PlayerInventoryBase inventory)
    {
        if (!LocalPilot.Piloting) return false;
        var localInventory = ForgeCore.Players.Local?.Inventory;
        return FrameRules.CarryBlockReleased(localInventory != null && localInventory.Pointer == inventory.Pointer,
            true, LocalPilot.CarriesHeavy);
    }

    internal static bool OnBack(Player.InventorySlot slot)
    {
        if (slot != Player.InventorySlot.InLevelCarry || !LocalPilot.Piloting
            || !LocalPilot.CarriesHeavy) return false;
        var localInventory = ForgeCore.Players.Local?.Inventory;
        return localInventory != null && localInventory.WieldedSlot != Player.InventorySlot.InLevelCarry;
    }
}
