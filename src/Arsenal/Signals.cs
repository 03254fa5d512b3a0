using System;
using System.Runtime.InteropServices;

namespace ForgeOrdnance.Arsenal;

/// <summary>A grenade shot: where it spawns, its velocity, and its damage.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct GrenadeShot
{
    public const string Name = "Grenade";
    public ulong Shooter;
    /// <summary>
    /// Loan and Sequence together name one shot, and the burst carries the same pair.
    /// </summary>
    public Guid Loan;
    public uint Sequence;
    public float OX, OY, OZ;
    public float VX, VY, VZ;
    /// <summary>
    /// Damage and Radius set the blast; TrueEdge is sent along with them.
    /// </summary>
    public float Damage, Radius, TrueEdge;
}

/// <summary>A grenade burst at a point.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct GrenadeBurst
{
    public const string Name = "GrenadeBurst";
    public ulong Shooter;
    public Guid Loan;
    public uint Sequence;
    public float X, Y, Z;
    /// <summary>
    /// Rocket is a byte used as a flag, so the struct keeps its packed layout.
    /// </summary>
    public byte Rocket;
}

/// <summary>A homing shot: where it spawns and the target it flies to.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct HomingShot
{
    public const string Name = "Homing";
    /// <summary>
    /// Homing shots reach at most 150 units.
    /// </summary>
    public const float MaxReach = 150f;
    public ulong Shooter;
    public float OX, OY, OZ;
    public float TX, TY, TZ;
    public uint Seed;
}
