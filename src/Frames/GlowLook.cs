namespace ForgeOrdnance.Frames;

/// <summary>How the hull lights right now.</summary>
internal enum GlowLook : byte
{
    /// <summary>
    /// Values follow declaration order; Opening is last, so adding looks before it renumbers it.
    /// </summary>
    Off, Standby, StandbyDamaged, Normal, Damaged, Overheat,
    Opening,
}
