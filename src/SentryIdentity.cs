using System;
using System.Globalization;
using ForgeCore;

namespace ForgeOrdnance;

internal static class SentryIdentity
{
    const string Prefix = "FO:";
    /// <summary>
    /// 3 + 8 + 1 + 1 + 1 + 8 = 22; TryMarker relies on this fixed length and the colons at 11 and
    /// 13.
    /// </summary>
    const int MarkerLength = 22; // "FO:" + 8 hex + ":" + pickable + ":" + 8 hex lookKey

    internal readonly record struct SentryMark(ulong Identity, bool NoPickup, uint LookKey);

    internal static string Marker(ulong identity, bool pickable, uint lookKey = 0)
    {
        // The identity must fit the eight hex digits and be nonzero, since TryMarker treats 0 as
        // unreadable.
        if (identity == 0 || identity > uint.MaxValue) throw new ArgumentOutOfRangeException(nameof(identity));
        return Prefix + identity.ToString("x8", CultureInfo.InvariantCulture) + ":" + (pickable ? 'P' : 'U') + ":" + lookKey.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// Derived from the summoner and the throw id rather than drawn, so the same throw always
    /// yields the same sentry identity. Never 0.
    internal static ulong For(ulong summoner, uint throwId)
    {
        // The seed is the 32-bit FNV offset basis; mixing summoner then throwId keeps the result
        // stable across replays.
        var id = Fnv.Mix32(Fnv.Mix32(2166136261u, summoner), throwId);
        // 0 is mapped to 1, so two inputs can share identity 1, but 0 never means a real sentry.
        return id == 0 ? 1UL : id;
    }

    /// Reads a marker written by Marker.
    internal static bool TryMarker(string? marker, out ulong identity, out bool pickable)
        => TryMarker(marker, out identity, out pickable, out _);

    /// Reads a marker written by Marker, including its look key (0 when none was given).
    internal static bool TryMarker(string? marker, out ulong identity, out bool pickable, out uint lookKey)
    {
        identity = 0;
        pickable = false;
        lookKey = 0;
        if (marker == null || marker.Length != MarkerLength || !marker.StartsWith(Prefix, StringComparison.Ordinal)
            || marker[11] != ':' || marker[13] != ':') return false;
        // Hex parsing accepts upper or lower case digits, so a marker need not be exactly as
        // Marker wrote it.
        if (!ulong.TryParse(marker.AsSpan(3, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out identity) || identity == 0) return false;
        if (!uint.TryParse(marker.AsSpan(14, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out lookKey)) return false;
        // Any flag other than P or U rejects the whole marker rather than defaulting.
        if (marker[12] == 'P') pickable = true;
        else if (marker[12] != 'U') return false;
        return true;
    }

    /// For the same identity, NoPickup sticks and a known look key wins over the incoming one;
    /// otherwise the incoming mark replaces what was known.
    internal static SentryMark Merge(SentryMark? known, SentryMark incoming)
        => known is { } k && k.Identity == incoming.Identity
            ? new SentryMark(k.Identity, k.NoPickup || incoming.NoPickup, k.LookKey != 0 ? k.LookKey : incoming.LookKey)
            : incoming;

    /// Binds when the placement carries the expected id, waits until the timer expires, then discards.
    internal static SentryTimerResolution ResolveTimer(ulong expected, ulong? actual, double now, double expiresAt)
        => expected != 0 && actual == expected ? SentryTimerResolution.Bind
            : now < expiresAt ? SentryTimerResolution.Wait
            : SentryTimerResolution.Discard;
}
