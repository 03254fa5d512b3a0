using System.Text;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// How a kind's shell travels: the warning before the fall, and the fall itself.
/// </summary>
internal readonly record struct ShellPace(float Warn, float Drop)
{
    /// <summary>
    /// Throw to impact: the warning and the fall together.
    /// </summary>
    public float Lead => Warn + Drop;

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("ShellPace");
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
}

internal static class StrikeTiming
{
    /// <summary>
    /// How far from straight up a slanting shell comes in.
    /// </summary>
    public const float ApproachSlant = 0.22f;

    /// <summary>
    /// How far into its sound the whistle peaks.
    /// </summary>
    public const float WhistlePeak = 1.8f;

    /// <summary>
    /// How far into its sound the lock's charge peaks.
    /// </summary>
    public const float ChargePeak = 2.2f;

    /// <summary>
    /// How long a hunter takes to lock a target, and how long it waits before choosing again.
    /// </summary>
    public const float HunterLockSeconds = 1;
    public const float HunterRelockSeconds = 0.35f;

    /// <summary>
    /// How long a hunter searches for a target.
    /// </summary>
    public const float HunterSearchSeconds = 5;

    /// <summary>
    /// How long a hunter waits after a search that found nothing.
    /// </summary>
    public const float HunterMissCooldown = 30;

    /// <summary>
    /// How long a hunter takes to set off.
    /// </summary>
    public const float HunterSendSeconds = 0.1f;

    /// <summary>
    /// Lead a strafing run gets before its first hit.
    /// </summary>
    public const float StrafeLeadSeconds = 1.2f;

    /// <summary>
    /// These delays go without a description.
    /// </summary>
    public const float DebrisDelay = 0.5f;
    public const float IgniteDelay = 0.15f;
    public const float BeamChargeSeconds = 1;
    public const float StasisBeatSeconds = 2.5f;

    /// <summary>
    /// The warning and the fall each kind's shell waits out.
    /// </summary>
    public static ShellPace Pace(StrikeKind kind) => kind switch
    {
        StrikeKind.Precision => new(0.9f, 0.4f),
        StrikeKind.Area or StrikeKind.Creeping => new(0.7f, 0.3f),
        StrikeKind.Cluster => new(0.6f, 0.35f),
        StrikeKind.Incendiary => new(0.8f, 0.35f),
        StrikeKind.Gas or StrikeKind.Stasis => new(0.7f, 0.45f),
        StrikeKind.Hunter => new(0, HunterRelockSeconds),
        _ => new(0, 0),
    };

    /// <summary>
    /// Whether the kind's shell comes in at a slant rather than straight down.
    /// </summary>
    public static bool Slants(StrikeKind kind)
        => kind is StrikeKind.Precision or StrikeKind.Area or StrikeKind.Creeping or StrikeKind.Cluster
            or StrikeKind.Gas;

    /// <summary>
    /// The eased fall's progress over the drop's <paramref name="t"/>, slow at the throw and
    /// quickening toward the impact.
    /// </summary>
    public static float FallCurve(float t) => t * ((0.45f) + (0.55f) * t);

    /// <summary>
    /// How far in the whistle starts when a shell is thrown <paramref name="lead"/> seconds ahead.
    /// </summary>
    public static float WhistleStart(float lead)
        => lead >= WhistlePeak ? 0 : WhistlePeak - lead;

    /// <summary>
    /// How far in the lock's charge begins, the same arithmetic under its own peak.
    /// </summary>
    public static float ChargeStart(float lead)
        => lead >= ChargePeak ? 0 : ChargePeak - lead;

    /// <summary>
    /// What a spreading round waits out between its fall and its zone taking hold.
    /// </summary>
    public static float ZoneStartDelay(StrikeKind kind) => kind switch
    {
        StrikeKind.Gas => 0.4f,
        StrikeKind.Incendiary => 0.25f,
        StrikeKind.Stasis => 0.3f,
        _ => 0,
    };

}
