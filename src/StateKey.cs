using System.Runtime.InteropServices;

namespace ForgeOrdnance;

/// Identifies one kept payload state by payload type, throw and tag. It is written raw in front of
/// payload data, so its layout is the natural one: 24 bytes on every member.
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct StateKey(uint Type, ulong Thrower, uint ThrowId, byte Tag);
