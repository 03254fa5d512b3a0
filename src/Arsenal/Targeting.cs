using System;
namespace ForgeOrdnance.Arsenal;

/// <summary>
/// Which living target a shell aims at and which it will not try, without the game in it.
/// </summary>
internal static class Targeting
{
    /// <summary>
    /// The target with the shortest distance in the list, the first of equals, or -1 for none.
    /// </summary>
    public static int Nearest(ReadOnlySpan<float> distance)
    {
        // Returns -1 for an empty span.
        var best = -1;
        for (var i = 0; i < distance.Length; i++)
            if (best < 0 || distance[i] < distance[best]) best = i;
        return best;
    }

    /// <summary>
    /// The nearest target the probe can reach, trying at most <paramref name="budget"/> of them
    /// nearest first. Each entry is knocked out of <paramref name="scratch"/> as it is tried, so none
    /// is tried twice. -1 when the budget runs out or no target is left.
    /// </summary>
    public static int NearestReachable<T>(ReadOnlySpan<float> distance, Span<float> scratch, int budget,
        ref T probe) where T : IReach
    {
        // Scratch must be at least as long as distance; only its first distance.Length entries are
        // used.
        distance.CopyTo(scratch);
        var live = scratch[..distance.Length];
        for (var step = 0; step < budget; step++)
        {
            var next = Nearest(live);
            // Infinity marks tried entries, so an all-infinite list means every target was tried.
            if (next < 0 || float.IsPositiveInfinity(live[next])) return -1;
            if (probe.Reaches(next)) return next;
            // A miss is knocked out here so the next pass picks the next nearest.
            live[next] = float.PositiveInfinity;
        }
        return -1;
    }
}
