using System;
using System.Collections.Generic;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// One loan's clock and ending. Going down or dropping ends it at once; an empty
/// weapon ends it once the loan has settled and the weapon has stayed empty for
/// <see cref="LastShotSeconds"/>.
/// </summary>
internal sealed class HeavyLoan
{
    /// <summary>No ammunition is judged before the throw has had time to start firing.</summary>
    public const float SettleSeconds = 1.5f;

    /// <summary>How long the weapon must stay empty before the loan ends.</summary>
    public const float LastShotSeconds = 0.6f;

    /// <summary>
    /// NaN means the weapon is not being watched as empty right now.
    /// </summary>
    private float _emptySince = float.NaN;

    public HeavyLoan(float startedAt) => StartedAt = startedAt;

    public LoanEnd Ended { get; private set; }
    public float StartedAt { get; }

    /// <summary>
    /// Polls the loan. Returns the reason on the poll that ends it, and
    /// <see cref="LoanEnd.None"/> on every other poll.
    /// </summary>
    public LoanEnd Update(float now, int clip, int reserve, bool dropPressed, bool down)
    {
        // Once ended, later polls return None, so the caller sees the reason exactly once.
        if (Ended != LoanEnd.None) return LoanEnd.None;

        // Going down or letting go ends the loan before an empty weapon is considered.
        if (down)
            Ended = LoanEnd.Down;
        else if (dropPressed)
            Ended = LoanEnd.Dropped;
        else if (clip > 0 || reserve > 0)
            _emptySince = float.NaN;
        else if (float.IsNaN(_emptySince))
            _emptySince = now;
        else if (now - StartedAt >= SettleSeconds && now - _emptySince >= LastShotSeconds)
            Ended = LoanEnd.Empty;

        return Ended;
    }
}

/// <summary>
/// The host's budget for one weapon's declared launcher. Shots must arrive with rising
/// sequence numbers starting at 1, from near the observed origin, and are spaced by
/// the launcher's interval until the ammunition runs out.
/// </summary>
internal sealed class LauncherLoan
{
    internal const float OriginTolerance = 2.4f;

    internal readonly System.Guid Identity;
    internal readonly HeavyWeaponSpec Spec;
    internal readonly uint GearChecksum;
    private readonly float _interval;
    private float _nextShot;
    private uint _lastShot;
    internal int Remaining { get; private set; }

    internal LauncherLoan(HeavyWeaponSpec spec, uint gearChecksum,
        int ammunition, float interval, float createdAt, System.Guid? identity = null)
    {
        // Without a grenade, ammunition or a finite positive cadence there is nothing to budget,
        // so construction fails.
        if (spec.Grenade is null || ammunition <= 0 || !float.IsFinite(interval)
            || interval <= 0 || !float.IsFinite(createdAt))
            throw new System.ArgumentException("Invalid host launcher budget or cadence.");
        Identity = identity ?? System.Guid.NewGuid();
        Spec = spec;
        GearChecksum = gearChecksum;
        Remaining = ammunition;
        _interval = interval;
        _nextShot = createdAt;
    }

    internal bool TrySchedule(System.Guid identity, uint sequence, float now,
        float originDistanceSquared, out float delay, out string reason)
    {
        delay = 0;
        // Checks run in this order and the first failure is reported. A sequence equal to the last
        // one counts as stale, so each shot is accepted once.
        reason = identity != Identity ? "wrong loan identity"
            : (sequence == 0 || sequence <= _lastShot) ? "stale shot identity"
            : originDistanceSquared > OriginTolerance * OriginTolerance || !float.IsFinite(originDistanceSquared) ? "origin outside host-observed reach"
            : !float.IsFinite(now) || now < 0 ? "invalid host time"
            : Remaining <= 0 ? "loan ammunition exhausted"
            : "";
        if (reason.Length != 0) return false;

        // Fires at the later of now and the next free slot. Example: interval 0.5, next slot 10.0,
        // now 9.8 gives a delay of 0.2, and the next slot becomes 10.5.
        var fire = Math.Max(now, _nextShot);
        var following = fire + _interval;
        // Every failure returns before any state changes, so a refused shot costs no ammunition
        // and leaves the sequence unused.
        if (!float.IsFinite(fire) || !float.IsFinite(following)) { reason = "fire schedule overflowed"; return false; }
        Remaining--;
        _lastShot = sequence;
        _nextShot = following;
        delay = fire - now;
        return true;
    }
}

/// <summary>
/// The host's record of which players hold a loan, each with the summoner, throw and
/// attempt that armed it, and which of those loans are stashed.
/// </summary>
internal sealed class LoanBook
{
    private readonly Dictionary<ulong, (ulong Summoner, uint Throw, uint Attempt)> _loans = new();
    private readonly Dictionary<ulong, bool> _stashed = new();

    /// <summary>Records a loan for the player, replacing any earlier one.</summary>
    public void Commit(ulong summoner, uint throwId, ulong player, uint attempt) =>
        _loans[player] = (summoner, throwId, attempt);

    /// <summary>
    /// Settles the player's loan, but only when the summoner, throw and attempt match
    /// the ones it was committed with.
    /// </summary>
    public bool Release(ulong summoner, uint throwId, ulong player, uint attempt)
    {
        // All three identifiers must match, so a late release from an older throw or attempt does
        // not end a newer loan.
        if (!_loans.TryGetValue(player, out var loan)
            || loan.Summoner != summoner || loan.Throw != throwId || loan.Attempt != attempt)
            return false;
        _stashed.Remove(player);
        return _loans.Remove(player);
    }

    /// <summary>Marks the matching loan as stashed; false when no loan matches.</summary>
    public bool Stash(ulong summoner, uint throwId, ulong player, uint attempt)
    {
        if (!_loans.TryGetValue(player, out var loan)
            || loan.Summoner != summoner || loan.Throw != throwId || loan.Attempt != attempt)
            return false;
        // False means the marker has not yet gone. TryAdd keeps a stash that is already under way.
        _stashed.TryAdd(player, false);
        return true;
    }

    /// <summary>
    /// The marked state to show for a player. Without a stashed loan it is the marker
    /// itself; with one it reads marked, and the stash ends once the marker has gone
    /// and come back.
    /// </summary>
    public bool Observe(ulong player, bool marked)
    {
        if (!_stashed.TryGetValue(player, out var occluded))
            return marked;

        // While stashed the player always reads marked. The stash ends only after the marker has
        // gone false and then come back true.
        if (!marked)
            _stashed[player] = true;
        else if (occluded)
            _stashed.Remove(player);

        return true;
    }

    public bool HasLoan(ulong player) => _loans.ContainsKey(player);

    public bool Any => _loans.Count > 0;

    /// <summary>
    /// Drops every loan whose player is no longer borrowing and reports each one to
    /// <paramref name="released"/>.
    /// </summary>
    internal void ReconcileLoans(Func<ulong, bool> isStillBorrowing, Action<ulong> released)
    {
        // Players are gathered first and removed after the loop, so the callback runs outside the
        // dictionary's enumeration.
        System.Collections.Generic.List<ulong>? abandoned = null;
        foreach (var e in _loans)
        {
            if (isStillBorrowing(e.Key))
                continue;
            (abandoned ??= new()).Add(e.Key);
        }
        if (abandoned == null)
            return;
        foreach (var player in abandoned)
        {
            _loans.Remove(player);
            _stashed.Remove(player);
            released(player);
        }
    }

    public void Clear()
    {
        _loans.Clear();
        _stashed.Clear();
    }
}
