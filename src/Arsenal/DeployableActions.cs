using System;
using System.Collections.Generic;
using ForgeCore;
using Player;
using UnityEngine;
using Random = System.Random;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// Each deployable kind's work on the host: the dispenser's work, the scanner's tagging sweep, and the floodlight's
/// fog repeller.
/// </summary>
internal static class DeployableActions
{
    /// <summary>The game's fog repeller item id.</summary>
    private const uint FogRepellerItem = 117;

    /// <summary>
    /// The first call seeds the random source from the deployable's seed and makes the first scan
    /// due at once.
    /// </summary>
    internal static void HostWork(Deployable u, float now)
    {
        if (!u.Started)
        {
            u.Started = true;
            u.Rng = new Random(u.Seed);
            u.NextAt = now;
            // The fog repeller is stood only once, on the first host tick.
            if (u.Spec.Kind == DeployableKind.Floodlight) StandFog(u);
        }

        switch (u.Spec.Kind)
        {
            case DeployableKind.Dispenser: Dispenser.HostWork(u, now); break;
            case DeployableKind.Scanner: Scan(u, now); break;
        }
    }

    internal static void HostEnd(Deployable u)
    {
        Dispenser.HostEnd(u);
        DespawnFog(u);
    }

    /// <summary>Despawns the floodlight's fog repeller, through the replicator it was spawned with or through the claimed item's own replicator.</summary>
    internal static void DespawnFog(Deployable u)
    {
        // Only the host despawns, since only it spawned the item.
        if (!Session.IsHost) return;
        SNetwork.IReplicator? replicator = null;
        var spawned = u.FogReplicator;
        // Both references are cleared first, so a second call finds nothing to despawn.
        u.FogReplicator = null;
        // A replicator already collected by the game is not despawned again.
        if (spawned != null) { if (!spawned.WasCollected) replicator = spawned.Cast<SNetwork.IReplicator>(); }
        else if (u.FogItem is { } fog && !fog.WasCollected && fog.ReplicationWrapper is { } wrapper && !wrapper.WasCollected) replicator = wrapper.Replicator;
        u.FogItem = null;
        if (replicator != null) Items.Despawn(replicator);
    }

    internal static PlayerAgent Owner(Deployable u)
    {
        // Falls back to the local player when the source is gone; throws when there is neither.
        return u.Source != null && !u.Source.WasCollected ? u.Source : Players.Local ?? throw new InvalidOperationException("No player agent owns the munition.");
    }

    private static void Scan(Deployable u, float now)
    {
        // Sweeps every Scan seconds; for example, a Scan of 2 tags at 0, 2 and 4.
        if (now < u.NextAt) return;
        u.NextAt = now + u.Spec.Scan;
        var near = ForgeCore.Enemies.Near(u.Position, u.Spec.Range);
        for (var i = 0; i < near.Length; i++)
        {
            var enemy = near[i];
            // Only enemies that are not yet tagged and are sighted or in combat are tagged.
            if (enemy != null && !enemy.IsTagged && ForgeCore.Enemies.Alert(enemy) is EnemyAlert.Sighted or EnemyAlert.Combat)
                ToolSyncManager.WantToTagEnemy(enemy);
        }
    }

    /// <summary>Spawns the game's fog repeller as a pickup at the floodlight.</summary>
    private static void StandFog(Deployable u)
    {
        if (u.Node == null) throw new InvalidOperationException("The landing course node is gone.");
        // The item spawns half a unit above the floodlight, at its course node, with one charge.
        var spawned = Items.Spawn(FogRepellerItem, InventorySlot.ResourcePack, new pItemData_Custom { ammo = 1f }, ItemMode.Pickup, u.Position + Vec.Up * 0.5f, Vec.Identity, u.Node, out var reason);
        // A failure is logged once; the floodlight keeps working without clearing fog.
        if (spawned == null) Plugin.Logger.ErrorOnce($"The floodlight could not stand the game's fog repeller ({reason}); it lights but does not clear fog.");
        u.FogReplicator = spawned;
    }

    /// <summary>Called for every spawned item. It hands fog repellers to a nearby floodlight, or keeps them until one claims them.</summary>
    internal static void OnItemSpawned(pItemSpawnData data, ItemReplicator? replicator)
    {
        var fog = replicator?.Item?.TryCast<FogRepellerInstance>();
        if (fog == null) return;
        // A repeller may replicate before its floodlight exists, so it waits in Unclaimed.
        if (!Claim(fog)) Unclaimed.Add(fog);
    }

    /// <summary>Hands a fog repeller to a floodlight within two metres that does not have one yet.</summary>
    private static bool Claim(FogRepellerInstance fog)
    {
        var at = fog.transform.position;
        foreach (var u in Deployables.All)
        {
            // A squared length under 4 means closer than 2 metres.
            if (u.Spec.Kind == DeployableKind.Floodlight && u.FogItem == null && (u.Position - at).SqrLength() < 4f)
            {
                u.FogItem = fog;
                return true;
            }
        }

        return false;
    }

    /// <summary>Takes up a waiting fog repeller near the floodlight, then sets its sphere's range and lifetime once.</summary>
    internal static void ApplyFog(Deployable u, float now)
    {
        if (u.FogItem == null && Unclaimed.Count > 0)
        {
            // Dead entries are dropped first so the distance check never touches a collected
            // object.
            Unclaimed.RemoveAll(fog => fog == null || fog.WasCollected);
            for (var i = 0; i < Unclaimed.Count; i++)
            {
                if ((u.Position - Unclaimed[i].transform.position).SqrLength() < 4f)
                {
                    u.FogItem = Unclaimed[i];
                    Unclaimed.RemoveAt(i);
                    break;
                }
            }
        }

        var fog = u.FogItem;
        // The range and lifetime are set once per repeller.
        if (fog == null || u.FogApplied) return;
        if (fog.WasCollected) { u.FogItem = null; return; }
        var sphere = fog.m_repellerSphere;
        // The sphere may not exist yet; the next tick tries again.
        if (sphere == null) return;
        sphere.Range = u.Spec.FogRadius;
        // At least 5 seconds; for example, 3 seconds left gives 5, and 40 seconds left gives 40.
        sphere.LifeDuration = Mathf.Max(5f, u.EndsAt - now);
        u.FogApplied = true;
    }

    internal static void Clear()
    {
        // Waiting repellers belong to the level and are dropped with it.
        Unclaimed.Clear();
        Dispenser.Clear();
    }

    private static readonly List<FogRepellerInstance> Unclaimed = new();
}
