using System.Collections.Generic;

namespace ForgeOrdnance.Frames;

/// <summary>
/// Rocket loadout for a frame. <c>null</c> on frames that don't carry rockets.
/// </summary>
internal sealed record RocketsSpec(
    int Salvo,
    float Damage,
    float Radius,
    float Spread,
    float Cooldown,
    float Range,
    float Speed,
    RocketLauncherSpec Launcher
);

/// <summary>
/// Visual and anchor config for a rocket pod: the pod and round assets, the
/// bone it attaches to, and its local position and rotation.
/// </summary>
internal sealed record RocketLauncherSpec(
    string Pod,
    string Round,
    string Bone,
    float X,
    float Y,
    float Z,
    float Pitch,
    float Yaw,
    float Roll
);

/// <summary>
/// Specification for a frame variant.
/// </summary>
internal sealed record FrameSpec(
    string Model,
    float Armor,
    float DamageReduction,
    float EyeHeight,
    MovementSpec Movement,
    WeaponSpec Weapon,
    LightSpec Light,
    BoostSpec? Boost,
    SiegeSpec? Siege,
    ScanSpec Scan,
    ShieldSpec? Shield,
    bool CarryHeavy,
    RocketsSpec? Rockets,
    OpeningSpec? Opening,
    ShellBone[]? Shell
) : IOrdnanceDescribed
{
    /// <summary>
    /// Positions are fixed: scan interval, scan radius, rocket salvo, rocket cooldown, so
    /// reordering shifts every value filled into the description text. A missing scan or rocket
    /// loadout yields 0 rather than dropping the slot; a frame without rockets always reports
    /// [interval, radius, 0, 0]. Each read builds a new array.
    /// </summary>
    public IReadOnlyList<double> DescriptionValues =>
        new double[]
        {
            Scan?.Interval   ?? 0,
            Scan?.Radius     ?? 0,
            Rockets?.Salvo   ?? 0,
            Rockets?.Cooldown ?? 0,
        };
}
