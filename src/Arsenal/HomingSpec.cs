using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// Whether a grenade steers toward the aim ray, and how hard: how far off-axis a
/// target may sit (degrees, counted from the crosshair) and how far away it may
/// sit at all.
/// </summary>
internal sealed record HomingSpec(float Angle, float Range)
{
    internal const double AngleMax = 30;
    internal const double RangeMax = 100;

    /// <summary>
    /// The same limits Parse enforces. NaN fails every comparison, so a stored NaN angle or range
    /// is never Valid.
    /// </summary>
    internal bool Valid =>
        Angle >= 1 && Angle <= AngleMax && Range >= 5 && Range <= RangeMax;
}
