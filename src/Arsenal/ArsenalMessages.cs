namespace ForgeOrdnance.Arsenal;

/// <summary>Why arsenal state is cleared.</summary>
internal enum ArsenalVoid { LevelCleanup, CheckpointReload, HostChange }

/// <summary>The first byte of every arsenal datablock part; each tag names its layout.</summary>
internal enum DataTag : byte
{
    Shell = 1,
    Zone = 2,
    Beam = 3,
    BeamEnd = 4,
    ZoneEnd = 6,
    Rack = 7,
    RackBay1 = 8,
    /// <summary>
    /// Tags are explicit and not in declaration order: Strafe is 11 and Mines 20, and 5 and 9 are
    /// never used.
    /// </summary>
    RackUnavailable = 10,
    Mines = 20,
    Strafe = 11,
    Laser = 21,
    Danger = 22,
}
