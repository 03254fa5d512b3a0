namespace ForgeOrdnance.Arsenal;

/// <summary>How a shell looks.</summary>
internal enum ShellLook : byte
{
    /// <summary>
    /// Starts at 1, so 0 is no look.
    /// </summary>
    Shell = 1,
    Bomblet,
    Canister,
    Emitter,
    Precision,
    Hunter,
    Incendiary,
}
