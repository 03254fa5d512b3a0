using System;
using System.Text.Json;
using ForgeCore;
using GameData;
using LevelGeneration;
using Player;
using UnityEngine;
using AIGraph;

namespace ForgeOrdnance;

/// <summary>
/// Item delivery: pickups placed at the landing site, in a drop pod or directly.
/// </summary>
/// <remarks>
/// Landing site and contents are fixed before the delay runs. In a pod each
/// pickup is held at its bay until the pod opens. A failed placement leaves
/// whatever did spawn as a normal pickup and logs the call; in a pod it also
/// reports the failure.
/// </remarks>
internal sealed class ItemPayload : IOrdnancePayload, IOrdnancePayloadParser
{
    /// <summary>
    /// Type name passed to the prefab lookup and matched by the payload registry.
    /// </summary>
    internal const string TypeName = "Item";
    private const float ReadBackSeconds = 0.5f;

    public object Parse(JsonElement payload)
    {
        // Unknown ids are never allowed to leak past validation.
        return new ItemParameters(ItemList.Parse(payload, Resolve));
    }

    /// <summary>
    /// Resolves one entry by id when given, else by name; null marks the entry as unknown.
    /// </summary>
    private static uint? Resolve(uint? id, string name)
    {
        ItemDataBlock? block = id.HasValue
            ? GameDataBlockBase<ItemDataBlock>.GetBlock(id.Value)
            : GameDataBlockBase<ItemDataBlock>.GetBlock(name);
        if (block is null || block.WasCollected)
        {
            return null;
        }

        // Only the persistent id of a live block reaches the replicated prefab lookup.
        return PayloadReader.ReplicatedPrefabId(block.persistentID, TypeName);
    }

    public bool HasOwnArrival => true;

    public bool SupportsDirect => true;

    public void OnArrived(OrdnancePresentation presentation) => Deliveries.StartPod(presentation);

    public void Execute(OrdnanceExecution execution)
    {
        var parameters = (ItemParameters)execution.Parameters;
        // Expansion yields one id per pickup and a matching ratio per index, so ids and ratios
        // always have the same length.
        uint[] ids = ItemList.Expand(parameters.Items, out float[] ratios);
        foreach (uint id in ids)
        {
            // Checked before anything is scheduled, so a call with any non-pickup item fails whole
            // instead of landing half a pod.
            if (!ItemSpawnManager.ItemHasMode(id, ItemMode.Pickup))
            {
                throw new InvalidOperationException("Item " + id + " has no pickup prefab.");
            }
        }

        // Everything the delayed placement needs is copied out now, so the landing site and
        // contents stay fixed while the delay runs.
        AIG_CourseNode node = execution.CourseNode;
        Vector3 landing = execution.Position;
        Quaternion podRotation = DeliveryTiming.PodRotation(execution.Rotation.eulerAngles.y);
        ulong thrower = execution.SummonerLookup;
        uint throwId = execution.ThrowId;
        bool inPod = ArrivalPlan.HasVehicle(execution.Arrival);
        // Contents appear 1.5 seconds after the arrival plan's own timing for the contents.
        Deliveries.HostAfter(ArrivalPlan.ContentsAfter(execution.Arrival, 1.5f), () =>
        {
            try
            {
                Place(ids, ratios, node, landing, podRotation, thrower, throwId, inPod);
            }
            catch (Exception exception)
            {
                // A throw already in the failing placement may log here once; the pickups that
                // spawned stay in the level.
                Plugin.Logger.ErrorOnce("Drop pod of throw " + throwId
                    + " could not finish placing its pickups; any pickups already"
                    + " spawned remain available: " + exception);
                Deliveries.ReportFailure(thrower, throwId);
            }
        });
    }

    /// <summary>
    /// Spawns every requested pickup, places it through the game's pickup state
    /// and schedules a read-back of each one.
    /// </summary>
    private static void Place(uint[] ids, float[] ratios, AIG_CourseNode node,
        Vector3 landing, Quaternion podRotation, ulong thrower, uint throwId,
        bool inPod)
    {
        // The course node was captured before the delay and may have been collected since.
        if (node is null || node.WasCollected)
        {
            throw new InvalidOperationException("The landing course node is gone.");
        }

        // Placement acts as the local host player, so there must be one.
        SNetwork.SNet_Player local = SNetwork.SNet.LocalPlayer
            ?? throw new InvalidOperationException("The host has no local network player.");

        ItemInLevel?[] items = new ItemInLevel?[ids.Length];
        int missing = 0;
        for (int index = 0; index < ids.Length; index++)
        {
            ItemDataBlock block = GameDataBlockBase<ItemDataBlock>.GetBlock(ids[index])
                ?? throw new InvalidOperationException("Item data block " + ids[index] + " is gone.");

            (UnityEngine.Vector3 position, Quaternion rotation) = PodPacking.Pose(
                ids[index], landing, podRotation, index, inPod);

            pItemData_Custom custom = new()
            {
                ammo = Ammo(block, ratios[index])
            };

            ItemReplicator? replicator = Items.Spawn(ids[index], block.inventorySlot,
                custom, ItemMode.Pickup, position, rotation, node,
                out ItemSpawnRefusal refusal);
            // Only this refusal aborts the whole call; other refusals leave a null slot that is
            // counted as lost below.
            if (refusal == ItemSpawnRefusal.ItemReplicationNotReady)
            {
                throw new InvalidOperationException("The game has not finished building its item prefabs or item replication is not ready.");
            }

            ItemInLevel? item = replicator?.Item?.TryCast<ItemInLevel>();
            // Null entries are kept so the array keeps one slot per bay.
            items[index] = item;
            if (item == null)
            {
                continue;
            }
            // Set before holding and placing so the pickup belongs to the landing node.
            item.CourseNode = node;
            if (inPod)
            {
                // Held at its bay until the pod opens, so it cannot be taken early.
                SupplyHold.Hold(item.gameObject, thrower, throwId);
            }

            LG_PickupItem_Sync? sync = item.GetSyncComponent()?.TryCast<LG_PickupItem_Sync>();
            if (sync == null || sync.WasCollected)
            {
                Plugin.Logger.ErrorOnce("Drop pod of throw " + throwId + ": pickup " + ids[index] + " has no pickup state to place.");
                // A spawned item without a pickup state still exists but was not placed, so it
                // counts as missing rather than lost.
                missing++;
                continue;
            }

            // Placed through the game's own pickup state, which replicates to clients.
            sync.AttemptPickupInteraction(ePickupItemInteractionType.Place, local, custom,
                position, rotation, node, false, true);

            // Checked once after a short delay rather than inline.
            int bay = index + 1;
            // Copied into locals so each scheduled read-back sees its own bay and id, not the
            // loop's last values.
            uint itemId = ids[index];
            Deliveries.HostAfter(ReadBackSeconds, () => ReadBack(sync, throwId, itemId, bay, custom.ammo, position));
        }

        // Counts slots where no item came back, whether refused or not castable.
        int lost = Array.FindAll(items, (ItemInLevel? item) => item == null).Length;
        if (!inPod)
        {
            // Direct delivery has no pod to release; failures are only logged.
            if (lost != 0 || missing != 0)
            {
                Plugin.Logger.ErrorOnce("Direct supply of call " + throwId + ": "
                    + lost + " of its " + ids.Length + " requested pickups could not be"
                    + " read back and " + missing + " were not placed as asked;"
                    + " any pickups that did spawn remain available.");
            }
            return;
        }

        // The pod is only watched when every bay holds a placed pickup; any gap hands it to the
        // failure path.
        if (lost == 0 && missing == 0)
        {
            // Every pickup exists and is held at its bay, so the pod can be watched
            // until it opens.
            Deliveries.Watch(thrower, throwId, items);
            return;
        }

        Plugin.Logger.ErrorOnce("Drop pod of throw " + throwId + ": " + lost + " of"
            + " its " + ids.Length + " requested pickups could not be read back and "
            + missing + " were not placed as asked; any pickups that did spawn remain"
            + " available and the untrackable pod will leave.");
        Deliveries.ReportFailure(thrower, throwId);
    }

    /// <summary>
    /// Verifies the amount and position the placement put on the pickup, logging
    /// any mismatch unless the pickup was already taken.
    /// </summary>
    private static void ReadBack(LG_PickupItem_Sync sync, uint throwId, uint id,
        int bay, float ammo, Vector3 position)
    {
        // The pickup state may have been collected during the half-second wait.
        if (sync == null || sync.WasCollected)
        {
            return;
        }

        pPickupItemState state = sync.GetCurrentState();
        Vector3 reported = state.placement.position;
        // A taken pickup is expected to have moved, so only untaken ones are compared; the
        // position tolerance is 0.0025 squared, i.e. 5 cm.
        if (state.status != ePickupItemStatus.PickedUp
            && (Math.Abs(state.custom.ammo - ammo) > 0.01f
            || Vec.SqrLength(reported - position) > 0.0025f))
        {
            Plugin.Logger.ErrorOnce("Drop pod of throw " + throwId + ": pickup " + id
                + " in bay " + bay + " reads back amount " + state.custom.ammo
                + " (wanted " + ammo + ") at " + Log.Pos(reported) + " (wanted " + Log.Pos(position) + ").");
        }
    }

    /// <summary>
    /// Item data blocks name their amount differently per kind; this is the single
    /// place that distinction is encoded.
    /// </summary>
    private static float Ammo(ItemDataBlock block, float ratio)
    {
        // Only resource packs and consumables carry a stored amount; every other slot passes a
        // maximum of 0.
        bool consumable = block.inventorySlot is InventorySlot.ResourcePack or InventorySlot.Consumable;
        return ItemList.AmmoPoints(consumable ? block.ConsumableAmmoMax : 0, ratio);
    }
}
