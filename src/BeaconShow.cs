using ForgeUI;

namespace ForgeOrdnance;

/// The beacon pillar: how bright, how hot, how fast it is pinging, for a beacon
/// that has burned <paramref name="age" /> seconds and has <paramref name="remaining" />
/// of its <paramref name="total" /> left. Nothing here reads a clock, so the same
/// inputs always give the same frame.
internal static class BeaconShow
{
    /// The span a beacon takes to be fully established.
    internal const float FadeIn = 0.3f;
    /// The last this many seconds read as urgent.
    internal const float UrgentSeconds = 3f;
    /// The closing span that flashes.
    internal const float FlashSeconds = 0.15f;
    /// The mark's opacity once faded in.
    internal const float MarkLevel = 0.6f;
    /// How fast the pillar pings while the beacon is calm.
    internal const float CalmPingRate = 0.62f;
    /// Where urgency starts the ping rate, and where it takes it by the end.
    internal const float UrgentPingFrom = 1.1f;
    /// <summary>
    /// Urgency feeds the rate linearly: at urgency 0.5 the pillar pings 1.1 + 1.9 * 0.5 = 2.05
    /// times.
    /// </summary>
    internal const float UrgentPingTo = 3f;

    internal static BeaconFrame At(float age, float remaining, float total)
    {
        // Age is divided by the constant, so a negative age clamps to zero opacity rather than
        // going below it.
        float fade = Ease.Clamp01(age / FadeIn);
        // Above UrgentSeconds the argument is negative, so urgency is zero; with one second left
        // it is smoothstep(2/3).
        float urgency = Ease.Smoothstep(1f - remaining / UrgentSeconds);
        // A flash over the last FlashSeconds, on top of the urgency.
        float flash = remaining < FlashSeconds ? 1f - remaining / FlashSeconds : 0f;

        // The flash can push MarkOpacity up to twice MarkLevel, 1.2 at the very end; a zero total
        // divides to infinity or NaN before the clamp.
        return new()
        {
            Urgency = urgency,
            HotToWhite = 0.4f * urgency + flash,
            MarkOpacity = MarkLevel * fade * (1f + flash),
            MarkRemaining = Ease.Clamp01(remaining / total),
            PingRate = remaining > UrgentSeconds ? CalmPingRate : UrgentPingFrom + (UrgentPingTo - UrgentPingFrom) * urgency,
        };
    }
}
