using System;
using BepInEx.Unity.IL2CPP.Hook;
using BepInEx.Unity.IL2CPP.Utils;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// The summoning ball item: binds the local throw callback to each throw of
/// its block and announces every spawned ball pickup.
/// </summary>
internal static class BeaconItem
{
    internal const uint BlockId = 65114u;
    internal const string BlockName = "FORGE_ORDNANCE_Beacon";

    private const uint GlowStickId = 114u;

    private static GameData.ItemDataBlock _registered;

    internal static Func<Action<ISyncedItem, Player.PlayerAgent>> ThrowCallback;

    internal static bool Ready { get; private set; }
    internal static string Failure { get; private set; }

    internal static event Action<BeaconSpawn> Spawned;

    /// <summary>Adds the ball's block, a copy of the glow stick block under its own id and name,
    /// once. Runs before the game sets up its items and again when game data is ready, whichever
    /// comes first adds it. A failure is kept in Failure and the call-ins stay off.</summary>
    internal static void Register()
    {
        if (_registered != null) return;
        try
        {
            var block = GameData.GameDataBlockBase<GameData.ItemDataBlock>.GetBlock(BlockId);
            if (block == null)
            {
                var glowStick = GameData.GameDataBlockBase<GameData.ItemDataBlock>.GetBlock(GlowStickId)
                    ?? throw new InvalidOperationException("the game has no glow stick item block " + GlowStickId + " to copy.");
                // A field-for-field copy through the block's own JSON form.
                var options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
                block = System.Text.Json.JsonSerializer.Deserialize<GameData.ItemDataBlock>(
                    System.Text.Json.JsonSerializer.Serialize(glowStick, options), options)
                    ?? throw new InvalidOperationException("the glow stick item block could not be copied.");
                block.persistentID = BlockId;
                block.name = BlockName;
                GameData.GameDataBlockBase<GameData.ItemDataBlock>.AddBlock(block, -1);
            }
            _registered = block;
            Failure = null;
            Ready = true;
        }
        catch (Exception ex)
        {
            Failure = ex.Message;
            Plugin.Logger.ErrorOnce("The summoning ball could not be added to the game's items; call-ins stay off: " + ex);
        }
    }

    /// <summary>Prefix for ItemReplicationManager.ThrowItem: wraps the
    /// caller-supplied callback so the local throw callback runs first.
    /// Non-beacon throws pass through untouched.</summary>
    internal static void CaptureThrow(Player.pItemData data,
                                      ref ItemReplicationManager.delItemCallback callback)
    {
        // Every throw passes through here, so a non-beacon throw must leave the callback as it is.
        if (data.itemID_gearCRC != BlockId) return;
        // The local throw callback is fetched now, at throw time; if nothing is bound, the
        // callback is left unwrapped and only an error is logged once.
        var localCallback = ThrowCallback?.Invoke();
        if (localCallback is null)
        {
            Plugin.Logger.ErrorOnce("A summoning ball throw had no active local call to bind.");
            return;
        }

        // Captured before reassignment so the wrapper can still call the caller's callback after
        // the local one.
        var original = callback;
        callback = new Action<ISyncedItem, Player.PlayerAgent>((item, owner) =>
        {
            // A failure in the local callback is logged and swallowed so the caller's callback
            // still runs.
            try { localCallback(item, owner); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("Identifying a thrown summoning ball failed: " + ex); }
            original?.Invoke(item, owner);
        });
    }

    /// <summary>Postfix for the spawn builder: one of OUR pickups just
    /// became real. Any other item is ignored at the first comparison.</summary>
    internal static void NotifySpawn(pItemSpawnData spawnData, ItemReplicator replicator)
    {
        if (spawnData.itemData.itemID_gearCRC != BlockId) return;
        var item = replicator?.Item;
        // The null check on the replicator comes after the read above only because that read uses
        // null propagation; a collected native item counts as missing.
        if (replicator is null || item == null || item.WasCollected)
        {
            Plugin.Logger.ErrorOnce("A summoning ball spawned without an item instance.");
            return;
        }

        // Zero stands for an owner that could not be resolved to a player.
        ulong owner = 0;
        if (spawnData.owner.TryGetPlayer(out var player) && player != null)
            owner = player.Lookup;

        // The replicator's native identity key is what lets every peer name the same ball.
        var identity = new SNetStructs.pReplicator();
        identity.SetID(replicator.TryCast<IReplicator>()
            ?? throw new InvalidOperationException("The ball has no native replicator identity."));
        var spawn = new BeaconSpawn(item, owner, spawnData.Position, identity.keyPlusOne);
        Spawned?.Invoke(spawn);
    }
}

internal static class BeaconSpawnHook
{
    internal static void OnSpawned(pItemSpawnData spawnData, ItemReplicator replicator)
    {
        // The spawn hook runs inside the game's spawn builder, so any exception stops here instead
        // of escaping into it.
        try { BeaconItem.NotifySpawn(spawnData, replicator); }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("Summoning ball spawn hook failed: " + ex); }
    }
}

/// <summary>Registers the ball's block before ItemSpawnManager.Setup runs.</summary>
[HarmonyLib.HarmonyPatch(typeof(ItemSpawnManager), nameof(ItemSpawnManager.Setup))]
internal static class BeaconBeforeItemSetup
{
    /// <summary>
    /// Registration runs before both setup entry points, so the block exists whichever one the game
    /// calls first.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix() => BeaconItem.Register();
}

/// <summary>Registers the ball's block before the item prefabs are set up.</summary>
[HarmonyLib.HarmonyPatch(typeof(ItemSpawnManager), nameof(ItemSpawnManager.SetupItemPrefabs))]
internal static class BeaconBeforeItemPrefabs
{
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix() => BeaconItem.Register();
}

/// <summary>Hands every thrown item's callback to the ball's throw capture.</summary>
[HarmonyLib.HarmonyPatch(typeof(ItemReplicationManager), nameof(ItemReplicationManager.ThrowItem))]
internal static class BeaconThrowRequest
{
    /// <summary>
    /// Harmony passes the callback by ref so the prefix can replace it before the original method
    /// runs.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(Player.pItemData data,
                               ref ItemReplicationManager.delItemCallback callback)
        => BeaconItem.CaptureThrow(data, ref callback);
}
