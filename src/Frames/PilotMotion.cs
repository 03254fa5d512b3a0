namespace ForgeOrdnance.Frames;

/// <summary>The timeline of the pilot leaving the cockpit.</summary>
internal static class PilotMotion
{
    /// <summary>Head and shoulders clear before the plates start to rise.</summary>
    public const float HeadOut = 0.8f;

    /// <summary>The whole leaving shot from the eject to the landing.</summary>
    public const float ExitSeconds = 1.6f;

    /// <summary>The moment the feet touch the ground.</summary>
    public const float Land = 0.8666667f;
}

/// <summary>The timing of a frame's footsteps.</summary>
internal static class Gait
{
    /// <summary>
    /// Steps come at least this many seconds apart, and at most this many sound at once.
    /// </summary>
    public const float MinStepGap = 0.2f;
    public const float StepSeconds = 0.94f;
    public const int MaxStepsSounding = 5;
}
