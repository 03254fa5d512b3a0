using System.Runtime.InteropServices;

namespace ForgeOrdnance;

/// Identifies one delivery by who threw it, which throw it was, and what kind of delivery it is.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly record struct DeliveryKey(ulong Thrower, uint ThrowId, byte Kind)
{
    /// <summary>
    /// Kind holds one of these values; the struct is packed so a key is 13 bytes with no padding.
    /// </summary>
    public const byte Pod = 1, Shell = 2;
}
