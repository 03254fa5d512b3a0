/*
 * Turns the host's level rules into bytes and back. Encode writes a version byte and then each
 * field in a fixed order, and TryDecode reads the same fields in the same order, so both sides
 * must change together. Decoding returns false on bad input rather than throwing.
 */
using System;
using System.IO;
using System.Text;

namespace ForgeOrdnance;

/// <summary>The host's level rules as a lobby value. The same snapshot always gives the same bytes,
/// so peers can compare them.</summary>
internal static class HostRulesWire
{
    private const byte Version = 1;

    internal static byte[] Encode(HostRulesSnapshot rules)
    {
        using var stream = new MemoryStream();
        // The writer leaves the stream open and is disposed, and so flushed, before ToArray reads
        // the stream.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(Version);
            // BinaryWriter puts the string's UTF-8 byte length in front of it. A null key goes out
            // as empty and comes back as empty, not null.
            writer.Write(rules.LevelKey ?? "");
            writer.Write(rules.DefinitionHash);
            writer.Write(rules.LoadoutSize);
            // -1 stands for no restriction (a null list).
            writer.Write(rules.AllowedKeys?.Length ?? -1);
            if (rules.AllowedKeys != null)
                foreach (var key in rules.AllowedKeys) writer.Write(key);
            writer.Write(rules.CooldownMultiplier);
            writer.Write(rules.UsesMultiplier);
            writer.Write(rules.MaxThrowDistance);
            writer.Write(rules.CallMenu);
            writer.Write(rules.LobbyPicker);
        }
        return stream.ToArray();
    }

    /// <summary>False for bytes that are cut short, run long, carry another version or hold a
    /// loadout size outside 1..8.</summary>
    internal static bool TryDecode(byte[] bytes, out HostRulesSnapshot rules)
    {
        rules = null;
        if (bytes == null) return false;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
            if (reader.ReadByte() != Version) return false;
            var levelKey = reader.ReadString();
            var hash = reader.ReadUInt64();
            var size = reader.ReadInt32();
            var count = reader.ReadInt32();
            // Each key takes four bytes, so a count above a quarter of the input length cannot be
            // real. Checking this first stops a bad count from sizing a huge array; for a 40-byte
            // input the limit is 10.
            if (size < 1 || size > OrdnanceId.MaxLoadout || count < -1 || count > (bytes.Length / 4)) return false;
            uint[] allowed = null;
            if (count >= 0)
            {
                allowed = new uint[count];
                for (int i = 0; i < count; i++) allowed[i] = reader.ReadUInt32();
            }
            var cooldown = reader.ReadDouble();
            var uses = reader.ReadDouble();
            var distance = reader.ReadDouble();
            var callMenu = reader.ReadBoolean();
            var lobbyPicker = reader.ReadBoolean();
            // Bytes left over after the last field also make the value fail.
            if (reader.BaseStream.Position != bytes.Length) return false;
            rules = new HostRulesSnapshot(levelKey, hash, size, allowed, cooldown, uses, distance, callMenu, lobbyPicker);
            return true;
        }
        catch (EndOfStreamException) { return false; }
        catch (FormatException) { return false; }
    }
}
