/*
 * Each tick, while any suit's barrier is up, tests active enemy projectiles between two position
 * snapshots. FrameWorld checks whether the path from last tick's position to this one enters a
 * raised dome. A projectile that does has its end-of-life time set to the lowest float. On the
 * host, the hit is also charged to that dome's shield.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeOrdnance.Frames;

/// <summary>Stops enemy projectiles that cross into a raised barrier dome; on the host the
/// dome is charged for the hit.</summary>
internal static class BarrierProjectiles
{
    private static Dictionary<nint, Vector3> _last = new();
    private static Dictionary<nint, Vector3> _now = new();
    private static readonly List<(FrameUnit, Vector3)> Domes = new();

    internal static void Tick()
    {
        // _now is refilled each tick and swapped with _last at the end, even after an error. With
        // no barrier up, the swap leaves _last empty, so stale positions never pair with new ones.
        _now.Clear();
        try
        {
            if (AnyBarrier() && ProjectileManager.Current?.m_projectiles is { } projectiles)
            {
                FrameWorld.RaisedDomes(Domes);
                for (var i = 0; i < projectiles.Count; i++)
                {
                    var projectile = projectiles[i];
                    if (projectile == null || !projectile.m_active) continue;
                    var position = projectile.m_myPos;
                    // A projectile seen for the first time has no previous position, so it is only
                    // recorded and can be stopped from its second tick on.
                    if (_last.TryGetValue(projectile.Pointer, out var previous))
                    {
                        var unit = FrameWorld.ShelterIn(Domes, position, previous);
                        if (unit != null)
                        {
                            projectile.m_endLifeTime = float.MinValue;
                            if (ForgeCore.Session.IsHost) Charge(unit, projectile, previous);
                            continue;
                        }
                    }
                    // Stopped projectiles are left out here, so they are not tested again.
                    _now[projectile.Pointer] = position;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("frames-barrier-projectiles-failed", "exosuit barrier projectile check failed: " + e);
        }
        (_last, _now) = (_now, _last);
    }

    private static bool AnyBarrier()
    {
        var all = FrameWorld.All;
        for (var i = 0; i < all.Count; i++)
            if (FrameRules.BarrierUp(all[i].Record)) return true;
        return false;
    }

    private static void Charge(FrameUnit unit, ProjectileTargeting projectile, Vector3 from)
    {
        var pilot = FrameWorld.DomePilot(unit);
        var target = projectile.m_targetAgent;
        // atPilot tells HostShield whether the projectile was aimed at the dome's pilot; the
        // charge is the projectile's maximum damage, taken from its previous position.
        var atPilot = pilot != null && target != null && target.Pointer == pilot.Pointer;
        FrameWorld.HostShield(unit, projectile.m_maxDamage, from, atPilot);
    }

    internal static void Clear()
    {
        _last.Clear();
        _now.Clear();
    }
}
