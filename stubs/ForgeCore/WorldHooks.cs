// Stand-in for ForgeCore (support library), world side: the game hooks, routed from the stand-in game's acts and questions.
using System;
using LevelGeneration;
using StandIn;
using BulletWeapon = global::Gear.BulletWeapon;
using ItemEquippable = global::Gear.ItemEquippable;
using GearPartHolder = global::Gear.GearPartHolder;
using InventorySlot = global::Player.InventorySlot;

namespace ForgeCore
{
    /// <summary>An item object the spawn manager made: its item id, the item and the way it exists.</summary>
    public sealed class ItemSpawn
    {
        internal ItemSpawn(uint id, Item item, ItemMode mode) { Id = id; Item = item; Mode = mode; }
        public uint Id { get; }
        public Item Item { get; }
        public ItemMode Mode { get; }
    }

    /// <summary>A step in a sentry gun's life.</summary>
    public sealed class SentryCall
    {
        internal SentryCall(SentryStep step, SentryGunInstance sentry) { Step = step; Sentry = sentry; }
        public SentryStep Step { get; }
        public SentryGunInstance Sentry { get; }
    }

    /// <summary>A bullet's hit about to be applied; Skip withholds it.</summary>
    public sealed class BulletHitCall
    {
        readonly GameCall<Weapon.WeaponHitData> _call;
        internal BulletHitCall(GameCall<Weapon.WeaponHitData> call) => _call = call;
        public Weapon.WeaponHitData Data => _call.Args;
        public void Skip() => _call.Skip();
    }

    public static class GameHooks
    {
        public static readonly GameHook<ItemSpawn> ItemSpawned =
            GameHook<ItemSpawn>.On(World.ItemCreated, call => new ItemSpawn(call.Args.Item1, call.Args.Item2, call.Args.Item3));

        /// <summary>A sentry sets itself up from its spawn data.</summary>
        public static readonly GameHook<(SentryGunInstance, pGearSpawnData)> SentrySpawned =
            GameHook<(SentryGunInstance, pGearSpawnData)>.On(World.SentrySetup);

        public static readonly GameHook<SentryCall> SentryLifecycle =
            GameHook<SentryCall>.On(World.SentryStep,
                call => new SentryCall(Enum.TryParse<SentryStep>(call.Args.Item2, out var step) ? step : SentryStep.Despawn, call.Args.Item1));

        /// <summary>A sentry fired one bullet.</summary>
        public static readonly GameHook<SentryGunInstance_Firing_Bullets> SentryFired =
            GameHook<SentryGunInstance_Firing_Bullets>.On(World.SentryFired);

        /// <summary>A pickup's state changed: the pickup, the old state, the new one, whether it is a recall.</summary>
        public static readonly GameHook<(LG_PickupItem_Sync, pPickupItemState, pPickupItemState, bool)> PickupItemState =
            GameHook<(LG_PickupItem_Sync, pPickupItemState, pPickupItemState, bool)>.On(World.PickupState);

        public static readonly GameHook<ThrowingWeapon> ThrowableThrown = GameHook<ThrowingWeapon>.On(World.ThrowableThrown);

        /// <summary>The reload key on a wielded item.</summary>
        public static readonly GameHook<ItemEquippable> ReloadTriggered = GameHook<ItemEquippable>.On(World.Reload);

        public static readonly GameHook<BulletHitCall> BulletHit =
            GameHook<BulletHitCall>.On(World.BulletHit, call => new BulletHitCall(call));

        /// <summary>A gun's parts finished spawning.</summary>
        public static readonly GameHook<GearPartHolder> GearPartsSpawned = GameHook<GearPartHolder>.On(World.GearPartsBuilt);

        public static readonly GameHook<BulletWeapon> BulletWeaponWielded = GameHook<BulletWeapon>.On(World.Wielded);

        /// <summary>The hands' IK was solved for this frame.</summary>
        public static readonly GameHook<PlayerSyncIK> SyncIkSolved = GameHook<PlayerSyncIK>.On(World.IkSolved);

        /// <summary>Carrying blocks wielding another slot; a listener may release the block for an inventory.</summary>
        public static readonly ReleaseHook<PlayerInventoryBase> WieldedSlotBlocked = Blocking();

        /// <summary>The local player's item of a slot is shown on the back; a listener may hide it.</summary>
        public static readonly HideHook<InventorySlot> LocalItemHeld = Hiding();

        public static class Fire
        {
            /// <summary>The local player's gun fires one shot.</summary>
            public static readonly GameHook<BulletWeapon> BulletWeapon = GameHook<BulletWeapon>.On(World.BulletWeaponFire);

            /// <summary>Another player's gun fires (shown here only).</summary>
            public static readonly GameHook<ItemEquippable> BulletWeaponSynced = GameHook<ItemEquippable>.On(World.SyncedFire);
        }

        static ReleaseHook<PlayerInventoryBase> Blocking()
        {
            var hook = new ReleaseHook<PlayerInventoryBase>();
            World.WieldBlocked.Asked += asked => { if (asked.Value && hook.Releases(asked.About)) asked.Value = false; };
            return hook;
        }

        static HideHook<InventorySlot> Hiding()
        {
            var hook = new HideHook<InventorySlot>();
            World.HideOnBack.Asked += asked => { if (!asked.Value && hook.Hides(asked.About)) asked.Value = true; };
            return hook;
        }
    }
}
