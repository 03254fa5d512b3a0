using System.Runtime.InteropServices;

namespace ForgeOrdnance.Frames;

/// <summary>The sounds a frame plays.</summary>
internal enum FrameSound
{
    Footstep, Boot, VoiceReady, Servo, Alarm, Destroyed,
    Boost, ShieldUp, ShieldHit, ShieldDown, Rocket,
    PlateSlide, HatchClose, HudSection, Unseal, PowerDown,

    Jump, ReloadStart, ReloadDone, DryFire, BoostEnd,
    SiegeOn, SiegeOff, BreachHit, ShoveHit, ArmorHit, HoldComplete, HoldCancel,
    Land,

    RocketBlast,
    SiegeBolt,
    Landing,
    SiegeDeploy,
}

/// <summary>A rocket volley fired at a target.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameRocketMessage
{
    public ulong Thrower;
    public uint ThrowId;
    public float TargetX;
    public float TargetY;
    public float TargetZ;
    public ushort Seed;
    public uint Drive;
}

/// <summary>The event names and tags frames use on the wire.</summary>
internal static class FrameMessages
{
    public const string RequestEvent = "FrameRequest";
    public const string FireEvent = "FrameFire";
    public const string BumpEvent = "FrameBump";
    public const string RocketRequestEvent = "FrameRocketRequest";
    public const string RocketLaunchEvent = "FrameRocketLaunch";
    public const string HitEvent = "FrameHit";
    /// <summary>
    /// Tag byte for frame state on the wire.
    /// </summary>
    public const byte StateTag = 1;
}

/// <summary>A frame's barrier.</summary>
internal enum BarrierState : byte { None, Up, Standby, Broken }

/// <summary>The sections of the cockpit display.</summary>
internal enum CockpitPart : byte { Bars, Objectives, Skills, Teammates, Weapon, Radar, Arcs }

/// <summary>The cockpit's phase from boarding to leaving.</summary>
internal enum CockpitPhase : byte { Off, Boarding, Worn, Leaving, Out, Suspended }

/// <summary>A frame alert.</summary>
internal enum FrameAlert : byte { None, Failing }

/// <summary>The tone an alert is shown in.</summary>
internal enum FrameAlertTone : byte { Info, Good, Warn, Alert }

/// <summary>The bones of a frame's body.</summary>
internal enum FrameBodyBone
{
    Hips, Spine, Chest, UpperChest, Neck, Head,
    LeftShoulder, LeftUpperArm, LeftLowerArm, LeftHand,
    RightShoulder, RightUpperArm, RightLowerArm, RightHand,
    LeftUpperLeg, LeftLowerLeg, LeftFoot, LeftToes,
    RightUpperLeg, RightLowerLeg, RightFoot, RightToes,
}

/// <summary>A frame bumping into something.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameBumpMessage
{
    public ulong Thrower;
    public uint ThrowId;
    public float X;
    public float Y;
    public float Z;
    public float DirX;
    public float DirZ;
}

/// <summary>A frame's state kept at a checkpoint.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameCheckpointEntry
{
    public ulong Thrower;
    public uint ThrowId;
    /// <summary>
    /// The state is stored inline, so this entry's size grows with FrameStateMessage.
    /// </summary>
    public FrameStateMessage State;
}

/// <summary>Why the pilot left the frame.</summary>
internal enum FrameEjection : byte { None, Destroyed, PilotDown, PilotLeft, PilotTaken }

/// <summary>A shot fired from a frame.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameFireMessage
{
    public float OriginX;
    public float OriginY;
    public float OriginZ;
    public float TargetX;
    public float TargetY;
    public float TargetZ;
}

/// <summary>A hit a frame took.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameHitMessage
{
    public ulong Thrower;
    public uint ThrowId;
    public float SourceX;
    public float SourceZ;
    public float Damage;
    public byte Shielded;
}

/// <summary>Why the host refused a frame request.</summary>
internal enum FrameRejection : byte
{
    None,
    NotIdle,
    TooFar,
    AlreadyPiloting,
    PilotDown,
    NotPilot,
    NoSpecial,
    Cooling,
    Planted,
    Charging,
    Seized,
    NoAnswer,
}

/// <summary>What a frame request asks for.</summary>
internal enum FrameRequestKind : byte
{
    /// <summary>
    /// Starts at 1, so a zeroed request is no valid kind.
    /// </summary>
    Enter = 1,
    Exit,
    Ammo,
    Boost,
    Siege,
    Rockets,
}

/// <summary>A request sent about a frame.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameRequestMessage
{
    public ulong Thrower;
    public uint ThrowId;
    /// <summary>
    /// Kind holds a FrameRequestKind as a byte.
    /// </summary>
    public byte Kind;
    public int Magazine;
    public int Reserve;
    public uint Drive;
    public byte Value;
}

/// <summary>A frame's special ability.</summary>
internal enum FrameSpecialKind : byte { None, Charge, Siege, Scan }

/// <summary>A frame's state.</summary>
internal enum FrameState : byte { Arriving, Idle, Entering, Piloted, Exiting, Destroyed }

/// <summary>Which gun is held: the pilot's own or the suit's.</summary>
internal enum LoanGun : byte { Own, Suit }
