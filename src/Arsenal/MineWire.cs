using System;
using System.Buffers.Binary;

namespace ForgeOrdnance.Arsenal;

/// <summary>One planned shell: its offset to the right and forward, and its time.</summary>
internal readonly struct PlannedShell
{
    public readonly float Right, Forward, Time;
    public PlannedShell(float right, float forward, float time) { Right = right; Forward = forward; Time = time; }
}

/// <summary>
/// The compact wire form of one burst of mines: a header, then one packed word per
/// mine giving its offset from the origin.
///
/// <code>
/// 0      byte     count   the words that follow, 1..36
/// 1      uint64   lying
/// 9      uint64   burst
/// 17     float    originX the point the offsets below are taken from
/// 21     float    originY
/// 25     float    originZ
/// 29     uint32   definition
/// 33     4 bytes  one word each:
///          bits 0-11   x offset, -ReachMetres..ReachMetres
///          bits 12-23  z offset, -ReachMetres..ReachMetres
///          bits 24-31  y offset, -ClimbMetres..ClimbMetres
/// </code>
/// </summary>
internal static class MineWire
{
    public const int HeaderBytes = 33;

    /// <summary>
    /// The largest horizontal and vertical offsets a packed word holds; larger ones
    /// are clamped.
    /// </summary>
    public const float ReachMetres = 41f, ClimbMetres = 2.55f;

    public static byte[] Encode(float[] positions, int count, ulong lying, ulong burst,
        float originX, float originY, float originZ, uint definition)
    {
        // Count is written as one byte and TryDecode accepts only 1 to 36, so callers keep bursts
        // within that.
        var bytes = new byte[HeaderBytes + count * 4];
        bytes[0] = (byte)count;
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(1), lying);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(9), burst);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(17), originX);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(21), originY);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(25), originZ);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(29), definition);
        for (var i = 0; i < count; i++)
        {
            // Offsets are taken from the origin. With 12 bits over 82 m each step is about 0.02 m;
            // 8 bits over 5.1 m is also about 0.02 m a step.
            var x = Pack(positions[i * 3] - originX, ReachMetres, 12);
            var z = Pack(positions[i * 3 + 2] - originZ, ReachMetres, 12);
            var y = Pack(positions[i * 3 + 1] - originY, ClimbMetres, 8);
            // x in bits 0-11, z in 12-23, y in 24-31: the same layout TryDecode reads.
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(HeaderBytes + i * 4), x | z << 12 | y << 24);
        }
        return bytes;
    }

    public static bool TryDecode(byte[] bytes, out float[] positions, out int count,
        out ulong lying, out ulong burst, out uint definition)
    {
        positions = Array.Empty<float>();
        count = 0;
        lying = burst = 0;
        definition = 0;
        if (bytes.Length < HeaderBytes)
            return false;
        count = bytes[0];
        // The length must match count exactly, so trailing or missing bytes reject the whole
        // burst.
        if (count < 1 || count > DeployableSpec.MaxMines || bytes.Length != HeaderBytes + count * 4)
            return false;
        lying = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(1));
        burst = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(9));
        var x0 = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(17));
        var y0 = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(21));
        var z0 = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(25));
        // A non-finite origin would make every decoded position non-finite.
        if (!float.IsFinite(x0) || !float.IsFinite(y0) || !float.IsFinite(z0))
            return false;
        definition = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(29));
        positions = new float[count * 3];
        for (var i = 0; i < count; i++)
        {
            var word = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(HeaderBytes + i * 4));
            positions[i * 3] = x0 + Unpack(word & 0xfff, ReachMetres, 12);
            positions[i * 3 + 2] = z0 + Unpack(word >> 12 & 0xfff, ReachMetres, 12);
            // Shifting right by 24 leaves only the top 8 bits, so no mask is needed.
            positions[i * 3 + 1] = y0 + Unpack(word >> 24, ClimbMetres, 8);
        }
        return true;
    }

    private static uint Pack(float offset, float reach, int bits)
    {
        var top = (1u << bits) - 1;
        // Offset 0 maps to round(0.5 * 4095) = 2048, which decodes to about +0.01 m. Out-of-range
        // offsets are clamped to the edge values.
        return (uint)Math.Clamp((int)MathF.Round((offset + reach) / (2 * reach) * top), 0, (int)top);
    }

    private static float Unpack(uint packed, float reach, int bits) =>
        packed / (float)((1 << bits) - 1) * 2 * reach - reach;
}
