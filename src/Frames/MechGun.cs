/*
 * Lends a suit gun to the local pilot through the special weapon slot and scales that gun's
 * damage, fire rate, reload and recoil from the piloted unit's record. Begin checks the held
 * special item and the record's offline gear block, then asks Loan to board with the record's
 * magazine and reserve. Dispatch then sends that request at once, or marks it waiting until the
 * slot is ready. End withdraws a waiting request and leaves the loan, while Clear drops all state.
 * AfterShot runs after each shot and, when the fire-rate factor exceeds 1, fires extra rounds and
 * shortens the timers. All state is static, so it serves one local pilot at a time.
 */
using System;
using System.Reflection;
using GameData;
using Gear;
using Player;
using UnityEngine;

namespace ForgeOrdnance.Frames;

internal static partial class MechGun
{
    private const float SwapTimeout = 8f;
    private const float SettleSeconds = 1.5f;
    /// <summary>
    /// Seconds that Begin keeps retrying while the special slot holds no loaded gear; after that it
    /// boards with an error instead.
    /// </summary>
    private const float SlotWait = 3f;
    private static readonly SuitGunLoan Loan = new(
        ForgeCore.Gear.SpecialSlot,
        () => LocalPilot.Words.Piloting);

    /// <summary>
    /// Paces extra shots for fire-rate factors above 1; it is stopped whenever the factor falls to
    /// 1 or less, or the tracked gun is forgotten.
    /// </summary>
    private static readonly FireClock Clock = new();

    private static FrameUnit _unit;
    private static GearIDRange _suitRange;
    private static uint _suitChecksum;
    private static GearIDRange _summed;
    private static uint _sum;
    private static bool _waiting;
    private static bool _retry;
    /// <summary>
    /// Zero means no slot wait is running; otherwise it is the time at which Begin stops waiting.
    /// </summary>
    private static float _slotWaitUntil;
    private static IntPtr _gun;
    private static int _overflow;
    private static int _clip;
    private static int _pack;
    private static bool _reloading;
    private static float _settleUntil;
    private static float _swapStarted;
    private static bool _sent;
    private static IntPtr _swappedFrom;
    private static bool _paced;
    private static bool _swapHinted;

    private static IntPtr _timedArchetype;
    private static float _shotTimerSeen;
    private static float _burstTimerSeen;
    /// <summary>
    /// Guards AfterShot against itself, since the extra OnFireShot and PostFireCheck calls it makes
    /// would run the PostFireCheck postfix again.
    /// </summary>
    private static bool _firingExtra;

    private static float _reloadFactor = 1f;
    private static float _reloadNative;
    private static float _reloadStarted;

    internal static bool Idle => !_waiting && !_retry && _gun == IntPtr.Zero
        && !Loan.Pending.HasValue && !Loan.Piloting && GunSteady.Idle;

    internal static bool Active => SuitInSlot;

    internal static FrameGunReading Reading(float now) => new(SuitInSlot, _clip, _pack + _overflow, _reloading, ReloadProgress(now));

    internal static int Clip => _clip;
    internal static int Reserve => _pack + _overflow;
    internal static int ClipSize { get; private set; }

    /// <summary>
    /// Null when no loan is pending; the bullet cost falls back to 0 when the local special
    /// backpack can't be read.
    /// </summary>
    internal static SlotRounds? Incoming(int suitStock)
    {
        if (Loan.Pending is null) return null;
        var bulletCost = ForgeCore.LoanedGun.TryLocalSpecial(out var backpack, out _) ? backpack.AmmoStorage.SpecialAmmo.CostOfBullet : 0f;
        return SuitGunStock.Incoming(Loan, ClipSize, bulletCost, suitStock);
    }

    /// <summary>
    /// Unlike DamageMultiplier and FireRate, which test IsSuitGun, this requires an active loan and
    /// a gun owned by the local player.
    /// </summary>
    private static bool Handled(ItemEquippable item) =>
        Loan.Piloting && _unit != null && item != null && !item.WasCollected
        && item.Owner != null && item.Owner.IsLocallyOwned;

    internal static float DamageMultiplier(ItemEquippable item)
    {
        if (_unit == null || !IsSuitGun(item)) return 1f;
        var record = _unit.Record;
        return GunHandling.Damage(true, record.Spec.Weapon, record.Spec.Siege, record.Sieged);
    }

    internal static float FireRate(BulletWeapon weapon)
    {
        if (_unit == null || !IsSuitGun(weapon)) return 1f;
        return GunHandling.FireRate(true, _unit.Record.Spec.Siege, _unit.Record.Sieged);
    }

    internal static float Reload(BulletWeapon weapon)
    {
        if (!Handled(weapon)) return 1f;
        var record = _unit.Record;
        return GunHandling.Reload(record.Spec.Weapon, record.Spec.Siege, record.Sieged);
    }

    private static float Recoil => _unit != null && Loan.Piloting
        ? GunHandling.Recoil(_unit.Record.Spec.Weapon, _unit.Record.Spec.Siege, _unit.Record.Sieged)
        : 1f;

    internal static void AfterShot(BulletWeaponArchetype archetype)
    {
        if (_firingExtra) return;
        var rate = FireRate(archetype.m_weapon);
        // A factor at or below 1 leaves the game's timers as they are and stops the clock.
        if (rate <= 1f) { Clock.Stop(); return; }

        var samePiece = archetype.Pointer == _timedArchetype;
        var shotTimer = archetype.m_nextShotTimer;
        var burstTimer = archetype.m_nextBurstTimer;

        // Acts only for a different archetype or a shot timer that changed since the last write,
        // so one shot is never shortened twice.
        if (!samePiece || shotTimer != _shotTimerSeen)
        {
            var delay = archetype.ShotDelay();
            var elapsed = shotTimer - delay;
            var extra = Clock.AfterShot(elapsed, delay / rate, out shotTimer);
            // Extra rounds stop as soon as the trigger is up, the gun is gone, the clip is empty
            // or the pre-fire check fails.
            for (var i = 0; i < extra && CanFireAgain(archetype); i++)
            {
                _firingExtra = true;
                try { archetype.OnFireShot(); archetype.PostFireCheck(); }
                finally { _firingExtra = false; }
            }
            archetype.m_nextShotTimer = shotTimer;
        }
        if (!samePiece || burstTimer != _burstTimerSeen)
        {
            // Removes the part of the burst delay that the factor saves: factor 2 with BurstDelay
            // 0.4 takes 0.2 off, halving the native wait.
            burstTimer -= archetype.BurstDelay() * (1f - 1f / rate);
            archetype.m_nextBurstTimer = burstTimer;
        }
        // Remembers what was written, so the next call can tell a new shot from a repeat.
        _timedArchetype = archetype.Pointer;
        _shotTimerSeen = shotTimer;
        _burstTimerSeen = archetype.m_nextBurstTimer;

        FrameAudio.Local(FrameSound.SiegeBolt);
    }

    private static bool CanFireAgain(BulletWeaponArchetype archetype)
    {
        var gun = archetype.m_weapon;
        return archetype.m_firing && gun != null && !gun.WasCollected
            && gun.GetCurrentClip() > 0 && archetype.PreFireCheck();
    }

    internal static void ReloadAsked(BulletWeapon weapon, float native, float factor)
    {
        _reloadNative = native;
        _reloadFactor = factor;
    }

    /// <summary>
    /// Returns -1 when no reload is timed. The factor is capped at 1, so a slower reload still
    /// shows the native length: native 2 s at factor 0.5 gives 1 s, and 0.25 s in reads 0.25;
    /// factor 1.5 uses 2 s.
    /// </summary>
    internal static float ReloadProgress(float now)
    {
        if (!_reloading || _reloadStarted <= 0f) return -1f;
        var duration = _reloadNative * Math.Min(1f, _reloadFactor);
        return duration > 0f ? Math.Clamp((now - _reloadStarted) / duration, 0f, 1f) : -1f;
    }

    /// <summary>
    /// Ignored unless piloting and the local player isn't seized. When Toggle offers nothing, the
    /// empty notice shows only if the suit gun is spent and no request is pending.
    /// </summary>
    internal static void ToggleKey(float now)
    {
        if (!Loan.Piloting || ForgeCore.Players.Local is { } local && FrameWorld.IsSeized(local)) return;
        if (Loan.Toggle() is not { } ask)
        {
            if (Loan.SuitSpent && Loan.Pending == null)
                LocalPilot.Notice(LocalPilot.Words.GunEmpty);
            return;
        }
        Send(ask, now);
    }

    internal static void Begin(FrameUnit unit, float now)
    {
        if (Loan.Piloting) return;
        _paced = false;
        _unit = unit;
        _swapHinted = false;
        var record = unit.Record;
        var held = ForgeCore.LoanedGun.TryLocalSpecial(out _, out var item)
            && item.GearIDRange != null && item.IsLoaded;
        // Without loaded special gear, the first call opens a SlotWait window, and later calls
        // return with _retry set until it closes: a first call at 10 s waits until 13 s, then
        // boarding goes ahead with the error below.
        if (!held)
        {
            if (_slotWaitUntil == 0f) _slotWaitUntil = now + SlotWait;
            _retry = now < _slotWaitUntil;
            if (_retry) return;
        }
        _retry = false;
        _slotWaitUntil = 0f;
        var json = held ? item.GearIDRange.ToJSON() : null;
        var checksum = held ? item.GearIDRange.GetChecksum() : 0u;
        string problem = null;
        GearIDRange range = null;
        var block = GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock(record.Spec.Weapon.Gear);
        // Checks in order: the slot, the gear block, then whether the assembled gear can load.
        if (!held) problem = "the special weapon slot is not ready";
        else if (block == null) problem = "offline gear block " + record.Spec.Weapon.Gear + " does not exist";
        else
        {
            range = new GearIDRange(block.GearJSON);
            var reading = ForgeCore.Gear.Prepare(range);
            if (reading.Status != ForgeCore.GearAssetStatus.Loadable)
                problem = "gear " + record.Spec.Weapon.Gear + " cannot be assembled (" + reading.Detail + ")";
        }
        // On any problem the loan still boards, with no magazine or reserve and with the held
        // gear's JSON and checksum, which are null and 0 when nothing was held.
        if (problem != null)
        {
            Plugin.Logger.ErrorOnce("Exosuit gun: " + problem + "; the suit gun was not lent.");
            Dispatch(Loan.Board(0, 0, json, checksum), now);
            return;
        }
        // The suit checksum lets AfterReload recognise the suit gun in the slot.
        _suitRange = range;
        _suitChecksum = range.GetChecksum();
        if (Loan.Board(record.Magazine, record.Reserve, json, checksum) is not { } ask) return;
        Dispatch(ask, now);
    }

    private static void Dispatch(LoanGun? ask, float now)
    {
        if (ask is not { } request) return;
        if (Loan.SlotReady) Send(request, now);
        else _waiting = true;
    }

    /// <summary>
    /// Safe to call with no active loan; it only sends Leave when piloting or when a request is
    /// pending.
    /// </summary>
    internal static void End(float now, bool paced = false)
    {
        _paced = paced;
        _retry = false;
        _slotWaitUntil = 0f;
        if (_waiting) { _waiting = false; Loan.Withdraw(); }
        if (Loan.Piloting || Loan.Pending != null)
            Send(Loan.Leave(), now);
        _unit = null;
        GunSteady.Keep(null);
    }

    internal static void AfterReload(float now)
    {
        var own = Loan.Own;
        // Returns when there is no own-gun record, or when no lease is held and another holder
        // owns the slot checkpoint.
        if (own == null || !Loan.Leased
            && ForgeCore.Gear.SpecialSlot.CheckpointHolder != "EvtaNix.ForgeOrdnance.Frames") return;
        Forget();
        // If the reloaded slot holds the suit gun and that gun differs from the own gun, the own
        // gun is asked back; otherwise Lost is told whether the slot holds the own gun.
        if (ForgeCore.LoanedGun.TryLocalSpecial(out _, out var held) && held.GearIDRange != null
            && held.GearIDRange.GetChecksum() == _suitChecksum && _suitChecksum != own.Checksum)
        {
            Send(Loan.ReturnOwn(), now);
            return;
        }
        Loan.Lost(held?.GearIDRange != null && held.GearIDRange.GetChecksum() == own.Checksum);
    }

    internal static void Clear()
    {
        GunSteady.Keep(null);
        Loan.Clear();
        Forget();
        ForgeCore.LoanedGun.EndSwap();
        _waiting = false;
        _retry = false;
        _slotWaitUntil = 0f;
        _paced = false;
        _unit = null;
        _suitRange = null;
        _summed = null;
    }

    /// <summary>
    /// Writes the special pack in cost units. The own gun gets its stored pool; the suit gun gets
    /// its reserve rounds times the bullet cost, so 30 rounds at cost 2 give 60.
    /// </summary>
    private static void PrepareReserve(LoanGun gun, PlayerBackpack backpack)
    {
        var storage = backpack.AmmoStorage;
        var slot = storage.SpecialAmmo;
        if (gun == LoanGun.Own)
        {
            if (Loan.Own is not { } own)
                return;
            slot.AmmoInPack = own.Pool;
        }
        else
        {
            // With no suit clip size yet, the pack is left untouched.
            if (ClipSize <= 0)
                return;
            var stock = SuitGunStock.Split(Loan.SuitClip, Loan.SuitReserve, ClipSize, slot.BulletsMaxCap);
            slot.AmmoInPack = stock.Item2 * slot.CostOfBullet;
        }
        // Refreshes the slot UI and forces an ammo sync after the write.
        storage.UpdateSlotAmmoUI(InventorySlot.GearSpecial);
        PlayerBackpackManager.ForceLocalAmmoStorageUpdate();
    }

    /// <summary>
    /// Drops the tracked gun, the timing, the sound claim and the ammo counts; AfterReload and
    /// Clear run it before taking on new state.
    /// </summary>
    private static void Forget()
    {
        _gun = IntPtr.Zero;
        _timedArchetype = IntPtr.Zero;
        Clock.Stop();
        MechGunSound.Release();
        _overflow = 0;
        _pack = 0;
        _clip = 0;
        _reloading = false;
    }

    /// <summary>
    /// Null when there is no local player, when the item was collected or when it is not a
    /// BulletWeapon.
    /// </summary>
    private static BulletWeapon Wielded()
    {
        var item = ForgeCore.Players.Local?.Inventory?.WieldedItem;
        return item != null && !item.WasCollected ? item.TryCast<BulletWeapon>() : null;
    }
}
