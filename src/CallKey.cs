using System.Runtime.InteropServices;

namespace ForgeOrdnance;

/// Identifies one call by who threw it and which throw it was.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly record struct CallKey(ulong Thrower, uint ThrowId);
