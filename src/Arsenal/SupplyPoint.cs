using System;
using System.Collections.Generic;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// One spawned supply point and its bays. <see cref="SupplyRule.Supply"/> limits how often the
/// whole point gives, zero meaning without limit. An emptied bay stocks again once
/// <see cref="SupplyRule.Restock"/> has elapsed.
/// </summary>
internal sealed class SupplyPoint
{
    /// <summary>
    /// Each bay is either Empty for good, Stocked and lying, or Waiting for its restock time in
    /// _due.
    /// </summary>
    private enum Bay : byte { Empty, Stocked, Waiting }

    private readonly Bay[] _bays;
    private readonly float[] _due;

    internal SupplyPoint(SupplyRule rule, int racks)
    {
        Rule = rule;
        // A point always has at least one bay, even when racks is zero or negative.
        _bays = new Bay[Math.Max(1, racks)];
        _due = new float[_bays.Length];
    }

    internal SupplyRule Rule { get; }
    internal int Given { get; private set; }
    internal int Racks { get => _bays.Length; }

    /// <summary>Nothing in the set can give again.</summary>
    internal bool Spent
    {
        get
        {
            // Any bay that is stocked or waiting can still give, whatever the supply says.
            foreach (Bay bay in _bays)
                if (bay != Bay.Empty)
                    return false;
            return !CanGive;
        }
    }

    /// <summary>
    /// Given counts every stocking, both the first laying and each restock. With Supply 3, three
    /// stockings are allowed, however they fall across the bays.
    /// </summary>
    private bool CanGive { get => Rule.Supply == 0 || Given < Rule.Supply; }

    internal bool IsStocked(int bay) => _bays[bay] == Bay.Stocked;

    /// <summary>Stocks every bay the supply allows when the level begins.</summary>
    internal List<int> Start()
    {
        List<int> laid = new(_bays.Length);
        for (int bay = 0; bay < _bays.Length; bay++)
        {
            // Bays are filled in order, so with Supply 2 and four racks, only bays 0 and 1 are
            // laid and the rest stay Empty.
            if (!CanGive)
                break;
            Given++;
            _bays[bay] = Bay.Stocked;
            laid.Add(bay);
        }

        return laid;
    }

    /// <summary>
    /// The bay was just emptied. While the supply lasts it waits out the restock; otherwise it
    /// stays empty.
    /// </summary>
    internal void Taken(int bay, float now)
    {
        // An out-of-range bay, or one that is not stocked, is ignored, so a repeated take cannot
        // count twice.
        if (bay < 0 || bay >= _bays.Length || _bays[bay] != Bay.Stocked)
            return;

        if (!CanGive)
        {
            _bays[bay] = Bay.Empty;
            return;
        }

        // The restock is counted when the bay is taken, not when it comes due. A waiting bay has
        // already used its share, so it is not checked against the supply again in Due.
        Given++;
        _bays[bay] = Bay.Waiting;
        _due[bay] = now + Rule.Restock;
    }

    /// <summary>Every bay whose restock has come due, now stocked again.</summary>
    internal void Due(float now, List<int> ready)
    {
        ready.Clear();
        for (int bay = 0; bay < _bays.Length; bay++)
        {
            // A bay is due once now reaches _due, so a zero restock stocks it on the next call.
            if (_bays[bay] != Bay.Waiting || now < _due[bay])
                continue;
            _bays[bay] = Bay.Stocked;
            ready.Add(bay);
        }
    }

    /// <summary>
    /// What is still ahead of them. Stored as a delta because the running clock does not carry
    /// across a load.
    /// </summary>
    internal SupplySnapshot Capture(float now)
    {
        float[] left = new float[_bays.Length];
        byte[] bays = new byte[_bays.Length];
        for (int bay = 0; bay < _bays.Length; bay++)
        {
            bays[bay] = (byte)_bays[bay];
            // Only waiting bays carry time left. A due time already past is saved as 0, so it
            // restocks at once after the load.
            left[bay] = _bays[bay] == Bay.Waiting ? Math.Max(0f, _due[bay] - now) : 0f;
        }
        return new SupplySnapshot(Given, bays, left);
    }

    /// <returns>
    /// <c>false</c> when the saved layout does not fit this point's bays; otherwise
    /// <paramref name="laid"/> holds the bays that are stocked.
    /// </returns>
    internal bool Restore(SupplySnapshot saved, float now, out List<int> laid)
    {
        laid = new List<int>(_bays.Length);
        // A negative Given is refused, along with any layout whose length differs from this
        // point's bays.
        if (saved.Bays.Length != _bays.Length || saved.Left.Length != _bays.Length || saved.Given < 0)
            return false;

        Given = saved.Given;
        for (int bay = 0; bay < _bays.Length; bay++)
        {
            // Due times are rebuilt against the new clock: 4 seconds left at now 100 becomes due
            // at 104.
            _bays[bay] = (Bay)saved.Bays[bay];
            _due[bay] = now + saved.Left[bay];
            if (_bays[bay] == Bay.Stocked)
                laid.Add(bay);
        }
        return true;
    }

    /// <summary>
    /// Takes over a state whose layout does not fit: bays still lying stay stocked, the others
    /// wait out a restock while the supply lasts.
    /// </summary>
    internal void Adopt(bool[] lying, int given, float now)
    {
        Given = given;
        for (int bay = 0; bay < _bays.Length; bay++)
        {
            // A lying array shorter than the bays counts the missing ones as not lying.
            if (bay < lying.Length && lying[bay])
                _bays[bay] = Bay.Stocked;
            else if (!CanGive)
                _bays[bay] = Bay.Empty;
            else
            {
                // Each bay that is not lying takes one more from the supply, in bay order, until
                // CanGive fails. The bays after that are left empty.
                Given++;
                _bays[bay] = Bay.Waiting;
                _due[bay] = now + Rule.Restock;
            }
        }
    }
}

internal sealed record SupplySnapshot(int Given, byte[] Bays, float[] Left);
