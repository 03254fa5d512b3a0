using System.Runtime.InteropServices;

namespace ForgeOrdnance;

/// Identifies one loadout slot by its player and the definition key it holds.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly record struct SlotKey(ulong Player, uint Key);
