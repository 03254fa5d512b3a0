using System;

namespace ForgeOrdnance.Frames;

/// <summary>
/// The heat a suit's sprint builds: it fills over the sprint's seconds and drains over its
/// recovery. Full heat overheats the suit, and it cannot sprint again until it has cooled right down.
/// </summary>
internal sealed class SprintHeat
{
    /// <summary>0 when cold, 1 when full.</summary>
    internal float Value { get; private set; }

    internal bool Overheated { get; private set; }

    internal void Reset()
    {
        Value = 0f;
        Overheated = false;
    }

    /// <summary>Moves the heat on by dt; true while the sprint's bonus is granted.</summary>
    internal bool Step(MovementSpec movement, bool sprinting, float dt)
    {
        bool heating = sprinting && !Overheated;
        Value = heating
            ? Math.Min(1f, Value + dt / movement.SprintSeconds)
            : Math.Max(0f, Value - dt / movement.SprintRecovery);
        if (Value >= 1f) Overheated = true;
        else if (Value <= 0f) Overheated = false;
        return heating && !Overheated;
    }
}
