using ForgeCore;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance.Frames;

/// <summary>
/// Where the back turret mounts on the rider's back.
/// </summary>
internal static class CarrySocket
{
    /// <summary>
    /// Clearance between the rider's back plane and the back turret.
    /// </summary>
    public const float Gap = 0.05f;

    /// <summary>
    /// The back turret's mounting point, centred on the rider's back: chestY
    /// high, and Gap plus half the turret's depth behind the back plane at backZ.
    /// </summary>
    public static (float X, float Y, float Z) Centre(float backZ, float chestY, float depth)
        => (0, chestY, backZ - Gap - depth * 0.5f);
}
