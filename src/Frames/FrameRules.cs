using System;
using ForgeCore;

namespace ForgeOrdnance.Frames;

/// <summary>
/// The host's rules for a suit: placing it, getting in and out, the boost, the siege mount, the
/// rockets, damage, the barrier and its timers. Pure: they read and change the record only, and
/// every change raises its sequence so the state that goes out outranks the one before.
/// </summary>
internal static class FrameRules
{
    /// <summary>How far past the hull (the host takes 0.6 off the centre distance) a boarding player may stand.</summary>
    public const float EnterReach = 1.5f;

    /// <summary>How long a wreck stands before it is removed.</summary>
    public const float WreckSeconds = 12f;

    /// <summary>A pilot further than this from the suit has been taken from a climb in or out.</summary>
    public const float ClimbReach = 3f;

    /// <summary>The barrier's centre above the pilot's feet.</summary>
    public const float DomeHeight = 1.2f;

    /// <summary>The gap between two shells of one salvo leaving their tubes.</summary>
    public const float RocketGap = 0.15f;

    public static void Place(FrameRecord r, float x, float y, float z, float yaw)
    {
        r.X = x;
        r.Y = y;
        r.Z = z;
        r.Yaw = yaw;
        Changed(r);
    }

    // -------- getting in and out --------

    public static FrameRejection CanEnter(FrameRecord r, float distance, bool alreadyPiloting, bool down)
    {
        if (r.State != FrameState.Idle || r.HasPilot) return FrameRejection.NotIdle;
        if (alreadyPiloting) return FrameRejection.AlreadyPiloting;
        if (down) return FrameRejection.PilotDown;
        // A NaN distance is too far as well.
        if (!(distance <= EnterReach)) return FrameRejection.TooFar;
        return FrameRejection.None;
    }

    /// <summary>The climb in starts a new drive, so requests left from the last one are stale.</summary>
    public static void Enter(FrameRecord r, ulong pilot, float now)
    {
        r.State = FrameState.Entering;
        r.StateEndsAt = now + FrameSequence.EnterSeconds;
        r.Pilot = pilot;
        r.Drive++;
        Changed(r);
    }

    /// <summary>Only the pilot of a ridden suit gets out, and not while it stands planted.</summary>
    public static FrameRejection CanExit(FrameRecord r, ulong sender)
    {
        if (!IsPilot(r, sender)) return FrameRejection.NotPilot;
        if (Planted(r)) return FrameRejection.Planted;
        return FrameRejection.None;
    }

    /// <summary>The climb out: the suit is set on the ground, and the seat empties when it ends.</summary>
    public static void Exit(FrameRecord r, float now, float x, float y, float z, float yaw)
    {
        r.State = FrameState.Exiting;
        r.StateEndsAt = now + FrameSequence.ExitSeconds;
        r.BoostEndsAt = 0f;
        Place(r, x, y, z, yaw);
    }

    /// <summary>The pilot is put out at once and the suit left standing empty.</summary>
    public static void Eject(FrameRecord r, float x, float y, float z, float yaw)
    {
        r.State = FrameState.Idle;
        r.Pilot = 0;
        Unplant(r);
        r.BoostEndsAt = 0f;
        Place(r, x, y, z, yaw);
    }

    /// <summary>A climb in or out ends when the pilot is seized or has been carried off the suit.</summary>
    public static bool Interrupted(FrameRecord r, bool seized, float x, float y, float z)
    {
        if (r.State is not (FrameState.Entering or FrameState.Exiting)) return false;
        if (seized) return true;
        float dx = x - r.X, dy = y - r.Y, dz = z - r.Z;
        return dx * dx + dy * dy + dz * dz > ClimbReach * ClimbReach;
    }

    /// <summary>The pilot's rounds as his gun last counted them; true when they changed.</summary>
    public static bool ReportAmmo(FrameRecord r, ulong sender, int magazine, int reserve)
    {
        if (!r.HasPilot || r.Pilot != sender) return false;
        // Rounds never go below none nor above what the suit carries full.
        if (magazine < 0 || reserve < 0
            || (long)magazine + reserve > (long)r.Spec.Weapon.Magazine + r.Spec.Weapon.Reserve) return false;
        if (magazine == r.Magazine && reserve == r.Reserve) return false;
        r.Magazine = magazine;
        r.Reserve = reserve;
        Changed(r);
        return true;
    }

    // -------- the special and the rockets --------

    public static FrameRejection CanBoost(FrameRecord r, ulong sender, float now)
    {
        if (!IsPilot(r, sender)) return FrameRejection.NotPilot;
        if (r.Spec.Boost == null) return FrameRejection.NoSpecial;
        if (r.Boosting(now)) return FrameRejection.Charging;
        if (now < r.BoostReadyAt) return FrameRejection.Cooling;
        return FrameRejection.None;
    }

    /// <summary>The charge runs its seconds; the cooldown starts when it ends.</summary>
    public static void Boost(FrameRecord r, float now)
    {
        BoostSpec boost = r.Spec.Boost;
        r.BoostEndsAt = now + boost.Seconds;
        r.BoostReadyAt = r.BoostEndsAt + boost.Cooldown;
        Changed(r);
    }

    /// <summary>A mount still planting takes no new order.</summary>
    public static FrameRejection CanSiege(FrameRecord r, ulong sender)
    {
        if (!IsPilot(r, sender)) return FrameRejection.NotPilot;
        if (r.Spec.Siege == null) return FrameRejection.NoSpecial;
        if (r.SiegeDeployEndsAt > 0f) return FrameRejection.Cooling;
        return FrameRejection.None;
    }

    /// <summary>
    /// Plants the mount, sieged once its deploy seconds have run, or lifts it at once. False when the
    /// mount already stands as asked.
    /// </summary>
    public static bool SetSiege(FrameRecord r, float now, bool on)
    {
        if (on == Planted(r)) return false;
        if (!on) Unplant(r);
        else if (r.Spec.Siege.DeploySeconds > 0f) r.SiegeDeployEndsAt = now + r.Spec.Siege.DeploySeconds;
        else r.Sieged = true;
        Changed(r);
        return true;
    }

    /// <summary>Planted from the moment the mount starts to deploy until it is lifted.</summary>
    public static bool Planted(FrameRecord r) => r.Sieged || r.SiegeDeployEndsAt > 0f;

    /// <summary>The salvo is granted and the rockets' cooldown starts.</summary>
    public static FrameRejection Rockets(FrameRecord r, ulong sender, float now)
    {
        if (!IsPilot(r, sender)) return FrameRejection.NotPilot;
        if (r.Spec.Rockets == null) return FrameRejection.NoSpecial;
        if (now < r.RocketsReadyAt) return FrameRejection.Cooling;
        r.RocketsReadyAt = now + r.Spec.Rockets.Cooldown;
        Changed(r);
        return FrameRejection.None;
    }

    /// <summary>A target at or inside the blast's own radius is too close to fire at.</summary>
    public static bool RocketsClear(RocketsSpec rockets, float distance) => distance > rockets.Radius;

    /// <summary>
    /// One shell of a salvo: where it lands off the aim point, within the spread, and how long after
    /// the salvo it leaves. Seed and index alone decide, so every peer flies the same salvo.
    /// </summary>
    public static void RocketShot(ushort seed, int index, float spread, out float x, out float z, out float delay)
    {
        uint h = seed * 0x9E3779B1u ^ (uint)(index + 1) * 0x85EBCA77u;
        h ^= h >> 15;
        h *= 0x2C1B3C6Du;
        h ^= h >> 12;
        h *= 0x297A2D39u;
        h ^= h >> 15;
        // Evenly over the disc: the square root keeps shells from crowding its centre.
        float reach = spread * MathF.Sqrt((h & 0xFFFF) / 65536f);
        float turn = 2f * MathF.PI * (h >> 16) / 65536f;
        x = reach * MathF.Cos(turn);
        z = reach * MathF.Sin(turn);
        delay = index * RocketGap;
    }

    /// <summary>Scans tag the enemies already roused; sleepers are left alone.</summary>
    public static bool ScanTags(EnemyAlert alert) => alert != EnemyAlert.Calm;

    /// <summary>The suit's walking speed, raised by a charge and nothing while planted.</summary>
    public static float SpeedMultiplier(FrameRecord r, float now)
    {
        if (Planted(r)) return 0f;
        float speed = r.Spec.Movement.Walk;
        return r.Spec.Boost != null && r.Boosting(now) ? speed * r.Spec.Boost.SpeedMultiplier : speed;
    }

    /// <summary>The game's block on other slots while a heavy item is carried lifts for the local pilot of a carrying suit.</summary>
    public static bool CarryBlockReleased(bool localInventory, bool piloting, bool carriesHeavy) =>
        localInventory && piloting && carriesHeavy;

    // -------- damage and the barrier --------

    /// <summary>Armour takes the hit less the suit's reductions; true when that destroyed the suit.</summary>
    public static bool Damage(FrameRecord r, float damage, float now)
    {
        if (r.State == FrameState.Destroyed || !(damage > 0f)) return false;
        FrameSpec spec = r.Spec;
        float taken = damage * (1f - spec.DamageReduction)
            * (r.Sieged && spec.Siege != null ? 1f - spec.Siege.DamageReduction : 1f);
        r.Armor = Math.Max(0f, r.Armor - taken);
        Changed(r);
        if (r.Armor > 0f) return false;
        r.State = FrameState.Destroyed;
        r.StateEndsAt = now + WreckSeconds;
        r.Pilot = 0;
        Unplant(r);
        r.BoostEndsAt = 0f;
        return true;
    }

    /// <summary>The barrier takes the hit and its regeneration waits again; true when it broke.</summary>
    public static bool ShieldHit(FrameRecord r, float damage, float now)
    {
        if (r.Spec.Shield == null || !(damage > 0f)) return false;
        r.ShieldHitAt = now;
        r.Shield = Math.Max(0f, r.Shield - damage);
        bool broke = r.ShieldUp && r.Shield <= 0f;
        if (broke) r.ShieldUp = false;
        Changed(r);
        return broke;
    }

    /// <summary>
    /// Charges the barrier back once its delay after the last hit has run; a broken one rises again
    /// at its raise fraction. True when anything changed.
    /// </summary>
    public static bool RegenShield(FrameRecord r, float now, float dt)
    {
        ShieldSpec shield = r.Spec.Shield;
        if (shield == null || now < r.ShieldHitAt + shield.RegenDelay) return false;
        if (r.Shield >= shield.Capacity && r.ShieldUp) return false;
        r.Shield = Math.Min(shield.Capacity, r.Shield + shield.RegenRate * dt);
        if (!r.ShieldUp && r.Shield >= shield.Capacity * shield.RaiseFraction) r.ShieldUp = true;
        Changed(r);
        return true;
    }

    /// <summary>The suit has a barrier, and it may stand where the suit is: while planted only if it may.</summary>
    public static bool BarrierMayStand(FrameRecord r) => r.Spec.Shield != null && (!Planted(r) || r.Spec.Shield.WhileSieged);

    /// <summary>The barrier stands around a ridden suit while charged, and while planted only if it may.</summary>
    public static bool BarrierUp(FrameRecord r) =>
        BarrierMayStand(r) && r.ShieldUp && r.Shield > 0f && r.HasPilot && r.State == FrameState.Piloted;

    /// <summary>
    /// Whether the dome of a suit whose pilot stands at p keeps a shot from s off the target t: the
    /// target is inside and the shooter outside.
    /// </summary>
    public static bool Shelters(FrameRecord r, float px, float py, float pz, float tx, float ty, float tz,
        float sx, float sy, float sz) =>
        BarrierUp(r) && Inside(r, px, py, pz, tx, ty, tz) && !Inside(r, px, py, pz, sx, sy, sz);

    /// <summary>Whether a body at this point stands inside the raised barrier and is pushed out.</summary>
    public static bool Repels(FrameRecord r, float x, float y, float z) => BarrierUp(r) && Inside(r, r.X, r.Y, r.Z, x, y, z);

    private static bool Inside(FrameRecord r, float feetX, float feetY, float feetZ, float x, float y, float z)
    {
        float dx = x - feetX, dy = y - (feetY + DomeHeight), dz = z - feetZ;
        float radius = r.Spec.Shield.Radius;
        return dx * dx + dy * dy + dz * dz <= radius * radius;
    }

    // -------- timers --------

    /// <summary>
    /// Ends the timed states and the siege deploy. True when the state changed and should go out;
    /// removed once a wreck has stood its time.
    /// </summary>
    public static bool Tick(FrameRecord r, float now, out bool removed)
    {
        removed = false;
        bool changed = false;
        if (r.SiegeDeployEndsAt > 0f && now >= r.SiegeDeployEndsAt)
        {
            r.SiegeDeployEndsAt = 0f;
            r.Sieged = true;
            changed = true;
        }
        if (now >= r.StateEndsAt)
        {
            switch (r.State)
            {
                case FrameState.Arriving:
                    r.State = FrameState.Idle;
                    changed = true;
                    break;
                case FrameState.Entering:
                    r.State = FrameState.Piloted;
                    changed = true;
                    break;
                case FrameState.Exiting:
                    r.State = FrameState.Idle;
                    r.Pilot = 0;
                    Unplant(r);
                    changed = true;
                    break;
                case FrameState.Destroyed:
                    removed = true;
                    break;
            }
        }
        if (changed) Changed(r);
        return changed;
    }

    private static bool IsPilot(FrameRecord r, ulong sender) =>
        r.HasPilot && r.Pilot == sender && r.State == FrameState.Piloted;

    private static void Unplant(FrameRecord r)
    {
        r.Sieged = false;
        r.SiegeDeployEndsAt = 0f;
    }

    private static void Changed(FrameRecord r) => r.Sequence++;
}
