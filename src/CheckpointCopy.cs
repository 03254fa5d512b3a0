using System;

namespace ForgeOrdnance;

/// <summary>The private overlay in the checkpoint copy: a 4-byte int32 section length, then the
/// section, then the game's own content.</summary>
internal static class CheckpointCopy {
    /// <summary>
    /// The section length is written first so TrySplit can find where the game's content starts; an
    /// empty section still takes the 4 bytes.
    /// </summary>
    public static byte[] Join(ReadOnlySpan<byte> slots, ReadOnlySpan<byte> content) {
        var bytes = new byte[4 + slots.Length + content.Length];
        BitConverter.TryWriteBytes(bytes, slots.Length);
        slots.CopyTo(bytes.AsSpan(4));
        content.CopyTo(bytes.AsSpan(4 + slots.Length));
        return bytes;
    }

    /// <summary>False when the copy holds no valid section length; both outputs are then null.</summary>
    public static bool TrySplit(byte[] copy, out byte[] slots, out byte[] content) {
        slots = content = null;
        if (copy == null || copy.Length < 4) return false;
        var length = BitConverter.ToInt32(copy);
        // Checking the length against the bytes left keeps a corrupt prefix from slicing past the
        // end; a length equal to that remainder yields empty content.
        if (length < 0 || length > copy.Length - 4) return false;
        // Both outputs are copies, so changing them later does not change the copy passed in.
        slots = copy.AsSpan(4, length).ToArray();
        content = copy.AsSpan(4 + length).ToArray();
        return true;
    }
}
