using System.Collections.Generic;

namespace ForgeOrdnance;

// Which stages a call-in runs through, and when its contents follow its vehicle.
internal static class ArrivalPlan
{
    // A dropped call-in shows its vehicle, then its contents.
    private static readonly ArrivalStage[] Dropped =
    {
        ArrivalStage.Vehicle, ArrivalStage.Contents,
    };
    // A call-in placed (Direct): only its contents, with no vehicle.
    private static readonly ArrivalStage[] Placed = { ArrivalStage.Contents };

    /// <summary>
    /// Anything but Direct, including a future mode, takes the dropped stages.
    /// </summary>
    internal static IReadOnlyList<ArrivalStage> Stages(OrdnanceArrivalMode mode) =>
        mode == OrdnanceArrivalMode.Direct ? Placed : Dropped;

    internal static bool HasVehicle(OrdnanceArrivalMode mode) => mode != OrdnanceArrivalMode.Direct;

    // When the contents follow: after the vehicle's seconds, or at once when there is no vehicle.
    internal static float ContentsAfter(OrdnanceArrivalMode mode, float vehicleSeconds) =>
        !HasVehicle(mode) ? 0f : vehicleSeconds;

    internal static bool TryParse(string text, out OrdnanceArrivalMode mode)
    {
        switch (text)
        {
            case "Drop":
                mode = OrdnanceArrivalMode.Drop;
                return true;
            case "Direct":
                mode = OrdnanceArrivalMode.Direct;
                return true;
            default:
                // Unknown text falls back to Drop, but the false result tells the caller.
                mode = OrdnanceArrivalMode.Drop;
                return false;
        }
    }
}
