using System;
using ForgeUI;
using Gear;
using Player;

namespace ForgeOrdnance.Frames;

// The suit gun's other half: the swap between it and the pilot's own gun in the special slot, and
// the suit gun's clip, reserve and reload while it stands there.
internal static partial class MechGun
{
    private const int PartsPerFrame = 3;

    /// <summary>The suit gun stands in the special slot.</summary>
    internal static bool SuitInSlot => _gun != IntPtr.Zero && Loan.InSlot == LoanGun.Suit;

    /// <summary>Whether the item is the suit gun standing in the slot.</summary>
    internal static bool IsSuitGun(ItemEquippable item) =>
        _gun != IntPtr.Zero && item != null && !item.WasCollected && item.Pointer == _gun;

    /// <summary>Asks for the gun: the pack is readied for it and the slot told to change.</summary>
    internal static void Send(LoanGun? gun, float now)
    {
        if (gun is not { } want) return;
        _waiting = false;
        _swapStarted = now;
        _sent = false;
        // Without the slot the request is made again by Tick.
        if (ForgeCore.LoanedGun.TryLocalSpecial(out var backpack, out _)) Go(want, backpack, now);
    }

    private static void Go(LoanGun want, PlayerBackpack backpack, float now)
    {
        // The suit gun leaving keeps its rounds with the loan, and the host hears them.
        if (SuitInSlot)
        {
            Loan.KeepSuit(_clip, Reserve);
            LocalPilot.ReportAmmo(_clip, Reserve, now);
        }
        Forget();
        PrepareReserve(want, backpack);
        if (want == LoanGun.Own) { _sent = ForgeCore.LoanedGun.EquipOwn(); return; }
        if (_suitRange == null) return;
        ForgeCore.LoanedGun.Require(_suitRange);
        if (Loan.InSlot == LoanGun.Own) ForgeCore.LoanedGun.OwnLeaves();
        ForgeCore.LoanedGun.Equip(_suitRange);
        _sent = true;
    }

    internal static void Tick(float now)
    {
        // Boarding waits for the special slot to load (see Begin).
        if (_retry && _unit != null) Begin(_unit, now);
        // A request held until the lease was ready goes out now.
        if (_waiting)
        {
            if (!Loan.SlotReady) return;
            Send(Loan.Pending, now);
        }
        if (!ForgeCore.LoanedGun.TryLocalSpecial(out var backpack, out var item)) return;

        if (Loan.Pending is { } pending)
        {
            if (now - _swapStarted > SwapTimeout)
            {
                // The pilot is never left without a gun: whatever was asked, his own is asked back.
                Plugin.Logger.ErrorOnce("Exosuit gun: the " + (pending == LoanGun.Suit ? "suit's" : "pilot's own")
                    + " gun did not reach the special slot in " + ForgeCore.Log.Num(SwapTimeout) + " s; the pilot's own gun is asked back.");
                Send(Loan.TimedOut(), now);
                return;
            }
            if (!_sent) Go(pending, backpack, now);
            // A swap while leaving is assembled a few parts a frame; one in the fight, at once.
            ForgeCore.LoanedGun.FinishParts(item, _paced ? PartsPerFrame : int.MaxValue);
            if (!ForgeCore.LoanedGun.Settled(item, out var arrived)) return;
            var sum = Checksum(item.GearIDRange);
            if (pending == LoanGun.Suit && sum == _suitChecksum) SuitArrived(backpack, arrived, now);
            else if (pending == LoanGun.Own && Loan.Own is { } own && sum == own.Checksum) OwnArrived(arrived, own);
            return;
        }

        if (SuitInSlot) Track(backpack, item, now);
    }

    private static void SuitArrived(PlayerBackpack backpack, BulletWeapon gun, float now)
    {
        ClipSize = gun.GetMaxClip();
        var slot = backpack.AmmoStorage.SpecialAmmo;
        var (clip, packed, overflow) = SuitGunStock.Split(Loan.SuitClip, Loan.SuitReserve, ClipSize, slot.BulletsMaxCap);
        if (!ForgeCore.Gear.WriteLocalAmmo(AmmoType.Special, gun, packed * slot.CostOfBullet, clip))
            Plugin.Logger.ErrorOnce("Exosuit gun: the suit gun's rounds did not read back as written.");
        _gun = gun.Pointer;
        _clip = clip;
        _pack = packed;
        _overflow = overflow;
        _reloading = false;
        _settleUntil = now + SettleSeconds;
        Loan.Arrived(LoanGun.Suit);
        MechGunSound.Claim(gun);
        // Once a boarding, the pilot is told how to reach his own gun.
        if (_swapHinted) return;
        _swapHinted = true;
        LocalPilot.Notice(FrameWords.Format(LocalPilot.Words.GunSwap, UIKitKeys.Binding(InputAction.Ability1, "Q")));
    }

    private static void OwnArrived(BulletWeapon gun, ForgeCore.OwnSpecialWeapon own)
    {
        if (!ForgeCore.Gear.WriteLocalAmmo(AmmoType.Special, gun, own.Pool, own.Clip))
            Plugin.Logger.ErrorOnce("Exosuit gun: the pilot's own gun's rounds did not read back as written.");
        Loan.Arrived(LoanGun.Own);
        // Out of the suit, the swap is over.
        if (!Loan.Piloting) ForgeCore.LoanedGun.EndSwap();
    }

    /// <summary>The suit gun's rounds as it stands in the slot, its reload, its recoil in hand, and its end when spent.</summary>
    private static void Track(PlayerBackpack backpack, BackpackItem item, float now)
    {
        if (!item.IsLoaded) return;
        var gun = item.Instance?.TryCast<BulletWeapon>();
        if (gun == null || gun.WasCollected || gun.Pointer != _gun)
        {
            // Gone from the slot by other means: the loan hears whether the pilot's own stands there.
            Forget();
            Loan.Lost(Loan.Own is { } own && Checksum(item.GearIDRange) == own.Checksum);
            return;
        }
        var storage = backpack.AmmoStorage;
        var slot = storage.SpecialAmmo;
        // Rounds beyond what the pack holds wait over it and top it up as it empties.
        if (_overflow > 0 && slot.BulletsInPack < slot.BulletsMaxCap)
        {
            var moved = Math.Min(_overflow, slot.BulletsMaxCap - slot.BulletsInPack);
            _overflow -= moved;
            slot.AmmoInPack += moved * slot.CostOfBullet;
            storage.UpdateSlotAmmoUI(InventorySlot.GearSpecial);
            PlayerBackpackManager.ForceLocalAmmoStorageUpdate();
        }
        _clip = gun.GetCurrentClip();
        _pack = slot.BulletsInPack;
        var reloading = gun.IsReloading;
        if (reloading && !_reloading) _reloadStarted = now;
        _reloading = reloading;
        Loan.KeepSuit(_clip, Reserve);
        // In hand, the suit gun kicks by the suit's recoil.
        var wielded = Wielded();
        GunSteady.Keep(wielded != null && wielded.Pointer == _gun ? wielded : null, Recoil);
        // Spent, once settled and not reloading: the pilot's own gun is asked for.
        if (now >= _settleUntil && !_reloading && _clip + Reserve <= 0) Send(Loan.SuitEmpty(), now);
    }

    /// <summary>A gear's checksum, kept for the last gear asked so it is not worked out every frame.</summary>
    private static uint Checksum(GearIDRange range)
    {
        if (range == null) return 0u;
        if (!ReferenceEquals(range, _summed))
        {
            _summed = range;
            _sum = range.GetChecksum();
        }
        return _sum;
    }
}
