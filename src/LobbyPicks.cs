using System;
using System.Buffers.Binary;

namespace ForgeOrdnance;

/// <summary>A member's lobby picks as a lobby value: a count byte, then each definition key as four
/// little-endian bytes.</summary>
internal static class LobbyPicks
{
    internal static byte[] Encode(ReadOnlySpan<uint> keys)
    {
        if (keys.Length > OrdnanceId.MaxLoadout)
            throw new ArgumentOutOfRangeException(nameof(keys), "At most " + OrdnanceId.MaxLoadout + " picks.");
        var bytes = new byte[1 + 4 * keys.Length];
        bytes[0] = (byte)keys.Length;
        for (int i = 0; i < keys.Length; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(1 + 4 * i), keys[i]);
        return bytes;
    }

    /// <summary>The number of keys written into <paramref name="into"/>, or -1 when the bytes are
    /// malformed or hold more keys than it can take.</summary>
    internal static int Decode(byte[] bytes, uint[] into)
    {
        if (bytes == null || bytes.Length < 1) return -1;
        int count = bytes[0];
        if (count > OrdnanceId.MaxLoadout || count > into.Length || bytes.Length != 1 + 4 * count) return -1;
        for (int i = 0; i < count; i++)
            into[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(1 + 4 * i));
        return count;
    }
}
