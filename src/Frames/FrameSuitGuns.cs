using System;

namespace ForgeOrdnance.Frames;

/// <summary>The frame's own side of the combat suit's gun: which of the two guns stands in
/// the special slot, which is asked for, and what the suit's rifle still carries. The slot's
/// machinery lives in ForgeCore (SpecialSlot).</summary>
internal sealed class SuitGunLoan
{
    /// <summary>
    /// The slot is shared with other features, so this class never takes it directly; it only holds
    /// a lease, and the refusal text is passed through for when the slot says no.
    /// </summary>
    public SuitGunLoan(ForgeCore.SpecialSlot slot, Func<string> refusal)
    {
        _slot = slot;
        _refusal = refusal;
    }

    private readonly ForgeCore.SpecialSlot _slot;
    private readonly Func<string> _refusal;
    private ForgeCore.SpecialSlotLease? _lease;

    /// <summary>The name on the lease, so a trace says whose lease is whose.</summary>
    public const string Owner = "EvtaNix." + nameof(ForgeOrdnance) + "." + nameof(Frames);

    /// <summary>In the suit.</summary>
    public bool Piloting { get; private set; }

    /// <summary>What is in the slot as far as we know.</summary>
    public LoanGun InSlot { get; private set; }

    /// <summary>Asked for, awaiting the host's echo.</summary>
    public LoanGun? Pending { get; private set; }

    /// <summary>The suit's rifle has no rounds left in its clip or its reserve.</summary>
    public bool SuitSpent { get; private set; }

    /// <summary>What the suit's rifle carries in its clip.</summary>
    public int SuitClip { get; private set; }

    /// <summary>The suit's spare rounds.</summary>
    public int SuitReserve { get; private set; }

    public bool Leased => _lease is { Held: true };

    /// <summary>We hold the slot and the lease is ready.</summary>
    public bool SlotReady => _lease is { Held: true, Ready: true };

    /// <summary>The player's own special weapon as the slot remembers it.</summary>
    public ForgeCore.OwnSpecialWeapon? Own => _slot.Own;

    /// <summary>Boards the suit; the gun to ask the host for, or null when nothing needs asking.</summary>
    public LoanGun? Board(int suitClip, int suitReserve, string? slotGearJson, uint slotChecksum)
    {
        // The lease is taken only when not already held, so boarding again while aboard keeps the
        // same lease instead of taking a second one.
        if (!Leased) _lease = _slot.Take(Owner, _refusal);
        if (slotGearJson is not null) _slot.Remember(slotGearJson, slotChecksum);
        Piloting = true;
        SuitClip = suitClip; SuitReserve = suitReserve;
        // Counts of zero or below both mark the rifle spent, so a negative figure never lets the
        // suit gun be asked for.
        SuitSpent = suitClip + suitReserve <= 0;
        var asked = Ask(LoanGun.Suit);
        // A non-null answer means the suit gun request went out. Otherwise the player's gun is
        // asked back only if the slot says it is away and still remembers it.
        if (asked is not null || !_slot.OwnAway || _slot.Own is null) return asked;
        // The suit gun cannot be asked for while the player's gun is away: ask for that one back.
        Pending = LoanGun.Own;
        return LoanGun.Own;
    }

    /// <summary>The key asked for the other gun. Null when there is nothing to do: not piloting,
    /// already pending, the lease not usable, or the gun cannot be asked for.</summary>
    public LoanGun? Toggle()
    {
        // A suspended lease blocks swaps even while it is held, and so does a request still
        // waiting on the host.
        if (!Piloting || Pending is not null || _lease is not { Held: true, Suspended: false }) return null;
        return Ask(InSlot == LoanGun.Suit ? LoanGun.Own : LoanGun.Suit);
    }

    /// <summary>The suit's rifle emptied: it is marked spent, and with the suit gun in the slot
    /// and nothing pending the player's gun is asked for.</summary>
    public LoanGun? SuitEmpty()
    {
        SuitClip = SuitReserve = 0;
        SuitSpent = true;
        if (InSlot != LoanGun.Suit || Pending is not null) return null;
        return Ask(LoanGun.Own);
    }

    /// <summary>The pilot left the suit. With the player's gun already in the slot and nothing
    /// pending the lease is released; otherwise the player's gun is asked back.</summary>
    public LoanGun? Leave()
    {
        Piloting = false;
        // The lease is released here only when nothing is in flight. A pending request must be
        // echoed first, or the slot would be let go mid-swap.
        if (InSlot == LoanGun.Own && Pending is null) { Release(); return null; }
        return ReturnOwn();
    }

    /// <summary>The seat fell from under us: nothing is expected any more and the lease goes.</summary>
    public void Withdraw()
    {
        Piloting = false;
        Pending = null;
        InSlot = LoanGun.Own;
        Release();
    }

    /// <summary>Ask for the player's gun back, taking the lease again if it was lost.</summary>
    public LoanGun ReturnOwn()
    {
        if (!Leased) _lease = _slot.Take(Owner, _refusal);
        Piloting = false;
        Pending = LoanGun.Own;
        return LoanGun.Own;
    }

    /// <summary>Host never answered: with a request out, the player's gun is asked for instead.</summary>
    public LoanGun? TimedOut()
    {
        // A timeout with nothing pending has no effect. Any other outstanding request is turned
        // into a request for the player's gun, so the player is not left stuck with the suit gun.
        if (Pending is null) return null;
        Pending = LoanGun.Own;
        return LoanGun.Own;
    }

    /// <summary>A reconcile brought the asked gun in.</summary>
    public void Arrived(LoanGun gun)
    {
        // Echoes that do not match the pending request are ignored, so a stale or duplicate
        // reconcile cannot change InSlot.
        if (Pending != gun) return;
        InSlot = gun;
        Pending = null;
        // The player's gun is back: the slot is told, and the lease goes once nobody pilots.
        if (gun == LoanGun.Own)
        {
            _slot.OwnReturned();
            // While piloting, the lease stays so the suit gun can be asked for again.
            if (!Piloting) Release();
        }
    }

    /// <summary>The host put the player's gun back.</summary>
    public void Lost(bool ownInSlot)
    {
        InSlot = LoanGun.Own;
        Pending = null;
        if (ownInSlot) _slot.OwnReturned();
        // Piloting keeps the lease even after the host forced the player's gun back.
        if (!Piloting) Release();
    }

    /// <summary>The suit's rifle now holds this much in its clip and its reserve.</summary>
    public void KeepSuit(int clip, int reserve) { SuitClip = clip; SuitReserve = reserve; }

    /// <summary>No longer aboard: nothing is pending and the lease goes.</summary>
    public void Clear()
    {
        Piloting = SuitSpent = false;
        InSlot = LoanGun.Own;
        Pending = null; SuitClip = SuitReserve = 0;
        Release();
    }

    private void Release()
    {
        _lease?.Dispose(); _lease = null;
    }

    /// <summary>Which gun to ask for, recorded only once it will be asked for.</summary>
    private LoanGun? Ask(LoanGun gun)
    {
        // The suit gun is refused when not aboard or when it has no rounds.
        if (gun == LoanGun.Suit && (!Piloting || SuitSpent || SuitClip + SuitReserve <= 0)) return null;
        // Asking for what is already in the slot does nothing, unless another gun is pending; then
        // the request is recorded and overrides it.
        if (gun == InSlot && Pending is null) return null;
        Pending = gun;
        return gun;
    }
}

/// <summary>The rounds a gun brings into the slot.</summary>
internal readonly record struct SlotRounds(int Clip, int Reserve, int ClipSize, int ReserveMax);

internal static class SuitGunStock
{
    /// <summary>Splits rounds into a clip no larger than the clip size, what the pack holds, and the overflow.</summary>
    public static (int, int, int) Split(int clip, int reserve, int maxClip, int packCap)
    {
        // A negative clip size or pack cap counts as zero. Example: clip 40, reserve 100, maxClip
        // 30, packCap 80 gives clip 30, spare 110, pack 80 and overflow 30.
        var clipped = Math.Min(clip, Math.Max(0, maxClip));
        var spare = clip - clipped + reserve;
        var packed = Math.Min(spare, Math.Max(0, packCap));
        return (clipped, packed, spare - packed);
    }

    /// <summary>The rounds the pending gun brings into the slot, or null with nothing pending.</summary>
    public static SlotRounds? Incoming(SuitGunLoan loan, int clipSize, float costOfBullet, int suitStock)
    {
        switch (loan.Pending)
        {
            case LoanGun.Suit:
                // A clip size of zero or less means the clip is not capped.
                var clip = clipSize > 0 ? Math.Min(loan.SuitClip, clipSize) : loan.SuitClip;
                var reserve = loan.SuitClip - clip + loan.SuitReserve;
                // ReserveMax is the suit stock less a full clip, but never below what is actually
                // carried. Example: clip 20, reserve 50, clipSize 30, stock 100 gives clip 20,
                // reserve 50 and max of (100−30, 50) = 70.
                return new SlotRounds(clip, reserve, clipSize, Math.Max(suitStock - Math.Max(clipSize, clip), reserve));
            case LoanGun.Own when loan.Own is { } own:
                // The player's ammo pool is turned into rounds by its cost per bullet; a cost of
                // zero or less gives 0 rounds. Example: pool 25 at cost 2.5 gives 10.
                return new SlotRounds(own.Clip, costOfBullet > 0f ? (int)MathF.Round(own.Pool / costOfBullet) : 0, 0, 0);
            default:
                return null;
        }
    }
}

/// <summary>The suit gun's handling multipliers, with the siege stance's on top while sieged.</summary>
internal static class GunHandling
{
    public static float Recoil(WeaponSpec weapon, SiegeSpec? siege, bool sieged)
        => weapon.RecoilMultiplier * (sieged && siege != null ? siege.RecoilMultiplier : 1f);

    public static float Reload(WeaponSpec weapon, SiegeSpec? siege, bool sieged)
        => weapon.ReloadMultiplier * (sieged && siege != null ? siege.ReloadMultiplier : 1f);

    public static float Damage(bool suitGun, WeaponSpec weapon, SiegeSpec? siege, bool sieged)
    {
        if (!suitGun) return 1f;
        return weapon.DamageMultiplier * (sieged && siege != null ? siege.DamageMultiplier : 1f);
    }

    public static float FireRate(bool suitGun, SiegeSpec? siege, bool sieged)
    {
        // The fire-rate bonus applies only to the suit gun while sieged with a siege spec; in
        // every other case it is 1.
        if (!(suitGun && sieged) || siege == null) return 1f;
        return siege.FireRateMultiplier;
    }
}
