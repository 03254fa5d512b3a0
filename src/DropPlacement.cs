using ForgeCore;
using LevelGeneration;
using UnityEngine;

namespace ForgeOrdnance;

internal static class DropPlacement
{
    // Resolve an authored point to world space. World points pass through;
    // other points are offsets from an area's centre. A missing dimension,
    // zone or area is reported as a reason.
    internal static string Resolve(DropWhere where, out Vec3 point)
    {
        point = default;
        // Checks go from dimension to zone to area, so the returned reason names the first level
        // that is missing.
        if (!Level.HasDimension(where.Dimension))
            return $"dimension {where.Dimension} does not exist in this level";
        if (!Level.TryZone(where.Dimension, where.Layer, where.LocalIndex,
                out LG_Zone zone) || zone == null)
            return $"there is no zone {where.LocalIndex} in layer " +
                   $"{where.Layer} of dimension {where.Dimension}";
        var aim = where.Point;
        // World points skip the area lookup completely.
        if (aim.IsWorld)
        {
            point = new Vec3(aim.X, aim.Y, aim.Z);
            return null;
        }
        int areaCount = Level.AreaCount(zone);
        if (aim.Area >= areaCount)
            return $"zone {where.LocalIndex} (layer {where.Layer}, " +
                   $"dimension {where.Dimension}) has {areaCount} area(s); " +
                   $"Area {aim.Area} does not exist";
        if (!Level.TryAreaCentre(zone, aim.Area, out Vector3 centre))
            // An existing area without a centre is a game fact to investigate,
            // not an ordinary config error.
            throw new System.InvalidOperationException(
                $"Area {aim.Area} of zone {where.LocalIndex} (layer " +
                $"{where.Layer}, dimension {where.Dimension}) has no course node.");
        // Non-world coordinates are an offset from the area centre; for example, a centre at (10,
        // 0, 5) with aim (1, 2, 0) gives (11, 2, 5).
        point = new Vec3(centre.x + aim.X, centre.y + aim.Y, centre.z + aim.Z);
        return null;
    }
}
