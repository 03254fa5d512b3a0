namespace ForgeOrdnance;

/// <summary>
/// Where a drop lands: a zone given by dimension, layer and local zone index, and a point within it.
/// </summary>
public sealed record DropWhere(int Dimension, int Layer, int LocalIndex, DropPoint Point)
{
    /// <summary>
    /// A world point shows its coordinates as a position; an area point shows the area and treats
    /// the same coordinates as an offset inside that area.
    /// </summary>
    public override string ToString() =>
        $"dimension {Dimension}, layer {Layer}, zone {LocalIndex}, "
        + (Point.IsWorld
            ? $"position {DeveloperDrops.Format(Point.X, Point.Y, Point.Z)}"
            : $"area {Point.Area} offset {DeveloperDrops.Format(Point.X, Point.Y, Point.Z)}");
}

/// <summary>
/// One drop point: an area of the zone with an offset inside it, or a world position.
/// </summary>
public sealed record DropPoint(int Area, float X, float Y, float Z)
{
    // A negative Area marks a world position.
    internal bool IsWorld => Area < 0;
}
