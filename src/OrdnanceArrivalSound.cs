using System;

namespace ForgeOrdnance;

/// <summary>The sounds of an ordinance arrival.</summary>
public enum OrdnanceArrivalSound
{
    Incoming,
    Impact,
    Debris,
    Open,
    Leave,
    DeployableSettle,
    DeployableFold,
}

/// <summary>What part of delivery an ordinance fires at the moment of impact.</summary>
[Flags]
public enum OrdnanceImpactParts
{
    /// <summary>The heavy impact thud, the debris scatter, and the camera shake.</summary>
    All = Thud | Debris | Shake,

    /// <summary>The heavy impact thud.</summary>
    Thud = 1 << 0,

    /// <summary>The debris scatter after the impact.</summary>
    Debris = 1 << 1,

    /// <summary>A shock through the player's camera.</summary>
    Shake = 1 << 2,
}
