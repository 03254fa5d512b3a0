namespace ForgeOrdnance;

/// <summary>The stage a direct ordinance drop is shown at.</summary>
internal enum ArrivalStage { Vehicle, Contents }
