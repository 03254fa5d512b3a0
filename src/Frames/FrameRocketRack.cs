namespace ForgeOrdnance.Frames;

/// <summary>
/// Which tube each shell of a salvo leaves from, and which tubes show a round seated: a tube is
/// empty from the moment its shell leaves until the rockets' cooldown has run.
/// </summary>
internal static class FrameRocketRack
{
    /// <summary>Shells take the tubes in turn, starting over when a salvo has more shells than tubes.</summary>
    public static int Tube(int index, int tubes) => tubes > 0 ? index % tubes : 0;

    public static bool Loaded(int tube, int tubes, int salvo, float cooldown, float salvoAt, float now)
    {
        // Reloaded once the cooldown has run; never fired, salvoAt is negative infinity.
        if (now >= salvoAt + cooldown) return true;
        // A tube the salvo had no shell for stays loaded.
        if (tube >= salvo || tube >= tubes) return true;
        // A tube's first shell leaves RocketGap after the one before it, as FrameRules.RocketShot times them.
        return now < salvoAt + tube * FrameRules.RocketGap;
    }
}
