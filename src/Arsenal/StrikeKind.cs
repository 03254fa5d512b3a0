namespace ForgeOrdnance.Arsenal;

/// <summary>The kind of a strike.</summary>
internal enum StrikeKind : byte { Precision = 1, Area, Creeping, Cluster, Incendiary, Gas, Stasis, Beam, Hunter, Strafe }
