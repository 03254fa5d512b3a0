using LevelGeneration;
using Player;

namespace ForgeOrdnance;

/// <summary>
/// Keeps the tool slot for items whose name marks them as a summoned sentry.
/// </summary>
internal static class SummonedTurretToolSlot
{
    internal static void Subscribe()
    {
        // Any name that parses as a sentry marker keeps its tool slot; the parsed values are
        // discarded.
        ForgeCore.Gear.KeepToolSlot(name => SentryIdentity.TryMarker(name, out ulong _, out bool _));
    }

}
