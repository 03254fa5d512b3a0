namespace ForgeOrdnance.Arsenal;

/// <summary>How a route answers what it can reach.</summary>
internal enum RouteStep { Moving, Arrived, Blocked }

/// <summary>Tells whether the segment between two points is blocked.</summary>
internal interface IBlocker
{
    /// <summary>
    /// Takes the two ends of the segment as separate coordinates, a then b.
    /// </summary>
    bool Blocked(float ax, float ay, float az, float bx, float by, float bz);
}

/// <summary>Tells whether an index can be reached.</summary>
internal interface IReach
{
    bool Reaches(int index);
}
