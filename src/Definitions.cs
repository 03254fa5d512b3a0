using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ForgeCore;

namespace ForgeOrdnance;

/// <summary>How a throw arrives, once it has been granted.</summary>
public enum OrdnanceArrivalMode : byte
{
    Drop,
    Direct,
}

/// <summary>When a drop arrives: as the level starts, or on an event.</summary>
public enum DropWhen
{
    LevelStart,
    Event,
}

/// <summary>A definition that supplies the values for its description.</summary>
public interface IOrdnanceDescribed
{
    IReadOnlyList<double> DescriptionValues { get; }
}

/// <summary>Parses a definition's payload block.</summary>
public interface IOrdnancePayloadParser
{
    object Parse(System.Text.Json.JsonElement payload);
}

/// <summary>Why the host refused a call.</summary>
internal enum Rejection : byte
{
    None,
    NotInLoadout,
    Cooldown,
    NoUses,
    TooFar,
    InvalidLanding,
    Malformed,
    /// <summary>
    /// The numbers are explicit from here on, so 7 and 8 are never sent; these values travel as
    /// bytes and must keep their numbers.
    /// </summary>
    UnknownDefinition = 9,
    LoadoutInvalid,
    LandingTimeout,
    CallMenuOff,
    NoAnswer,
}

/// <summary>A throw that has arrived at its landing.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ArrivedMessage
{
    public ulong Thrower;
    public uint ThrowId;
    public uint Key;
    public Vec3 Landing;
    public float Yaw;
    public byte Arrival;
}

/// <summary>One called definition, where it lands and after how long.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct CallRow
{
    public uint Key;
    public Vec3 Landing;
    public float Delay;
}

/// <summary>A client's claim on a throw.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ClaimMessage
{
    /// <summary>
    /// The values Action takes.
    /// </summary>
    public const byte Request = 0;
    public const byte Installed = 1;
    public const byte Failed = 2;

    public ulong Thrower;
    public uint ThrowId;
    /// <summary>
    /// Attempt tells repeated claims on the same throw apart.
    /// </summary>
    public uint Attempt;
    public byte Action;
    public byte Bay;
}

/// <summary>The host's answer to a claim.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ClaimStateMessage
{
    /// <summary>
    /// The values State takes.
    /// </summary>
    public const byte Reserved = 0;
    public const byte Committed = 1;
    public const byte Cancelled = 2;

    public ulong Thrower;
    public uint ThrowId;
    public ulong Player;
    public uint Attempt;
    public byte State;
    public Guid Token;
    public byte Bay;
}

/// <summary>A delivery in progress.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct DeliveryRow
{
    public Vec3 Landing;
    public float Yaw;
    public float Elapsed;
    public float SinceEmptied;
    public uint DefinitionKey;
}

/// <summary>Where a throw starts and where it lands.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct LandingMessage
{
    public uint ThrowId;
    public uint Key;
    public ushort Replicator;
    public Vec3 Origin;
    public Vec3 Landing;
}

/// <summary>A sentry's identity and the time it has left.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct SentryRow
{
    public ulong Identity;
    public float Remaining;
}

/// <summary>What a sentry timer does next.</summary>
internal enum SentryTimerResolution
{
    Wait,
    Bind,
    Discard,
}

/// <summary>A loadout slot's uses and cooldown.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct SlotRow
{
    public int UsesLeft;
    public float CooldownRemaining;
    public int InitialUses;
    /// <summary>
    /// Write is kept next to the uses and cooldown values in the row.
    /// </summary>
    public uint Write;
}
