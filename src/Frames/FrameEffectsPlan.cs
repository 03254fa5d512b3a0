namespace ForgeOrdnance.Frames;

/// <summary>
/// What the state-driven effects do, as numbers the playback must obey.
/// </summary>
internal static class FrameEffectsPlan
{
    /// <summary>
    /// The point of the gesture from which the kick plays.
    /// </summary>
    public const float KickFrom = 0.92f;

    /// <summary>Seconds between the windup's dust gushes.</summary>
    public const float ChargeInterval = 0.06f;

    /// <summary>Every other dust gush carries a warning-orange accent.</summary>
    public const int ChargeDustEvery = 2;

    /// <summary>How long a wreck's glow lingers after it is recorded destroyed.</summary>
    public const float WreckFadeSeconds = 3f;

    /// <summary>The wreck's settle, over the last seconds of its life.</summary>
    public const float WreckSinkSeconds = 2f;

    /// <summary>How fast the wreck's fires rise.</summary>
    public const float WreckFlameInterval = 0.16f;
    /// <summary>
    /// Smoke is fed slightly faster than flame, every 0.14 s.
    /// </summary>
    public const float WreckSmokeInterval = 0.14f;

    /// <summary>Smoke stops being fed this long before the wreck's life ends, so the column lingers unfed.</summary>
    public const float WreckSmokeLead = 1.5f;

    /// <summary>Out of charge, the gap between pulses — ~1.33 pulses a second.</summary>
    public const float PulseGap = 0.75f;

    /// <summary>
    /// The wreck fire's strength over its age: full until the last three seconds of its life, then fading to nothing.
    /// </summary>
    public static float WreckFire(float age, float life)
    {
        // The fire is zero before birth and at or after the end of life.
        if (age < 0f || age >= life)
        {
            return 0f;
        }
        // This hardcodes 3 seconds; it does not use WreckFadeSeconds. For example, with life 5 and
        // age 3.5, into is 0.5, giving 0.5.
        float into = (age - (life - 3f)) / 3f;
        return into <= 0f ? 1f : 1f - (into >= 1f ? 1f : into);
    }

    /// <summary>The wreck's settle: nothing until the sink's last two seconds, then rising linearly from 0 to 1.</summary>
    public static float WreckSink(float age, float life)
    {
        // There is no life-bound check, so past the end of life this stays clamped at 1.
        float sink = (age - (life - WreckSinkSeconds)) / WreckSinkSeconds;
        return sink <= 0f ? 0f : sink >= 1f ? 1f : sink;
    }

    /// <summary>Whether smoke is still being fed at this age.</summary>
    public static bool WreckSmoking(float age, float life) => age >= 0f && age < life - WreckSmokeLead;
}
