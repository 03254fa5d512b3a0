namespace ForgeOrdnance;

// The beacon's per-frame look as plain values, so it can be checked without the game's objects.
internal readonly struct BeaconFrame
{
    internal float MarkOpacity { get; init; }
    internal float MarkRemaining { get; init; }
    // The marker's pings per second.
    internal float PingRate { get; init; }
    internal float Urgency { get; init; }
    internal float HotToWhite { get; init; }
}
