// Stand-in for ForgeCore (support library), world side: spawning and despawning items, sentries and gear data, the
// special slot's gear numbers, interaction points and loaded game assets, over the stand-in game.
using System;
using System.Collections.Generic;
using AIGraph;
using GameData;
using Player;
using SNetwork;
using UnityEngine;
using GearIDRange = global::Gear.GearIDRange;
using BulletWeapon = global::Gear.BulletWeapon;
using eGearComponent = global::Gear.eGearComponent;
using Object = UnityEngine.Object;

namespace ForgeCore
{
    public static class Items
    {
        /// <summary>Every replicated item that spawns in the level, on every peer: its spawn data and replicator.</summary>
        public static event Action<pItemSpawnData, ItemReplicator>? Spawned;

        static Items() => StandIn.World.ItemSpawned += (data, replicator) => Spawned?.Invoke(data, replicator);

        /// <summary>
        /// Spawns a replicated item of that block into the level (host). Null with the reason when item replication is
        /// not ready, the block is unknown, or there is no course node.
        /// </summary>
        public static ItemReplicator? Spawn(uint itemId, InventorySlot slot, pItemData_Custom custom, ItemMode mode,
            Vector3 position, Quaternion rotation, AIG_CourseNode node, out ItemSpawnRefusal refusal)
        {
            refusal = ItemSpawnRefusal.None;
            if (!ItemSpawnManager.ReadyToSpawnItems) { refusal = ItemSpawnRefusal.ItemReplicationNotReady; return null; }
            if (ItemDataBlock.GetBlock(itemId) == null) { refusal = ItemSpawnRefusal.UnknownItem; return null; }
            if (node == null || node.WasCollected) { refusal = ItemSpawnRefusal.NoCourseNode; return null; }
            var data = new pItemData { itemID_gearCRC = itemId, slot = slot, custom = custom };
            var replicator = ItemReplicationManager.SpawnItem(data, null!, mode, position, rotation, node, Players.Local!);
            // The game spawns nothing of a disabled block.
            if (replicator == null) refusal = ItemSpawnRefusal.UnknownItem;
            return replicator;
        }

        /// <summary>Removes a replicated item (or placed gear) from the level on every peer.</summary>
        public static void Despawn(IReplicator replicator)
        {
            if (replicator == null) throw new ArgumentNullException(nameof(replicator));
            ItemReplicationManager.DeSpawn(replicator);
        }
    }

    /// <summary>Whether a gear can be built here, and why not.</summary>
    public readonly struct GearReading
    {
        internal GearReading(GearAssetStatus status, string detail) { Status = status; Detail = detail; }
        public GearAssetStatus Status { get; }
        public string Detail { get; }
    }

    public static class Gear
    {
        /// <summary>The local player's special weapon slot.</summary>
        public static readonly SpecialSlot SpecialSlot = new();

        /// <summary>The archetype data block id a gear's guns shoot with.</summary>
        public static uint ArchetypeId(GearIDRange gear) => gear == null ? 0u : gear.GetCompID(eGearComponent.Archetype);

        /// <summary>Whether the game can build the gear here (every part it names exists), and why not.</summary>
        public static GearReading Prepare(GearIDRange gear)
        {
            if (gear == null) return new GearReading(GearAssetStatus.Invalid, "no gear");
            if (StandIn.World.GearLoadable(gear, out var why)) return new GearReading(GearAssetStatus.Loadable, "");
            return new GearReading(gear.GetCompID(eGearComponent.BaseItem) == 0u ? GearAssetStatus.Invalid : GearAssetStatus.Missing, why);
        }

        /// <summary>A separate archetype block with every value of this one (not in the block table).</summary>
        public static ArchetypeDataBlock CopyArchetype(ArchetypeDataBlock block)
            => block?.Copy() ?? throw new ArgumentNullException(nameof(block));

        /// <summary>A separate recoil block with the kicks of this one multiplied by `scale`.</summary>
        public static RecoilDataBlock ScaledRecoil(RecoilDataBlock block, float scale)
        {
            if (block == null) throw new ArgumentNullException(nameof(block));
            var copy = block.Copy();
            copy.verticalScale = block.verticalScale * scale;
            copy.horizontalScale = block.horizontalScale * scale;
            return copy;
        }

        /// <summary>
        /// The local pool of that type: what one bullet costs. (The clip size is the gun's archetype's in the stand-in
        /// game, which the caller tuned already.)
        /// </summary>
        public static void SetLocalAmmoType(AmmoType type, float costOfBullet, int clipSize)
        {
            var backpack = PlayerBackpackManager.LocalBackpack ?? throw new InvalidOperationException("There is no local backpack.");
            backpack.AmmoStorage.Get(type).CostOfBullet = costOfBullet;
        }

        /// <summary>Writes the local pool and the gun's clip; true when both read back as written.</summary>
        public static bool WriteLocalAmmo(AmmoType type, BulletWeapon weapon, float pool, int clip)
        {
            var backpack = PlayerBackpackManager.LocalBackpack;
            if (backpack == null || weapon == null) return false;
            backpack.AmmoStorage.SetAmmo(type, pool);
            weapon.SetCurrentClip(clip);
            foreach (var slot in backpack.Slots.Keys)
                if (PlayerAmmoStorage.AmmoTypeOf(slot) == type) backpack.AmmoStorage.UpdateSlotAmmoUI(slot);
            return Math.Abs(backpack.AmmoStorage.GetAmmoInPack(type) - pool) < 1e-3f && weapon.GetCurrentClip() == clip;
        }

        /// <summary>The owner has a class (tool) slot item and ammunition in its pool for a sentry.</summary>
        public static bool SentryAmmoReady(PlayerAgent owner)
        {
            if (owner == null || !PlayerBackpackManager.TryGetBackpack(owner.Owner, out var backpack)) return false;
            return backpack.TryGetBackpackItem(InventorySlot.GearClass, out _) && backpack.AmmoStorage.ClassAmmo.AmmoInPack > 0f;
        }

        /// <summary>
        /// Places a sentry gun of that gear (host): it gets `ammoRatio` of a full class pool of the owner as ammunition,
        /// and holds up to `capScale` full pools; `callback` gets the spawned sentry.
        /// </summary>
        public static void SpawnSentry(GearIDRange gear, ItemReplicationManager.delItemCallback callback, Vector3 position,
            Quaternion rotation, AIG_CourseNode node, PlayerAgent owner, float ammoRatio, float capScale)
        {
            if (gear == null) throw new ArgumentNullException(nameof(gear));
            if (owner == null || !PlayerBackpackManager.TryGetBackpack(owner.Owner, out var backpack))
                throw new InvalidOperationException("The sentry's owner has no backpack.");
            var full = backpack.AmmoStorage.ClassAmmo.AmmoMaxCap;
            StandIn.World.SpawnSentry(gear, callback, position, rotation, node, owner, ammoRatio * full, capScale * full);
        }

        /// <summary>Picking up a sentry whose gear name `keep` accepts leaves the tool slot's own gear in place.</summary>
        public static void KeepToolSlot(Func<string, bool> keep)
            => StandIn.World.ToolSlotPickup.Asked += asked => { if (!asked.Value && keep(asked.About)) asked.Value = true; };

        static readonly Dictionary<string, Func<BulletWeapon, float, float>> Reloads = new(StringComparer.Ordinal);
        static bool _reloadHooked;

        /// <summary>A reload lasts its time multiplied by what `factor` (weapon, plain duration) returns; one per owner.</summary>
        public static void LeaseReload(string owner, Func<BulletWeapon, float, float> factor)
        {
            Reloads[owner] = factor;
            if (_reloadHooked) return;
            _reloadHooked = true;
            StandIn.World.ReloadTime.Asked += asked =>
            {
                if (asked.About is not BulletWeapon gun) return;
                var plain = asked.Value;
                foreach (var f in new List<Func<BulletWeapon, float, float>>(Reloads.Values)) asked.Value *= f(gun, plain);
            };
        }
    }

    /// <summary>The game's hold-to-use points (pickups and the like).</summary>
    public static class HoldPoint
    {
        /// <summary>The point can no longer be used (it shows no prompt).</summary>
        public static void Disable(Interact_Timed interact)
        {
            if (interact == null) throw new ArgumentNullException(nameof(interact));
            interact.enabled = false;
        }

        public static void Enable(Interact_Timed interact)
        {
            if (interact == null) throw new ArgumentNullException(nameof(interact));
            interact.enabled = true;
        }
    }

    /// <summary>The game's loaded assets, by path.</summary>
    public static class GameAssets
    {
        public static T? Get<T>(string path) where T : Object
            => path != null && StandIn.World.Assets.TryGetValue(path, out var asset) ? asset as T : null;
    }
}
