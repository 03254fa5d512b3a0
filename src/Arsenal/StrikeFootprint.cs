using System;
using System.Text;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// Back is negative (behind the target) and Front positive; a footprint with a nonzero Radius is a
/// disc, otherwise a lane of Back to Front along the approach and HalfWidth either side.
/// </summary>
internal readonly record struct StrikeFootprint(
    float Radius,
    float Back,
    float Front,
    float HalfWidth,
    float Seconds
) {
    /// <summary>
    /// Where a volley's shells may fall and how long until the run is done, so a caller can clear
    /// the area ahead of the throw. A strafing run's lane reaches <paramref name="length"/> down its
    /// road. <c>null</c> where the kind has no footprint.
    /// </summary>
    public static StrikeFootprint? Of(StrikeSpec spec, float length, float delay)
    {
        // A cluster's bomblets scatter this far either side of their line.
        const float DebrisSpread = 0.75f;

        // Lead is warning plus fall, so Seconds counts from the throw to the last impact, not from
        // the first impact.
        var lead = delay + StrikeTiming.Pace(spec.Kind).Lead;
        switch (spec.Kind)
        {
            case StrikeKind.Precision: return new(spec.BlastRadius, 0, 0, 0, lead);
            // The burning zone or the blast, whichever reaches further.
            case StrikeKind.Incendiary:
                return new(Math.Max(spec.ZoneRadius, spec.BlastRadius), 0, 0, 0,
                    lead + StrikeTiming.ZoneStartDelay(spec.Kind));
            case StrikeKind.Gas or StrikeKind.Stasis:
                return new(spec.ZoneRadius, 0, 0, 0, lead + StrikeTiming.ZoneStartDelay(spec.Kind));
            case StrikeKind.Area:
                return new(spec.Spread + spec.BlastRadius, 0, 0, 0, lead + spec.Duration);
            case StrikeKind.Creeping:
                // The last row lands (Rows - 1) lifts ahead; defaults give 4 * 5 + 4.5 = 24.5
                // forward and 5 + 4.5 = 9.5 across, done 4 * 0.8 + 0.25 after the lead, the 0.25
                // matching the plan's per-shell jitter.
                return new(0, -spec.BlastRadius, (spec.Rows - 1) * spec.Length + spec.BlastRadius,
                    spec.Width * 0.5f + spec.BlastRadius,
                    lead + (spec.Rows - 1) * spec.RowInterval + 0.25f);
            case StrikeKind.Cluster:
                return new(0, -spec.BlastRadius - DebrisSpread, spec.BlastRadius + DebrisSpread,
                    spec.Length * 0.5f + spec.BlastRadius, lead + spec.Duration);
            case StrikeKind.Strafe:
                // A strafe has no shell pace, so its time is its own lead plus the run down the
                // lane: 30 / 30 gives 1.2 + 1 seconds after the delay.
                return new(0, 0, length, spec.Width * 0.5f,
                    delay + StrikeTiming.StrafeLeadSeconds + length / spec.Speed);
            default: return null;
        }
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("StrikeFootprint");
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
}
