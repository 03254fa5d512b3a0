namespace ForgeOrdnance.Frames;

/// <summary>
/// The cockpit phase of the local pilot and what it shows: the game HUD
/// hidden, the cockpit and the visor.
/// </summary>
internal sealed class CockpitScope
{
    public CockpitPhase Phase { get; private set; }

    public bool HideGameHud => Phase is CockpitPhase.Worn or CockpitPhase.Leaving;

    public bool MoveChat => HideGameHud;

    public bool Cockpit => Phase is CockpitPhase.Worn or CockpitPhase.Leaving;

    public bool Visor => Phase is CockpitPhase.Boarding or CockpitPhase.Worn or CockpitPhase.Leaving;

    /// <summary>
    /// Sets the phase and reports whether anything it shows changed.
    /// </summary>
    public bool Set(CockpitPhase phase)
    {
        // Setting the same phase reports no change without comparing.
        if (phase == Phase) return false;
        // Phases that show the same thing, such as Worn and Leaving, report no change when
        // switching between them.
        var before = (HideGameHud, Cockpit, Visor);
        Phase = phase;
        return before != (HideGameHud, Cockpit, Visor);
    }

    public static CockpitPhase For(bool piloting, FrameState state, bool inside, bool dark, bool holds)
    {
        if (!piloting) return CockpitPhase.Off;
        var phase = state switch
        {
            FrameState.Entering => inside ? CockpitPhase.Worn : CockpitPhase.Boarding,
            FrameState.Piloted => CockpitPhase.Worn,
            FrameState.Exiting => !inside || dark ? CockpitPhase.Out : CockpitPhase.Leaving,
            _ => CockpitPhase.Off,
        };
        // When holds is false a worn or leaving cockpit is suspended; Boarding and Out are
        // returned unchanged.
        if (!holds && (phase is CockpitPhase.Worn or CockpitPhase.Leaving)) return CockpitPhase.Suspended;
        return phase;
    }
}
