using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeOrdnance.Frames;

/// <summary>
/// The heavy item the local pilot of a carrying suit holds: the special key takes it into the hands
/// or stows it on the back, and leaving the suit puts it back in the hands.
/// </summary>
internal static class CarrySlot
{
    /// <summary>How long a wield asked of the game may take before it counts as done.</summary>
    private const float WieldSeconds = 1f;

    private static InventorySlot _asked;
    private static float _askedUntil;
    /// <summary>What the hands held before the item was taken, for stowing it again.</summary>
    private static InventorySlot _before = InventorySlot.GearSpecial;

    /// <summary>A wield asked of the game that has not shown yet.</summary>
    internal static bool Pending { get; private set; }

    /// <summary>Null without a heavy item; true while it is in the hands, false while it is stowed.</summary>
    internal static bool? InHands { get; private set; }

    internal static void Settle(float now)
    {
        if (!Pending) return;
        var inventory = Players.Local?.Inventory;
        if (now >= _askedUntil || inventory != null && inventory.WieldedSlot == _asked) Pending = false;
    }

    internal static void Track(PlayerAgent agent)
    {
        var inventory = agent.Inventory;
        if (inventory == null || !Carries(agent))
        {
            InHands = null;
            return;
        }
        var wielded = inventory.WieldedSlot;
        if (wielded != InventorySlot.InLevelCarry) _before = wielded;
        InHands = wielded == InventorySlot.InLevelCarry;
    }

    internal static void Toggle(PlayerAgent agent, float now)
    {
        if (Pending || InHands is not { } inHands) return;
        Wield(agent, inHands ? _before : InventorySlot.InLevelCarry, now);
    }

    /// <summary>A stowed item goes back into the hands, since on foot it cannot be carried stowed.</summary>
    internal static void GiveBack()
    {
        var agent = Players.Local;
        if (InHands == false && agent != null && !agent.WasCollected) Wield(agent, InventorySlot.InLevelCarry, Time.time);
        InHands = null;
    }

    private static void Wield(PlayerAgent agent, InventorySlot slot, float now)
    {
        agent.Sync.WantsToWieldSlot(slot, false);
        _asked = slot;
        _askedUntil = now + WieldSeconds;
        Pending = true;
    }

    private static bool Carries(PlayerAgent agent) =>
        agent.Owner != null && PlayerBackpackManager.TryGetBackpack(agent.Owner, out var bag) && bag != null
        && bag.TryGetBackpackItem(InventorySlot.InLevelCarry, out var item) && item != null && item.IsLoaded;
}
