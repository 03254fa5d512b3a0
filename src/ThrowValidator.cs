using System;

namespace ForgeOrdnance;

/// <summary>The host's order of checks for a throw: mode off, slot state, then geometry.</summary>
internal static class ThrowValidator {
    internal static Rejection Evaluate(
        SlotBook book,
        bool callMenu,
        ulong player,
        uint key,
        Vec3 origin,
        Vec3 landing,
        double now,
        double maxDistance,
        Func<bool> landingReachable) {
        // The mode check comes first, so with the menu off no slot state or geometry is looked at.
        if (!callMenu) { return Rejection.CallMenuOff; }

        // Slot rejections such as cooldown win over geometry errors, so a player on cooldown is
        // told that even for a bad landing.
        var availability = book.Check(player, key, now);
        if (availability != Rejection.None) { return availability; }

        // Non-finite coordinates are refused before the distance, which would otherwise compare
        // NaN and pass the range check.
        if (!origin.IsFinite || !landing.IsFinite) { return Rejection.InvalidLanding; }

        if (Vec3.Distance(origin, landing) > maxDistance) { return Rejection.TooFar; }

        // The reachability check, evaluated by the caller, runs only after every other check.
        if (!landingReachable()) { return Rejection.InvalidLanding; }

        return Rejection.None;
    }
}
