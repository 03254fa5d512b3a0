using System;
using System.Text;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// A shell as it crosses the network: the handful of numbers the striker acts on, and nothing
/// of the weapon it was cast from.
/// </summary>
internal readonly struct ShellRecord
{
    public readonly ShellLook Look;
    public readonly StrikeKind Kind;
    public readonly float X, Y, Z;
    public readonly float Top;
    public readonly float Fall;
    public readonly float Blast;

    public ShellRecord(ShellLook look, StrikeKind kind, float x, float y, float z,
        float top, float fall, float blast)
    {
        Look = look;
        Kind = kind;
        X = x;
        Y = y;
        Z = z;
        Top = top;
        Fall = fall;
        Blast = blast;
    }
}

/// <summary>
/// A finished strike's lasting ground effect: its kind, place, reach, clock and how much it
/// slows those inside it.
/// </summary>
internal readonly struct ZoneRecord
{
    public readonly StrikeKind Kind;
    public readonly float X, Y, Z;
    public readonly float Radius;
    public readonly float Seconds;
    public readonly float Slow;

    public ZoneRecord(StrikeKind kind, float x, float y, float z, float radius, float seconds, float slow = 1f)
    {
        Kind = kind;
        X = x;
        Y = y;
        Z = z;
        Radius = radius;
        Seconds = seconds;
        Slow = slow;
    }
}

/// <summary>
/// A fire support plane's run, set down as a pattern every client can play back the same way.
/// </summary>
internal readonly struct StrafeRecord
{
    public readonly float X, Y, Z;
    public readonly float DirX, DirZ;
    public readonly float Length;
    public readonly float Speed;
    public readonly float Lead;
    public readonly float HalfWidth;

    public StrafeRecord(float x, float y, float z, float dirX, float dirZ,
        float length, float speed, float lead, float halfWidth)
    {
        X = x;
        Y = y;
        Z = z;
        DirX = dirX;
        DirZ = dirZ;
        Length = length;
        Speed = speed;
        Lead = lead;
        HalfWidth = halfWidth;
    }
}

/// <summary>
/// Where a strike is about to land and how far it will reach, so a walker inside it can be
/// warned.
/// </summary>
internal readonly struct DangerRecord
{
    public readonly StrikeKind Kind;
    public readonly float X, Y, Z;
    public readonly float DirX, DirZ;
    public readonly StrikeFootprint Footprint;

    public DangerRecord(StrikeKind kind, float x, float y, float z, float dirX, float dirZ,
        StrikeFootprint footprint)
    {
        Kind = kind;
        X = x;
        Y = y;
        Z = z;
        DirX = dirX;
        DirZ = dirZ;
        Footprint = footprint;
    }

    /// <summary>
    /// True when the point lies within the footprint: a circle when it has a radius, otherwise
    /// a strip along the direction.
    /// </summary>
    public bool Covers(float x, float y, float z)
    {
        // Points more than 4 units above or below the strike never count, whatever the footprint.
        if (MathF.Abs(y - Y) > 4f)
            return false;

        float ox = x - X;
        float oz = z - Z;
        if (Footprint.Radius > 0f)
            return ox * ox + oz * oz <= Footprint.Radius * Footprint.Radius;

        // Along is the distance forward along the direction, and across is the sideways distance.
        // Both are true distances only when the direction has unit length.
        float along = ox * DirX + oz * DirZ;
        float across = ox * DirZ - oz * DirX;
        return along >= Footprint.Back && along <= Footprint.Front && MathF.Abs(across) <= Footprint.HalfWidth;
    }
}

/// <summary>
/// A laser round's state as it crosses the network: its phase, place, height band, drift and
/// the time it has left.
/// </summary>
internal readonly struct LaserRecord
{
    public readonly LaserPhase Phase;
    public readonly float X;
    public readonly float Y;
    public readonly float Z;
    public readonly float Floor;
    public readonly float Top;
    public readonly float VelocityX;
    public readonly float VelocityZ;
    public readonly float Left;

    public LaserRecord(LaserPhase phase, float x, float y, float z, float floor, float top,
        float velocityX, float velocityZ, float left)
    {
        Phase = phase;
        X = x;
        Y = y;
        Z = z;
        Floor = floor;
        Top = top;
        VelocityX = velocityX;
        VelocityZ = velocityZ;
        Left = left;
    }
}

/// <summary>
/// A laser beam laid out as one fact, so other clients draw the beam its shooter saw. The
/// target is present only when the beam struck something.
/// </summary>
internal readonly struct BeamRecord
{
    public readonly Guid Generation;
    public readonly float OX, OY, OZ;
    public readonly float TX, TY, TZ;
    public readonly bool HasTarget;

    public BeamRecord(Guid generation, float ox, float oy, float oz,
        float tx, float ty, float tz, bool hasTarget)
    {
        Generation = generation;
        OX = ox;
        OY = oy;
        OZ = oz;
        TX = tx;
        TY = ty;
        TZ = tz;
        HasTarget = hasTarget;
    }
}

/// <summary>
/// The byte layout of every record that crosses the network.
/// </summary>
internal static class Wire
{
    /// <summary>
    /// The sizes are in bytes, and each float takes 4: the shell's look byte and kind byte, then
    /// six floats, which makes 26.
    /// </summary>
    public const int ShellBytes = 1 + 1 + 4 * 6;
    public const int ZoneBytes = 1 + 4 * 6;
    public const int StrafeBytes = 4 * 9;
    // Kind, position, direction and the footprint.
    public const int DangerBytes = 1 + 10 * 4;
    public const int LaserBytes = 1 + 8 * 4;
    /// <summary>
    /// A target flag byte, six floats and a 16-byte Guid, which makes 41. The Guid starts at byte
    /// 25, the same number as ZoneBytes.
    /// </summary>
    public const int BeamBytes = 1 + 6 * 4 + 16;
    /// <summary>
    /// Two uint32s and 25 floats make 108 fixed bytes. With the ID capped at 84 bytes, the largest
    /// rack is 192, which equals MaxDataBytes.
    /// </summary>
    public const int RackBytes = 4 + 4 + 25 * 4;
    public const int MaxDataBytes = OrdnanceApi.MaxDataBytes;

    public static byte[] Shell(in ShellRecord r)
    {
        var b = new byte[ShellBytes];
        b[0] = (byte)r.Look;
        b[1] = (byte)r.Kind;
        var s = b.AsSpan(2);
        Put(s, 0, r.X);
        Put(s, 1, r.Y);
        Put(s, 2, r.Z);
        Put(s, 3, r.Top);
        Put(s, 4, r.Fall);
        Put(s, 5, r.Blast);
        return b;
    }

    public static bool TryShell(byte[] b, out ShellRecord r)
    {
        r = default;
        // Each enum byte must name a defined member before any float is read.
        if (b.Length != ShellBytes || !Enum.IsDefined(typeof(ShellLook), b[0])
            || !Enum.IsDefined(typeof(StrikeKind), b[1]))
            return false;
        var s = b.AsSpan(2);
        r = new ShellRecord((ShellLook)b[0], (StrikeKind)b[1],
            F(s, 0), F(s, 1), F(s, 2), F(s, 3), F(s, 4), F(s, 5));
        // A fall time must lie in [0, 30).
        return float.IsFinite(r.X) && float.IsFinite(r.Y) && float.IsFinite(r.Z)
            && float.IsFinite(r.Top) && float.IsFinite(r.Fall) && float.IsFinite(r.Blast)
            && r.Fall >= 0f && r.Fall < 30f;
    }

    public static byte[] Zone(in ZoneRecord r)
    {
        var b = new byte[ZoneBytes];
        b[0] = (byte)r.Kind;
        var s = b.AsSpan(1);
        Put(s, 0, r.X);
        Put(s, 1, r.Y);
        Put(s, 2, r.Z);
        Put(s, 3, r.Radius);
        Put(s, 4, r.Seconds);
        Put(s, 5, r.Slow);
        return b;
    }

    public static bool TryZone(byte[] b, out ZoneRecord r)
    {
        r = default;
        if (b.Length != ZoneBytes || !Enum.IsDefined(typeof(StrikeKind), b[0]))
            return false;
        var s = b.AsSpan(1);
        r = new ZoneRecord((StrikeKind)b[0], F(s, 0), F(s, 1), F(s, 2), F(s, 3), F(s, 4), F(s, 5));
        // Slow is a multiplier in (0, 1], and 1 means no slowing. A zone lasts at most 600
        // seconds.
        return float.IsFinite(r.X) && float.IsFinite(r.Y) && float.IsFinite(r.Z)
            && float.IsFinite(r.Radius) && float.IsFinite(r.Seconds)
            && r.Radius > 0f && r.Seconds > 0f && r.Seconds <= 600f
            && r.Slow > 0f && r.Slow <= 1f;
    }

    public static byte[] Strafe(in StrafeRecord r)
    {
        var b = new byte[StrafeBytes];
        var s = b.AsSpan();
        Put(s, 0, r.X);
        Put(s, 1, r.Y);
        Put(s, 2, r.Z);
        Put(s, 3, r.DirX);
        Put(s, 4, r.DirZ);
        Put(s, 5, r.Length);
        Put(s, 6, r.Speed);
        Put(s, 7, r.Lead);
        Put(s, 8, r.HalfWidth);
        return b;
    }

    public static bool TryStrafe(byte[] b, out StrafeRecord r)
    {
        r = default;
        if (b.Length != StrafeBytes)
            return false;
        var s = b.AsSpan();
        r = new StrafeRecord(F(s, 0), F(s, 1), F(s, 2), F(s, 3), F(s, 4), F(s, 5), F(s, 6),
            F(s, 7), F(s, 8));
        float dir = r.DirX * r.DirX + r.DirZ * r.DirZ;
        // The direction must be of unit length: a round's width is measured across it.
        return float.IsFinite(r.X + r.Y + r.Z + r.Length + r.Speed + r.Lead + r.HalfWidth)
            && dir > 0.9f && dir < 1.1f
            && r.HalfWidth >= 0f
            && r.Length > 0f && r.Length <= 100f
            && r.Speed >= 5f && r.Speed <= 80f
            && r.Lead >= 0f && r.Lead <= 10f;
    }

    public static byte[] Danger(in DangerRecord r)
    {
        var b = new byte[DangerBytes];
        b[0] = (byte)r.Kind;
        var s = b.AsSpan(1);
        Put(s, 0, r.X);
        Put(s, 1, r.Y);
        Put(s, 2, r.Z);
        Put(s, 3, r.DirX);
        Put(s, 4, r.DirZ);
        Put(s, 5, r.Footprint.Radius);
        Put(s, 6, r.Footprint.Back);
        Put(s, 7, r.Footprint.Front);
        Put(s, 8, r.Footprint.HalfWidth);
        Put(s, 9, r.Footprint.Seconds);
        return b;
    }

    public static bool TryDanger(byte[] b, out DangerRecord r)
    {
        r = default;
        if (b.Length != DangerBytes || !Enum.IsDefined(typeof(StrikeKind), b[0]))
            return false;
        var s = b.AsSpan(1);
        var fp = new StrikeFootprint(F(s, 5), F(s, 6), F(s, 7), F(s, 8), F(s, 9));
        r = new DangerRecord((StrikeKind)b[0],
            F(s, 0), F(s, 1), F(s, 2), F(s, 3), F(s, 4), fp);
        float dir = r.DirX * r.DirX + r.DirZ * r.DirZ;
        return float.IsFinite(r.X + r.Y + r.Z + fp.Radius + fp.Back + fp.Front + fp.HalfWidth + fp.Seconds)
            && dir > 0.9f && dir < 1.1f
            // A danger lasts up to a 120 s call-in delay plus a 120 s barrage and its lead.
            && fp.Seconds > 0f && fp.Seconds <= 250f
            && fp.Radius >= 0f && fp.HalfWidth >= 0f
            && (fp.Radius > 0f || fp.Front > fp.Back && fp.HalfWidth > 0f);
    }

    public static byte[] Laser(in LaserRecord r)
    {
        var b = new byte[LaserBytes];
        b[0] = (byte)r.Phase;
        var s = b.AsSpan(1);
        Put(s, 0, r.X);
        Put(s, 1, r.Y);
        Put(s, 2, r.Z);
        Put(s, 3, r.Floor);
        Put(s, 4, r.Top);
        Put(s, 5, r.VelocityX);
        Put(s, 6, r.VelocityZ);
        Put(s, 7, r.Left);
        return b;
    }

    public static bool TryLaser(byte[] b, out LaserRecord r)
    {
        r = default;
        if (b.Length != LaserBytes || !Enum.IsDefined(typeof(LaserPhase), b[0]))
            return false;
        var s = b.AsSpan(1);
        r = new LaserRecord((LaserPhase)b[0], F(s, 0), F(s, 1), F(s, 2), F(s, 3), F(s, 4),
            F(s, 5), F(s, 6), F(s, 7));
        // Left must lie in [0, 30).
        return float.IsFinite(r.X + r.Y + r.Z + r.Floor + r.Top + r.VelocityX + r.VelocityZ + r.Left)
            && r.Left >= 0f && r.Left < 30f;
    }

    public static byte[] Beam(in BeamRecord r)
    {
        var b = new byte[BeamBytes];
        b[0] = r.HasTarget ? (byte)1 : (byte)0;
        var s = b.AsSpan(1);
        Put(s, 0, r.OX);
        Put(s, 1, r.OY);
        Put(s, 2, r.OZ);
        Put(s, 3, r.TX);
        Put(s, 4, r.TY);
        Put(s, 5, r.TZ);
        // The Guid is written at byte 25, just past the flag and the six floats.
        r.Generation.TryWriteBytes(b.AsSpan(ZoneBytes));
        return b;
    }

    public static bool TryBeam(byte[] b, out BeamRecord r)
    {
        r = default;
        // The flag byte must be exactly 0 or 1.
        if (b.Length != BeamBytes || b[0] > 1)
            return false;
        var s = b.AsSpan(1);
        r = new BeamRecord(new Guid(b.AsSpan(ZoneBytes)),
            F(s, 0), F(s, 1), F(s, 2), F(s, 3), F(s, 4), F(s, 5), b[0] == 1);
        // An empty Guid is refused.
        return r.Generation != Guid.Empty && float.IsFinite(r.OX) && float.IsFinite(r.OY)
            && float.IsFinite(r.OZ) && float.IsFinite(r.TX) && float.IsFinite(r.TY) && float.IsFinite(r.TZ);
    }

    /// <summary>
    /// The launcher's model hash and gear id, its ammo, the carried shell's blast, its place and
    /// yaw, the archetype's twelve tunings, the shell's edge share, homing, recoil and count,
    /// followed by as much of its ID as fits, cut at a whole character.
    /// </summary>
    public static byte[] Rack(in RackRecord r)
    {
        // The ID limit is 108 - 24 = 84 bytes.
        byte[] id = Utf8Prefix(r.Id, RackBytes - 24);
        var b = new byte[RackBytes + id.Length];
        var s = b.AsSpan();
        // The fixed part is laid out by index on the whole buffer: index k sits at byte 4k.
        // Indices 0 and 1 are taken by the two uint32s, so the floats start at index 2 (byte 8).
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(s.Slice(0, 4), r.Spec.ModelHash);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(s.Slice(4, 4), r.GearId);
        Put(s, 2, r.Spec.AmmoRatio);
        Put(s, 3, r.Spec.Grenade?.Damage ?? 0f);
        Put(s, 4, r.Spec.Grenade?.Radius ?? 0f);
        Put(s, 5, r.Spec.Grenade?.Speed ?? 0f);
        Put(s, 6, r.X);
        Put(s, 7, r.Y);
        Put(s, 8, r.Z);
        Put(s, 9, r.Yaw);
        // The twelve tunings go in indices 10 to 21, at bytes 40 to 87.
        for (int i = 0; i < ArchetypeTuning.Count; i++)
            Put(s, 10 + i, r.Spec.Tuning[i]);

        // -1 where the carried shell does not deal true damage, so it reads back as such.
        Put(s, 22, r.Spec.Grenade is { TrueDamage: true } ? r.Spec.Grenade.EdgeShare : -1f);
        Put(s, 23, r.Spec.Homing?.Angle ?? 0f);
        Put(s, 24, r.Spec.Homing?.Range ?? 0f);
        Put(s, 25, r.Spec.RecoilScale);
        Put(s, 26, r.Spec.Count);

        // The ID bytes follow the 108 fixed bytes and carry no length prefix. Their length is
        // whatever the buffer has beyond RackBytes.
        id.CopyTo(b, RackBytes);
        return b;
    }

    public static bool TryRack(byte[] b, out RackRecord r)
    {
        r = default;
        if (b.Length < RackBytes || b.Length > MaxDataBytes)
            return false;
        // Reading uses a span that starts at byte 8, so the read index is the write index minus 2.
        // For example, position X is written at index 6 and read at index 4.
        var s = b.AsSpan(8);
        // The placement is checked before the model lookup, so a bad position is refused first.
        float x = F(s, 4), y = F(s, 5), z = F(s, 6), yaw = F(s, 7);
        if (!(float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z) && float.IsFinite(yaw)))
            return false;

        if (!HeavyModels.TryId(
                System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(0, 4)), out string itemId))
            return false;

        uint gearId = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4, 4));

        float gDamage = F(s, 1), gRadius = F(s, 2), gSpeed = F(s, 3);
        // A grenade whose damage, radius and speed are all zero reads back as none. This matches
        // the writer, which puts zeros there when there is no grenade.
        GrenadeSpec? grenade = gDamage == 0f && gRadius == 0f && gSpeed == 0f
            ? null
            : new GrenadeSpec(gDamage, gRadius, gSpeed,
                F(s, 20) >= 0f, F(s, 20) >= 0f ? F(s, 20) : 0.5f);

        float hAngle = F(s, 21), hRange = F(s, 22);
        // Homing whose angle and range are both zero reads back as none.
        HomingSpec? homing = hAngle == 0f && hRange == 0f ? null : new HomingSpec(hAngle, hRange);

        // Recoil and count are at read indices 23 and 24, which were written at 25 and 26.
        HeavyWeaponSpec? spec = HeavyWeaponSpec.Restore(itemId, gearId,
            F(s, 0), grenade, ArchetypeTuning.FromWire(Tuned(s)), homing, F(s, 23), F(s, 24));
        if (spec is null)
            return false;

        // The ID is what tells two identical heavies apart. A UTF-8 that will not decode is
        // refused rather than keyed by a name that is not its own.
        string racked;
        try
        {
            // The decoder is set to throw on invalid bytes, so bad UTF-8 is caught rather than
            // turned into replacement characters. An empty ID decodes to an empty string.
            racked = new UTF8Encoding(false, true).GetString(b, RackBytes, b.Length - RackBytes);
        }
        catch (ArgumentException)
        {
            return false;
        }

        r = new RackRecord(spec, gearId, x, y, z, yaw, racked);
        return true;
    }

    /// <summary>True when only the weapon part of a live rack is unreadable here.</summary>
    public static bool UnknownRackModel(byte[] b, out uint hash)
    {
        hash = 0;
        if (b.Length < RackBytes || b.Length > MaxDataBytes)
            return false;

        // Only the length and the model hash are checked here. Nothing else in the buffer is
        // validated.
        hash = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(0, 4));
        return !HeavyModels.TryId(hash, out _);
    }

    /// <summary>The whole characters that fit, so an ID with several cannot be cut into mislabelled halves.</summary>
    private static byte[] Utf8Prefix(string text, int limit)
    {
        byte[] all = System.Text.Encoding.UTF8.GetBytes(text);
        if (all.Length <= limit)
            return all;

        int keep = limit;
        // all[keep] is the first byte that would be dropped. While it is a continuation byte
        // (10xxxxxx), the cut moves back, so only whole characters are kept.
        while (keep > 0 && (all[keep] & 0xC0) == 0x80)
            keep--;

        return all.AsSpan(0, keep).ToArray();
    }

    private static float[] Tuned(ReadOnlySpan<byte> s)
    {
        var values = new float[ArchetypeTuning.Count];
        for (int i = 0; i < values.Length; i++)
            values[i] = F(s, 8 + i);
        return values;
    }

    private static void Put(Span<byte> into, int index, float value)
        => System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(into.Slice(index * 4, 4), value);

    private static float F(ReadOnlySpan<byte> s, int index)
        => System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(s.Slice(index * 4, 4));
}
