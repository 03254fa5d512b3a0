using System.Runtime.InteropServices;

namespace ForgeOrdnance.Frames;

/// <summary>
/// A suit's state on the wire and in checkpoints. Clocks differ between machines, so every timer
/// travels as the seconds it has left.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FrameStateMessage
{
    private const byte SiegedFlag = 0x01;
    private const byte ShieldUpFlag = 0x02;

    public ulong Authority;
    public uint Sequence;
    /// <summary>The suit's FrameSpecKey.</summary>
    public ulong Spec;
    public uint Definition;
    /// <summary>State holds a FrameState as a byte.</summary>
    public byte State;
    /// <summary>Ejection holds a FrameEjection as a byte.</summary>
    public byte Ejection;
    /// <summary>0x01 sieged, 0x02 barrier up.</summary>
    public byte Flags;
    public ulong Pilot;
    public uint Drive;
    public float X;
    public float Y;
    public float Z;
    public float Yaw;
    public float Armor;
    public float Shield;
    public int Magazine;
    public int Reserve;
    public float StateRemaining;
    public float BoostRemaining;
    public float BoostCooling;
    public float SiegeDeployRemaining;
    public float RocketsRemaining;

    internal static FrameStateMessage From(FrameRecord r, float now, FrameEjection ejection) => new()
    {
        Authority = r.Authority,
        Sequence = r.Sequence,
        Spec = FrameSpecKey.Of(r.Spec),
        Definition = r.DefinitionKey,
        State = (byte)r.State,
        Ejection = (byte)ejection,
        Flags = (byte)((r.Sieged ? SiegedFlag : 0) | (r.ShieldUp ? ShieldUpFlag : 0)),
        Pilot = r.Pilot,
        Drive = r.Drive,
        X = r.X,
        Y = r.Y,
        Z = r.Z,
        Yaw = r.Yaw,
        Armor = r.Armor,
        Shield = r.Shield,
        Magazine = r.Magazine,
        Reserve = r.Reserve,
        StateRemaining = Left(r.StateEndsAt, now),
        BoostRemaining = Left(r.BoostEndsAt, now),
        BoostCooling = Left(r.BoostReadyAt, now),
        SiegeDeployRemaining = Left(r.SiegeDeployEndsAt, now),
        RocketsRemaining = Left(r.RocketsReadyAt, now),
    };

    /// <summary>
    /// Takes the state into the record. False, changing nothing, for an older state from the same
    /// host, or one that is not a state of this suit.
    /// </summary>
    internal readonly bool ApplyTo(FrameRecord r, float now)
    {
        // A new host's state is taken whatever its number; the same host's only when newer.
        if (Sequence <= r.Sequence && Authority == r.Authority) return false;
        if (State > (byte)FrameState.Destroyed || Ejection > (byte)FrameEjection.PilotTaken
            || Spec != FrameSpecKey.Of(r.Spec) || Magazine < 0 || Reserve < 0
            || !Finite(X, Y, Z, Yaw) || !Finite(Armor, Shield, StateRemaining, BoostRemaining)
            || !Finite(BoostCooling, SiegeDeployRemaining, RocketsRemaining, 0f)) return false;

        r.Authority = Authority;
        r.Sequence = Sequence;
        if (Definition != 0) r.DefinitionKey = Definition;
        r.State = (FrameState)State;
        r.StateEndsAt = now + StateRemaining;
        r.Pilot = Pilot;
        r.Drive = Drive;
        r.X = X;
        r.Y = Y;
        r.Z = Z;
        r.Yaw = Yaw;
        r.Armor = Armor;
        r.Shield = Shield;
        r.ShieldUp = (Flags & ShieldUpFlag) != 0;
        r.Sieged = (Flags & SiegedFlag) != 0;
        r.Magazine = Magazine;
        r.Reserve = Reserve;
        // A timer with nothing left reads 0, as the host keeps it.
        r.BoostEndsAt = BoostRemaining > 0f ? now + BoostRemaining : 0f;
        r.BoostReadyAt = BoostCooling > 0f ? now + BoostCooling : 0f;
        r.SiegeDeployEndsAt = SiegeDeployRemaining > 0f ? now + SiegeDeployRemaining : 0f;
        r.RocketsReadyAt = RocketsRemaining > 0f ? now + RocketsRemaining : 0f;
        return true;
    }

    private static float Left(float at, float now) => at > now ? at - now : 0f;

    private static bool Finite(float a, float b, float c, float d) =>
        float.IsFinite(a) && float.IsFinite(b) && float.IsFinite(c) && float.IsFinite(d);
}
