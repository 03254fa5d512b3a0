using System;
using System.Collections.Generic;

namespace ForgeOrdnance;

/// <summary>The hosts' casting slots, carried across the checkpoint round trip so that every
/// cooldown and use count survives a reload.</summary>
internal sealed class SlotSnapshot {
    /// <summary>
    /// Each entry is 8 + 4 + 4 + 8 bytes at offsets 0, 8, 12 and 16, so three entries take 4 + 72 =
    /// 76 bytes.
    /// </summary>
    private const int EntryBytes = 24; // u64 + u32 + f64 + i32

    public readonly record struct Entry(ulong Player, uint Key, double CooldownRemaining, int Uses);

    public SlotSnapshot(IReadOnlyList<Entry> entries) => Entries = entries;

    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>4-byte count then 24 bytes per host: u64 player, u32 throw key, i32 uses spent,
    /// f64 seconds of cooldown left.</summary>
    public byte[] Encode() {
        var bytes = new byte[4 + Entries.Count * EntryBytes];
        // TryWriteBytes uses the machine's byte order, so a copy read back on a machine with the
        // other order would decode wrongly.
        BitConverter.TryWriteBytes(bytes.AsSpan(0), Entries.Count);
        for (var i = 0; i < Entries.Count; i++) {
            var span = bytes.AsSpan(4 + i * EntryBytes);
            BitConverter.TryWriteBytes(span, Entries[i].Player);
            BitConverter.TryWriteBytes(span[8..], Entries[i].Key);
            // Uses is written at offset 12, before the cooldown at 16; Decode must read the same
            // offsets even though the record lists the cooldown first.
            BitConverter.TryWriteBytes(span[12..], Entries[i].Uses);
            BitConverter.TryWriteBytes(span[16..], Entries[i].CooldownRemaining);
        }
        return bytes;
    }

    public static SlotSnapshot Decode(ReadOnlySpan<byte> data) {
        if (data.Length < 4) return null;
        var count = BitConverter.ToInt32(data);
        // The length must match the count exactly, so trailing or missing bytes refuse the whole
        // snapshot. The long cast keeps a huge count from overflowing the product.
        if (count < 0 || data.Length != 4 + (long)count * EntryBytes) return null;
        var entries = new Entry[count];
        for (var i = 0; i < count; i++) {
            var span = data.Slice(4 + i * EntryBytes);
            var cooldown = BitConverter.ToDouble(span[16..]);
            // One bad cooldown rejects the whole snapshot rather than dropping the entry, so
            // partial state is never restored.
            if (!double.IsFinite(cooldown) || cooldown < 0) return null; // negative, NaN and infinity are refused
            entries[i] = new Entry(BitConverter.ToUInt64(span), BitConverter.ToUInt32(span[8..]),
                cooldown, BitConverter.ToInt32(span[12..]));
        }
        return new SlotSnapshot(entries);
    }
}
