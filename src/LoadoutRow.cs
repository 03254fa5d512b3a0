using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ForgeOrdnance;

/// <summary>A loadout on the wire: a count and up to eight definition keys in slot order. It is
/// sent raw, so it stays blittable (33 bytes).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct LoadoutRow
{
    public byte Count;
    public fixed uint Keys[OrdnanceId.MaxLoadout];

    internal static LoadoutRow From(IReadOnlyList<uint> keys)
    {
        if (keys.Count > OrdnanceId.MaxLoadout)
            throw new ArgumentOutOfRangeException(nameof(keys), "A loadout holds at most " + OrdnanceId.MaxLoadout + " entries.");
        var row = new LoadoutRow { Count = (byte)keys.Count };
        for (int i = 0; i < keys.Count; i++) row.Keys[i] = keys[i];
        return row;
    }

    /// <summary>The keys, or null when the row claims more entries than it can hold.</summary>
    internal uint[]? ToKeys()
    {
        if (Count > OrdnanceId.MaxLoadout) return null;
        var keys = new uint[Count];
        for (int i = 0; i < Count; i++) keys[i] = Keys[i];
        return keys;
    }
}
