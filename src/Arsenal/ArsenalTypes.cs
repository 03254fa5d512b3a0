namespace ForgeOrdnance.Arsenal;

/// <summary>How a pickup deploys.</summary>
internal enum DeployableKind : byte
{
    /// <summary>
    /// Values are explicit and not contiguous, so 2 is never a kind.
    /// </summary>
    Dispenser = 1,
    Scanner = 3,
    Floodlight = 4,
}

/// <summary>A beam's state on the wire.</summary>
internal enum LaserPhase : byte { Search, Lock, Fire, Abort }
