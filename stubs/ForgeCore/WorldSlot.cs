// Stand-in for ForgeCore (support library), world side: the local special weapon slot lent between features (leases,
// the player's own weapon remembered while it is away) and the swaps of lent guns through the stand-in game's backpack.
using System;
using System.Collections.Generic;
using Player;
using GearIDRange = global::Gear.GearIDRange;
using BulletWeapon = global::Gear.BulletWeapon;

namespace ForgeCore
{
    /// <summary>The player's own special weapon, remembered while the slot is lent: its gear, checksum and ammunition.</summary>
    public sealed class OwnSpecialWeapon
    {
        internal OwnSpecialWeapon(string gearJson, uint checksum, float pool, int clip)
        {
            GearJson = gearJson; Checksum = checksum; Pool = pool; Clip = clip;
        }

        internal string GearJson { get; }
        public uint Checksum { get; }
        /// <summary>Ammo points the pack held for it.</summary>
        public float Pool { get; }
        /// <summary>Rounds in its clip.</summary>
        public int Clip { get; }
    }

    /// <summary>
    /// The special slot, lent by leases. The newest lease is on top; a lease under it is suspended until the newer ones
    /// are let go. The slot remembers the player's own weapon while a lent one stands in it.
    /// </summary>
    public sealed class SpecialSlot
    {
        readonly List<SpecialSlotLease> _leases = new();

        internal SpecialSlot() { }

        /// <summary>The newest held lease, or null.</summary>
        public SpecialSlotLease? Top => _leases.Count > 0 ? _leases[^1] : null;
        /// <summary>Some lease holds the slot.</summary>
        public bool Taken => _leases.Count > 0;
        /// <summary>The player's own weapon as remembered, or null.</summary>
        public OwnSpecialWeapon? Own { get; private set; }
        /// <summary>The player's own weapon has left the slot and not come back.</summary>
        public bool OwnAway { get; private set; }
        /// <summary>Who held the slot at the last checkpoint (null: nobody).</summary>
        public string? CheckpointHolder { get; private set; }

        /// <summary>A new lease on top; `refusal` is the text shown to whoever finds the slot taken by it.</summary>
        public SpecialSlotLease Take(string owner, Func<string> refusal)
        {
            var lease = new SpecialSlotLease(this, owner, refusal);
            _leases.Add(lease);
            Console.WriteLine("[world] the special slot is lent to " + owner);
            return lease;
        }

        /// <summary>
        /// Remembers the player's own weapon (its gear JSON and checksum) with the ammunition it has now. Ignored while the
        /// own weapon is away, so a lent gun is never taken for it.
        /// </summary>
        public void Remember(string gearJson, uint checksum)
        {
            if (OwnAway) return;
            float pool = 0f;
            int clip = 0;
            if (LoanedGun.TryLocalSpecial(out var backpack, out var item))
            {
                pool = backpack.AmmoStorage.SpecialAmmo.AmmoInPack;
                if (item.Instance is BulletWeapon gun) clip = gun.GetCurrentClip();
            }
            Own = new OwnSpecialWeapon(gearJson, checksum, pool, clip);
        }

        /// <summary>The player's own weapon is back in the slot.</summary>
        public void OwnReturned() => OwnAway = false;

        internal void OwnLeft() { if (Own != null) OwnAway = true; }

        internal void Let(SpecialSlotLease lease)
        {
            if (!_leases.Remove(lease)) return;
            Console.WriteLine("[world] " + lease.Owner + " gives the special slot back");
        }

        internal void Checkpointed() => CheckpointHolder = Top?.Owner;
    }

    /// <summary>One feature's hold on the special slot.</summary>
    public sealed class SpecialSlotLease : IDisposable
    {
        readonly SpecialSlot _slot;
        readonly Func<string> _refusal;

        internal SpecialSlotLease(SpecialSlot slot, string owner, Func<string> refusal)
        {
            _slot = slot;
            Owner = owner;
            _refusal = refusal;
        }

        public string Owner { get; }
        /// <summary>What to tell someone who finds the slot taken by this lease.</summary>
        public string Refusal => _refusal();
        /// <summary>Not let go yet.</summary>
        public bool Held { get; private set; } = true;
        /// <summary>Held, but a newer lease is on top.</summary>
        public bool Suspended => Held && !ReferenceEquals(_slot.Top, this);
        /// <summary>Held on top, with a loaded item in the slot.</summary>
        public bool Ready => Held && !Suspended && LoanedGun.TryLocalSpecial(out _, out var item) && item.IsLoaded;
        /// <summary>The holder's own mark that it parked its work while suspended.</summary>
        public bool Parked { get; set; }

        public void Dispose()
        {
            if (!Held) return;
            Held = false;
            _slot.Let(this);
        }
    }

    /// <summary>Swaps of guns in the local special slot.</summary>
    public static class LoanedGun
    {
        /// <summary>The local backpack and its special slot's item.</summary>
        public static bool TryLocalSpecial(out PlayerBackpack backpack, out BackpackItem item)
        {
            backpack = PlayerBackpackManager.LocalBackpack;
            item = null!;
            return backpack != null && backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out item) && item != null;
        }

        /// <summary>Throws when the gear cannot be built here.</summary>
        public static void Require(GearIDRange gear)
        {
            var reading = Gear.Prepare(gear);
            if (reading.Status != GearAssetStatus.Loadable)
                throw new InvalidOperationException("The gear '" + gear?.PublicGearName + "' cannot be built: " + reading.Detail);
        }

        /// <summary>The player's own weapon leaves the slot (the slot remembers it as away).</summary>
        public static void OwnLeaves() => Gear.SpecialSlot.OwnLeft();

        /// <summary>Puts the gear in the local special slot; it is built over the next frames.</summary>
        public static void Equip(GearIDRange gear)
        {
            Require(gear);
            StandIn.World.EquipGear(InventorySlot.GearSpecial, gear);
        }

        /// <summary>Brings the remembered own weapon back; false when there is none to bring or no local backpack.</summary>
        public static bool EquipOwn()
        {
            var own = Gear.SpecialSlot.Own;
            if (own == null || PlayerBackpackManager.LocalBackpack == null) return false;
            Equip(new GearIDRange(own.GearJson));
            return true;
        }

        /// <summary>Builds up to `parts` more parts of the item's gun now.</summary>
        public static void FinishParts(BackpackItem item, int parts)
        {
            var holder = (item?.Instance as global::Gear.ItemEquippable)?.GearPartHolder;
            if (holder == null || holder.Loaded) return;
            StandIn.World.BuildParts(holder, parts);
        }

        /// <summary>The item is a fully built gun: `actual` is it.</summary>
        public static bool Settled(BackpackItem item, out BulletWeapon actual)
        {
            actual = null!;
            if (item == null || !item.IsLoaded || item.Instance is not BulletWeapon gun || gun.WasCollected) return false;
            actual = gun;
            return true;
        }

        /// <summary>The swap is over.</summary>
        public static void EndSwap() { }
    }
}
