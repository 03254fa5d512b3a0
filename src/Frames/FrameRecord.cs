namespace ForgeOrdnance.Frames;

/// <summary>
/// A suit as the host keeps it and sends it: where it stands, who pilots it, its armour, barrier,
/// rounds and timers. Every time is on this machine's clock; the wire carries them as seconds left.
/// </summary>
internal sealed class FrameRecord
{
    /// <summary>A new suit starts whole: full armour, a full magazine and reserve, and a raised barrier.</summary>
    internal FrameRecord(ulong thrower, uint throwId, FrameSpec spec)
    {
        Thrower = thrower;
        ThrowId = throwId;
        Spec = spec;
        Armor = spec.Armor;
        Magazine = spec.Weapon.Magazine;
        Reserve = spec.Weapon.Reserve;
        Shield = spec.Shield?.Capacity ?? 0f;
        ShieldUp = true;
    }

    internal ulong Thrower { get; }
    internal uint ThrowId { get; }
    internal FrameSpec Spec { get; }

    /// <summary>The definition the suit was called from, for its name.</summary>
    internal uint DefinitionKey { get; set; }

    internal FrameState State { get; set; }
    /// <summary>When a timed state (arriving, entering, exiting, the wreck) ends.</summary>
    internal float StateEndsAt { get; set; }

    internal float X { get; set; }
    internal float Y { get; set; }
    internal float Z { get; set; }
    internal float Yaw { get; set; }

    internal float Armor { get; set; }
    internal int Magazine { get; set; }
    internal int Reserve { get; set; }

    /// <summary>The pilot's lookup; 0 with the seat empty.</summary>
    internal ulong Pilot { get; set; }
    internal bool HasPilot => Pilot != 0;
    /// <summary>Counts the boardings, so a request made for an earlier one is known as stale.</summary>
    internal uint Drive { get; set; }

    internal float Shield { get; set; }
    internal bool ShieldUp { get; set; }
    /// <summary>The host's last hit on the barrier, which holds its regeneration back.</summary>
    internal float ShieldHitAt { get; set; } = float.NegativeInfinity;

    internal bool Sieged { get; set; }
    /// <summary>When the siege mount finishes planting; 0 while none is being planted.</summary>
    internal float SiegeDeployEndsAt { get; set; }

    internal float BoostEndsAt { get; set; }
    /// <summary>When the boost may be used again.</summary>
    internal float BoostReadyAt { get; set; }
    internal float RocketsReadyAt { get; set; }

    /// <summary>Rises with every change the host makes, so receivers keep only the newest state.</summary>
    internal uint Sequence { get; set; }
    /// <summary>The host that sent the state.</summary>
    internal ulong Authority { get; set; }

    internal bool Boosting(float now) => now < BoostEndsAt;
}
