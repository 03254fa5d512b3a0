using System;

namespace ForgeOrdnance.Frames;

/// <summary>
/// What the cockpit's gauges read, worked out once a frame from the suit, its gun and the pilot's
/// heat. Progress values are 0 to 1, and -1 when there is nothing to show.
/// </summary>
internal sealed class FrameHudModel
{
    internal FrameHudModel(FrameWords words) => Words = words;

    internal FrameWords Words { get; set; }

    internal float ArmorFraction { get; private set; }

    /// <summary>The suit has a barrier that may stand as it is now.</summary>
    internal bool BarrierShown { get; private set; }
    internal float BarrierFraction { get; private set; }
    /// <summary>While the barrier is down, how far it has charged back toward rising again.</summary>
    internal float BarrierRecovery { get; private set; } = -1f;

    internal float ReloadProgress { get; private set; } = -1f;
    internal float Heat { get; private set; }
    internal bool Overheated { get; private set; }

    /// <summary>Seconds until the special can be used again; 0 when ready.</summary>
    internal float SpecialRemaining { get; private set; }
    internal float SpecialProgress { get; private set; } = -1f;
    internal bool SpecialActive { get; private set; }
    /// <summary>Seconds until the rockets can fire again; 0 when ready.</summary>
    internal float RocketRemaining { get; private set; }

    /// <summary>All the rounds the suit gun carries full.</summary>
    internal int StockCapacity { get; private set; }
    internal int Clip { get; private set; }
    internal int Reserve { get; private set; }

    internal void Update(FrameRecord r, FrameGunReading gun, float heat, bool overheated, float now, float lastScanAt, float rocketsReadyAt)
    {
        FrameSpec spec = r.Spec;
        ArmorFraction = Math.Clamp(r.Armor / Math.Max(1f, spec.Armor), 0f, 1f);

        ShieldSpec shield = spec.Shield;
        BarrierShown = FrameRules.BarrierMayStand(r);
        BarrierFraction = shield != null && r.ShieldUp ? Math.Clamp(r.Shield / shield.Capacity, 0f, 1f) : 0f;
        BarrierRecovery = shield == null || r.ShieldUp ? -1f
            : Math.Clamp(r.Shield / (shield.Capacity * shield.RaiseFraction), 0f, 1f);

        ReloadProgress = gun.SuitInSlot && gun.Reloading ? gun.ReloadProgress : -1f;
        Heat = heat;
        Overheated = overheated;

        StockCapacity = spec.Weapon.Magazine + spec.Weapon.Reserve;
        Clip = gun.Clip;
        Reserve = gun.Reserve;

        RocketRemaining = spec.Rockets != null ? Math.Max(0f, rocketsReadyAt - now) : 0f;

        // The special is the first skill the suit has, in the order boost, siege, scan, as its slot shows it.
        if (spec.Boost != null)
        {
            SpecialActive = r.Boosting(now);
            SpecialRemaining = SpecialActive ? 0f : Math.Max(0f, r.BoostReadyAt - now);
            // A charge shows the share of it still to run.
            SpecialProgress = SpecialActive ? Math.Clamp((r.BoostEndsAt - now) / spec.Boost.Seconds, 0f, 1f) : -1f;
        }
        else if (spec.Siege != null)
        {
            bool deploying = r.SiegeDeployEndsAt > now;
            SpecialActive = r.Sieged || deploying;
            SpecialRemaining = 0f;
            // A planting mount shows how far it has deployed.
            SpecialProgress = deploying && spec.Siege.DeploySeconds > 0f
                ? Math.Clamp(1f - (r.SiegeDeployEndsAt - now) / spec.Siege.DeploySeconds, 0f, 1f) : -1f;
        }
        else if (spec.Scan != null)
        {
            SpecialActive = false;
            SpecialRemaining = Math.Max(0f, lastScanAt + spec.Scan.Interval - now);
            SpecialProgress = Math.Clamp((now - lastScanAt) / spec.Scan.Interval, 0f, 1f);
        }
        else
        {
            SpecialActive = false;
            SpecialRemaining = 0f;
            SpecialProgress = -1f;
        }
    }
}
