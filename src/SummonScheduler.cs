using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeOrdnance;

/// <summary>A throw waiting out its flight, by value. <see cref="Overrides"/> carries the values
/// in force at the moment of the throw. <see cref="Dimension"/> is -1 when unknown.</summary>
internal readonly record struct PendingSummon(
    ulong Thrower,
    uint ThrowId,
    uint Key,
    float X,
    float Y,
    float Z,
    double ArriveAt,
    bool Developer = false,
    OrdnanceArrivalMode Arrival = OrdnanceArrivalMode.Drop,
    float Yaw = 0f,
    int Dimension = -1,
    IReadOnlyDictionary<string, double> Overrides = null);

/// <summary>The flights in flight for this session, keyed by (thrower, throw id).</summary>
internal sealed class SummonScheduler {
    private readonly List<PendingSummon> _pending = [];

    public int Count => _pending.Count;

    /// <summary>The pending entry for this throw, if any — the duplicate guard behind
    /// <see cref="Add"/>.</summary>
    public bool Has(ulong thrower, uint throwId)
        => _pending.Any(p => p.Thrower == thrower && p.ThrowId == throwId);

    /// <summary>Schedules a flight. A second flight with the same thrower and throw id is
    /// refused with an exception.</summary>
    public void Add(PendingSummon summon) {
        // The check is a linear scan over every pending flight, so Add costs O(n) per throw.
        if (Has(summon.Thrower, summon.ThrowId)) {
            throw new InvalidOperationException(
                $"Throw {summon.ThrowId} of {summon.Thrower} is already scheduled.");
        }

        _pending.Add(summon);
    }

    /// <summary>Removes every flight due at <paramref name="now"/> and puts it into
    /// <paramref name="due"/>, oldest arrival first (insertion order breaks ties).
    /// <para>Nothing due is the common case and allocates nothing. Due flights are removed in
    /// place, the survivors moving down to fill the gap.</para></summary>
    public void TakeDue(double now, List<PendingSummon> due) {
        due.Clear();
        if (_pending.Count == 0) { return; }

        var first = 0;
        // This scan stops at the first due flight, so the rewrite below leaves the earlier flights
        // where they are.
        while (first < _pending.Count && _pending[first].ArriveAt > now) { ++first; }
        // Returning here leaves due empty and the list untouched; no compaction or sort runs.
        if (first == _pending.Count) { return; } // the common tick: one compare per flight

        var keep = first;
        for (var i = first; i < _pending.Count; ++i) {
            var pending = _pending[i];
            // A flight is due when ArriveAt equals now, not only when it is past it.
            if (pending.ArriveAt <= now) { due.Add(pending); }
            else { _pending[keep++] = pending; }
        }

        // At this point keep counts the survivors; everything past it is stale after the
        // compaction.
        _pending.RemoveRange(keep, _pending.Count - keep);

        // Oldest first, by a stable insertion sort: the due set is small.
        for (var i = 1; i < due.Count; ++i) {
            var pending = due[i];
            var slot = i;
            // Strict greater-than never moves a flight past an equal one, so flights with the same
            // ArriveAt stay in insertion order.
            while (slot > 0 && due[slot - 1].ArriveAt > pending.ArriveAt) {
                due[slot] = due[slot - 1];
                --slot;
            }

            due[slot] = pending;
        }
    }

    /// <summary>Drops every pending flight and returns how many there were.</summary>
    public int Clear() {
        var cleared = _pending.Count;
        _pending.Clear();
        return cleared;
    }
}
