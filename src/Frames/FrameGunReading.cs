namespace ForgeOrdnance.Frames;

/// <summary>
/// The suit gun as the cockpit reads it: whether it stands in the special slot, its clip and
/// reserve, and how far a reload has run (-1 when none is timed).
/// </summary>
internal readonly record struct FrameGunReading(bool SuitInSlot, int Clip, int Reserve, bool Reloading, float ReloadProgress);
