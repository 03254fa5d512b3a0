using ForgeUI;

namespace ForgeOrdnance;

/// The lift, and how far it has turned level. Plain floats: the host applies them,
/// so the rule has no Unity reference and can be tested without a game.
/// With no turn, Level is one throughout.
internal readonly record struct BurrowPose(float Lift, float Level);

/// <summary>
/// The arrival and departure as plain data, so the whole of it can be tested
/// without a game. Before the stow the lift rises, then turns level; after the
/// stow it turns back, then sinks.
/// </summary>
internal static class BurrowTimeline
{
    /// <summary>
    /// A zero length acts as a step: done at once from second zero, not started before it, avoiding
    /// a divide by zero.
    /// </summary>
    private static float Fraction(float seconds, float length) =>
        length <= 0f ? (seconds >= 0f ? 1f : 0f) : seconds / length;

    /// <summary>
    /// t is seconds since it appeared; stowAt is the second it was told to go back
    /// under. Before stowAt: rise, then turn. After: turn back, then sink.
    /// </summary>
    internal static BurrowPose Pose(BurrowSpec burrow, float t, float stowAt)
    {
        // At exactly stowAt the departure branch runs, so the pose switches on that second.
        if (t < stowAt)
        {
            float lift = Ease.Smoothstep(Fraction(t, burrow.RiseSeconds));
            float level = burrow.TurnSeconds <= 0f
                ? 1f
                : Ease.Smoothstep(Fraction(t - burrow.RiseSeconds, burrow.TurnSeconds));
            return new BurrowPose(lift, level);
        }
        float sinceStow = t - stowAt;
        float levelStow = burrow.TurnSeconds <= 0f
            ? 1f
            : 1f - Ease.Smoothstep(Fraction(sinceStow, burrow.TurnSeconds));
        // The sink waits out the turn back first, mirroring the arrival; Stowed matches this end
        // at stowAt plus HeadSeconds.
        return new BurrowPose(1f - Ease.Smoothstep(Fraction(sinceStow - burrow.TurnSeconds, burrow.RiseSeconds)), levelStow);
    }

    /// Whether it is back under by t.
    internal static bool Stowed(BurrowSpec burrow, float t, float stowAt)
        => t >= stowAt + burrow.HeadSeconds;
}
