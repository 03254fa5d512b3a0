using System;

namespace ForgeOrdnance.Frames;

/// <summary>
/// The shells in the air, each in a slot of its own that keeps its place while it flies, so a
/// flight can be changed in place by ref. Slots are walked up to Capacity; a dead one is skipped.
/// </summary>
internal sealed class FrameRocketFlights<T>
{
    private T[] _slots = new T[32];
    private bool[] _live = new bool[32];

    /// <summary>The shells in the air.</summary>
    internal int Count { get; private set; }

    internal int Capacity => _slots.Length;

    internal bool IsLive(int slot) => _live[slot];

    internal ref T At(int slot) => ref _slots[slot];

    /// <summary>Flies another shell in the first free slot; with none free there are twice as many.</summary>
    internal void Add(T flight)
    {
        int slot = Array.IndexOf(_live, false);
        if (slot < 0)
        {
            slot = _slots.Length;
            Array.Resize(ref _slots, slot * 2);
            Array.Resize(ref _live, slot * 2);
        }
        _slots[slot] = flight;
        _live[slot] = true;
        Count++;
    }

    /// <summary>
    /// Frees a landing shell's slot, leaving its flight readable until the landing is done; true when
    /// this landing deals the blast, which only the host's does.
    /// </summary>
    internal bool Settle(int slot, bool isHost)
    {
        if (!_live[slot]) return false;
        _live[slot] = false;
        Count--;
        return isHost;
    }

    internal void Reset()
    {
        Array.Clear(_slots);
        Array.Clear(_live);
        Count = 0;
    }
}
