/*
 * Holds a launcher's spec, gear id, place, yaw and ID, as Wire.Rack writes them and Wire.TryRack
 * reads them back.
 */
namespace ForgeOrdnance.Arsenal;

/// <summary>The launcher's announced configuration and placement.</summary>
internal readonly struct RackRecord
{
    public readonly HeavyWeaponSpec Spec;

    public readonly uint GearId;
    public readonly float X;
    public readonly float Y;
    public readonly float Z;
    public readonly float Yaw;

    /// <summary>
    /// May come back shortened, because Wire.Rack keeps only the whole UTF-8 characters that fit.
    /// </summary>
    public readonly string Id;

    public RackRecord(HeavyWeaponSpec spec, uint gearId, float x, float y, float z, float yaw, string id)
    {
        Spec = spec;
        GearId = gearId;
        X = x;
        Y = y;
        Z = z;
        Yaw = yaw;
        Id = id;
    }
}
