using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

/// Every long request: strafing rocket runs, incendiary pockets, gas, time-slow, cutting
/// beams, and hunter lasers.
internal static class Strikes
{
    private const float BeamSendSeconds = 0.4f;
    private const float BeamHitRadius = 1.5f;
    private const float BeamScanSeconds = 0.2f;
    private const float BeamMoveSendSeconds = 0.2f;
    private const int BeamPathBudget = 6;
    private const float BeamBlockedSeconds = 1f;
    private const float RunReachHeight = 4f;
    private const float BlastLift = 0.25f;
    private const float WallLookHeight = 1.6f;
    private const float WallMargin = 0.4f;
    /// <summary>
    /// Rotations recorded at announcement, keyed by summoner and throw; Start removes the entry, so
    /// each rotation is used at most once.
    /// </summary>
    private static readonly Dictionary<(ulong, uint), Quaternion> Facing = [];
    private static readonly List<Run> Runs = [];
    /// <summary>
    /// Stamped on every call and sent with beam records and beam ends; Clear replaces it so beams
    /// from before the reset can be told apart.
    /// </summary>
    private static Guid _generation = Guid.NewGuid();
    private static readonly List<Shell> Shells = [];
    private static readonly List<Zone> Zones = [];
    private static readonly List<Beam> Beams = [];
    private static readonly List<Hunt> Hunts = [];
    // Buffers for the beam's target search, allocated once; enemies past their
    // capacity are not considered.
    private static readonly float[] DistanceBuffer = new float[256];
    private static readonly float[] ScratchBuffer = new float[256];
    private static readonly Enemies.EnemyAgent[] Candidates = new Enemies.EnemyAgent[256];
    // Filled by the route search, so routing allocates nothing.
    private static readonly Vector3[] RouteCorners = new Vector3[48];

    private sealed class Call
    {
        internal StrikeSpec Spec = null!;
        internal OrdnanceDefinition Definition = null!;
        internal ulong Summoner;
        internal uint ThrowId;
        internal Guid Generation;
        internal Player.PlayerAgent Source = null!;
        internal Vector3 Landing;
        internal AIGraph.AIG_CourseNode? Room;
    }

    private sealed class Shell
    {
        internal Call Call = null!;
        internal Vector3 Impact;
        internal float LaunchAt;
        internal float ImpactAt;
        internal bool Launched;
        internal Enemies.EnemyAgent? Target;
    }

    private sealed class Zone
    {
        internal Call Call = null!;
        internal Vector3 Centre;
        internal float StartsAt;
        internal float EndsAt;
        internal float NextTick;
        internal bool Started;
    }

    private sealed class Beam
    {
        internal Call Call = null!;
        internal Vector3 Top;
        internal BeamRoute Route = null!;
        internal float Floor;
        internal float Started;
        internal float ActiveAt;
        internal float EndsAt;
        internal float NextTick;
        internal float NextSend;
        internal float NextScan;
        internal float LastStep;
        internal float BlockedUntil;
        internal Enemies.EnemyAgent? Target;
        internal Enemies.EnemyAgent? Blocked;
        internal bool WasMoving;
    }

    private sealed class Hunt
    {
        internal Call Call = null!;
        internal Vector3 Beacon;
        internal Vector3 LastPoint;
        internal Enemies.EnemyAgent? Target;
        internal float LockUntil;
        internal float GivesUpAt;
        internal float NextScan;
        internal float NextSend;
        internal float LastSend;
    }

    private sealed class Run
    {
        internal Call Call = null!;
        internal Vector3 Origin;
        internal Vector3 Direction;
        internal float StartsAt;
        internal float NextTick;
        internal float Along;
        internal float Length;
        internal readonly HashSet<int> Hit = [];
    }

    /// A candidate is reachable when it is not the enemy the beam was just blocked on,
    /// the beam can route to it, and it can be seen from where the beam stands.
    private struct BeamReach : IReach
    {
        internal Beam Beam;
        internal Vector3 Here;
        internal float Now;

        public readonly bool Reaches(int index)
        {
            var enemy = Candidates[index];
            if (NativeObjects.Same(enemy, Beam.Blocked) && Now < Beam.BlockedUntil)
            {
                return false;
            }

            // TryRoute fills the beam's shared route as a side effect, so a candidate that passes
            // leaves its route ready for the walk.
            if (!TryRoute(Here, enemy, Beam.Call.Spec.Spread, Beam.Route))
            {
                return false;
            }

            if (Level.HasSight(Here, ForgeCore.Enemies.AimPoint(enemy)))
            {
                return true;
            }

            // A routed but unseen candidate must not leave its route behind for the next candidate
            // or the walk, so the route is reset.
            Beam.Route.Begin();
            return false;
        }
    }

    private struct BeamBlocker : IBlocker
    {
        public readonly bool Blocked(float ax, float ay, float az, float bx, float by, float bz)
        {
            return Level.Blocked(new Vector3(ax, ay, az), new Vector3(bx, by, bz));
        }
    }

    /// Fired the instant a strike resolves, before its visual timing elapses, so the
    /// clients have everything they need to draw without ever computing geometry.
    internal static void Announce(OrdnancePresentation p)
    {
        if (p.Parameters is not StrikeSpec spec)
        {
            return;
        }

        var rotation = Vec.Identity;
        var summoner = Level.PlayerByLookup(p.SummonerLookup);
        if (summoner != null)
        {
            var toward = p.Position - summoner.transform.position;
            toward.y = 0;
            // Below 0.1 m of horizontal offset the direction is too short to trust, and the strike
            // keeps the identity rotation.
            if (Vec.SqrLength(toward) > 0.01f)
            {
                rotation = Quaternion.LookRotation(toward.normalized);
            }
        }

        // Start consumes this entry; a strike that never starts leaves it here until Clear.
        Facing[(p.SummonerLookup, p.ThrowId)] = rotation;
        SendDanger(spec, p.SummonerLookup, p.ThrowId, p.Position, rotation, p.Delay);
    }

    /// Tells the clients where the strike will hit and how far it reaches, so they can
    /// show the danger before it lands.
    private static void SendDanger(StrikeSpec spec, ulong summoner, uint throwId, Vector3 at, Quaternion rotation, float delay)
    {
        var ahead = Ahead(rotation);
        // Only a strafe is shortened by walls; the other kinds announce their full length.
        var length = spec.Kind == StrikeKind.Strafe ? ClearAhead(at, ahead, spec.Length) : spec.Length;
        if (StrikeFootprint.Of(spec, length, delay) is not { } footprint)
        {
            return;
        }

        var record = new DangerRecord(spec.Kind, at.x, at.y, at.z, ahead.x, ahead.z, footprint);
        OrdnanceApi.SendData(StrikePayload.Type, summoner, throwId, (byte)DataTag.Danger, Wire.Danger(record));
    }

    private static Vector3 Ahead(Quaternion rotation)
    {
        var ahead = rotation * new Vector3(0, 0, 1);
        ahead.y = 0;
        // A facing that points almost straight up or down has no usable horizontal part, so it
        // falls back to world forward.
        return Vec.SqrLength(ahead) < 1e-4f ? new Vector3(0, 0, 1) : ahead.normalized;
    }

    /// How far a swept run can go in `direction` before world geometry stops it, looked
    /// along at eye height and kept 0.4 m short of the wall, but never under a metre.
    private static float ClearAhead(Vector3 from, Vector3 direction, float length)
    {
        // The ray is raised toward eye height, but kept under any roof, so a low ceiling does not
        // cut the look short.
        from += Vec.Up * Level.LiftUnderRoof(from, WallLookHeight, 0.2f);
        return Physics.Raycast(from, direction, out var wall, length, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore)
            ? Math.Max(1f, wall.distance - WallMargin)
            : length;
    }

    /// Pulls a shell's point back toward the origin so it stays short of the first wall
    /// in its direction, measured the way `ClearAhead` measures a strafe.
    private static Vector3 WithinWalls(Vector3 origin, Vector3 point)
    {
        var toward = point - origin;
        toward.y = 0;
        var distance = Vec.Length(toward);
        // A point within 1 cm of the origin has no bearing to look along, so it lands on the
        // origin.
        if (distance < 0.01f)
        {
            return origin;
        }

        var bearing = toward * (1f / distance);
        // ClearAhead never returns under a metre, so the Min keeps a shell that was meant to fall
        // closer than that from being pushed out.
        return origin + (bearing * Math.Min(distance, ClearAhead(origin, bearing, distance)));
    }

    internal static void Start(OrdnanceExecution e)
    {
        var spec = (StrikeSpec)e.Parameters;
        var now = Time.time;
        var call = new Call
        {
            Generation = _generation,
            Spec = spec,
            Definition = e.Definition,
            Summoner = e.SummonerLookup,
            ThrowId = e.ThrowId,
            Source = e.Summoner,
            Landing = e.Position,
            Room = e.CourseNode
        };
        // A strike whose announcement was missed falls back to the throw's own rotation
        // and announces its danger now.
        if (!Facing.Remove((e.SummonerLookup, e.ThrowId), out var rotation))
        {
            // The danger goes out here with no delay, because the strike is already starting.
            rotation = e.Rotation;
            SendDanger(spec, e.SummonerLookup, e.ThrowId, e.Position, rotation, 0f);
        }

        switch (spec.Kind)
        {
            case StrikeKind.Beam:
            {
                var top = Top(e.Position);
                // The beam warms up for one second before it scans, ticks or moves; its duration
                // counts from then.
                var active = now + 1f;
                Beams.Add(new Beam
                {
                    Call = call,
                    Top = top,
                    Route = new BeamRoute(e.Position.x, e.Position.y, e.Position.z),
                    Floor = e.Position.y,
                    Started = now,
                    ActiveAt = active,
                    EndsAt = active + spec.Duration,
                    NextTick = active,
                    NextSend = now,
                    NextScan = active,
                    LastStep = now
                });
                break;
            }
            case StrikeKind.Strafe:
            {
                var ahead = Ahead(rotation);
                // The run begins 1.2 s after the call; the same 1.2 goes to clients in the strafe
                // record so their sweep starts in step.
                var firstAt = now + StrikeTiming.StrafeLeadSeconds;
                // The run stops where geometry does.
                var reach = ClearAhead(e.Position, ahead, spec.Length);
                Runs.Add(new Run
                {
                    Call = call,
                    Origin = e.Position,
                    Direction = ahead,
                    StartsAt = firstAt,
                    NextTick = firstAt,
                    Length = reach
                });
                Send(call, DataTag.Strafe, Wire.Strafe(new StrafeRecord(
                    e.Position.x, e.Position.y, e.Position.z, ahead.x, ahead.z,
                    reach, spec.Speed, StrikeTiming.StrafeLeadSeconds, spec.Width * 0.5f)));
                break;
            }
            case StrikeKind.Hunter:
                Hunts.Add(new Hunt
                {
                    Call = call,
                    Beacon = e.Position,
                    LastPoint = e.Position,
                    GivesUpAt = now + StrikeTiming.HunterSearchSeconds,
                    LastSend = now
                });
                break;
            default:
                // The plan is seeded by the throw, so every pass lays out the same shells;
                // each is turned by the summoner's facing and kept off the walls past it.
                foreach (var shell in StrikePlan.Build(spec, StrikePlan.Seed(e.SummonerLookup, e.ThrowId)))
                {
                    // Right is local +x and Forward local +z of the summoner's facing.
                    var bearing = rotation * new Vector3(shell.Right, 0, shell.Forward);
                    // A shell at the plan's centre keeps the exact landing point and is not
                    // grounded or pulled off walls.
                    var impact = shell.Right == 0 && shell.Forward == 0
                        ? e.Position
                        : Ground(WithinWalls(e.Position, e.Position + bearing));
                    Shells.Add(new Shell
                    {
                        Call = call,
                        Impact = impact,
                        LaunchAt = now + shell.Time,
                        ImpactAt = now + shell.Time + StrikeTiming.Pace(spec.Kind).Lead
                    });
                }
                break;
        }
    }

    internal static void Tick(float now)
    {
        // Each list is walked backwards so RemoveAt does not skip the next entry; a failing item
        // is removed and logged once, and the rest go on.
        for (var i = Hunts.Count - 1; i >= 0; i--)
        {
            var h = Hunts[i];
            try
            {
                if (HuntTick(h, now))
                {
                    Hunts.RemoveAt(i);
                }
            }
            catch (Exception ex)
            {
                // Hunts runs before Shells, so a shell a hunt adds this tick is seen by the shell
                // loop in the same Tick.
                Hunts.RemoveAt(i);
                Plugin.Logger.ErrorOnce("Hunter laser of throw " + h.Call.ThrowId + " failed: " + ex);
            }
        }

        for (var i = Shells.Count - 1; i >= 0; i--)
        {
            var s = Shells[i];
            try
            {
                if (!s.Launched && now >= s.LaunchAt)
                {
                    s.Launched = true;
                    // Announce the launch so the clients can draw the fall to the impact.
                    var call = s.Call;
                    var look = StrikePlan.Look(s.Call.Spec.Kind);
                    var kind = s.Call.Spec.Kind;
                    var impact = s.Impact;
                    var top = Top(s.Impact).y;
                    // The fall time sent to clients is never negative, even if this tick is
                    // already past impact.
                    var fall = Math.Max(0f, s.ImpactAt - now);
                    // Shells that leave an area behind show the area's radius; the rest
                    // show their blast.
                    var leavesArea = kind is StrikeKind.Incendiary or StrikeKind.Gas or StrikeKind.Stasis;
                    Send(call, DataTag.Shell, Wire.Shell(new ShellRecord(look, kind,
                        impact.x, impact.y, impact.z, top, fall,
                        leavesArea ? s.Call.Spec.ZoneRadius : s.Call.Spec.BlastRadius)));
                }

                if (now < s.ImpactAt)
                {
                    continue;
                }

                Impact(s, now);
                Shells.RemoveAt(i);
            }
            catch (Exception ex)
            {
                Shells.RemoveAt(i);
                // A shell that never detonates leaves its clients waiting out a fall that is
                // never announced again, so the visuals still need someone to finish them.
                var kind = s.Call.Spec.Kind;
                var leavesArea = kind is StrikeKind.Incendiary or StrikeKind.Gas or StrikeKind.Stasis;
                // Only the area kinds can have a zone pending for clients, so only they send a
                // zone end.
                if (leavesArea)
                {
                    End(s.Call, DataTag.ZoneEnd);
                }
                Plugin.Logger.ErrorOnce(s.Call.Spec.Kind + " shell of throw " + s.Call.ThrowId + " failed: " + ex);
            }
        }

        for (var i = Zones.Count - 1; i >= 0; i--)
        {
            var zone = Zones[i];
            try
            {
                if (!zone.Started)
                {
                    if (now < zone.StartsAt)
                    {
                        continue;
                    }

                    zone.Started = true;
                    // The duration counts from when the area actually starts, not from the impact.
                    zone.EndsAt = now + zone.Call.Spec.Duration;
                    zone.NextTick = now;
                    StartZone(zone, now);
                }

                if (now >= zone.EndsAt)
                {
                    Zones.RemoveAt(i);
                    End(zone.Call, DataTag.ZoneEnd);
                    continue;
                }

                // A stasis area deals no damage; it only slows, and ends with its duration.
                if (zone.Call.Spec.Kind == StrikeKind.Stasis)
                {
                    continue;
                }

                // Several ticks can run in one frame when the frame was long, so damage keeps pace
                // with Spec.Tick. A Tick of zero or below would never leave this loop.
                for (; now >= zone.NextTick; zone.NextTick += zone.Call.Spec.Tick)
                {
                    VanillaCombat.Burn(zone.Centre, zone.Call.Spec.ZoneRadius, zone.Call.Spec.TickDamage, Alive(zone.Call.Source));
                }
            }
            catch (Exception ex)
            {
                Zones.RemoveAt(i);
                End(zone.Call, DataTag.ZoneEnd);
                Plugin.Logger.ErrorOnce(zone.Call.Spec.Kind + " area of throw " + zone.Call.ThrowId + " failed: " + ex);
            }
        }

        for (var i = Runs.Count - 1; i >= 0; i--)
        {
            var run = Runs[i];
            try
            {
                if (RunTick(run, now))
                {
                    Runs.RemoveAt(i);
                }
            }
            catch (Exception ex)
            {
                Runs.RemoveAt(i);
                Plugin.Logger.ErrorOnce("Strafing run of throw " + run.Call.ThrowId + " failed: " + ex);
            }
        }

        for (var i = Beams.Count - 1; i >= 0; i--)
        {
            var b = Beams[i];
            try
            {
                if (now >= b.EndsAt)
                {
                    Beams.RemoveAt(i);
                    End(b.Call, DataTag.BeamEnd);
                    continue;
                }

                // Movement is integrated every tick -- whatever the send rate, because
                // the sends are only what the visual smooths between.
                BeamMove(b, now);
                // Same catch-up rule as areas: each elapsed Spec.Tick is one damage tick.
                for (; now >= b.NextTick; b.NextTick += b.Call.Spec.Tick)
                {
                    BeamTick(b);
                }
            }
            catch (Exception ex)
            {
                Beams.RemoveAt(i);
                End(b.Call, DataTag.BeamEnd);
                Plugin.Logger.ErrorOnce("Cutting beam of throw " + b.Call.ThrowId + " failed: " + ex);
            }
        }
    }

    /// One laser: it searches around its beacon for the largest enemy in the room, locks
    /// on, and fires a shell at it, or gives up and refunds the call.
    private static bool HuntTick(Hunt h, float now)
    {
        var spec = h.Call.Spec;
        var target = h.Target;
        // Leaving the call's room counts as losing the target, the same as dying or being
        // collected.
        if (target != null && (target.WasCollected || !target.Alive || !NativeObjects.Same(target.CourseNode, h.Call.Room)))
        {
            // A lost target is dropped and a fresh scan is due at once; giving up waits at
            // least a second so that scan gets its chance.
            h.Target = null;
            target = null;
            h.NextScan = 0f;
            // Giving up is put off by at least one second so the fresh scan has a chance.
            h.GivesUpAt = Math.Max(h.GivesUpAt, now + 1f);
        }

        if (target == null && now >= h.NextScan)
        {
            h.NextScan = now + 0.2f;
            target = h.Target = ArsenalCombat.Largest(h.Beacon, spec.Spread, h.Call.Room);
            // The first lock lasts a full second; a retarget locks for a shorter beat.
            if (target != null)
            {
                // LockUntil is zero only before the first lock. The Max means a retarget never
                // shortens a lock already running.
                h.LockUntil = Math.Max(h.LockUntil, now + (h.LockUntil <= 0 ? StrikeTiming.HunterLockSeconds : StrikeTiming.HunterRelockSeconds));
            }
        }

        if (target == null && now >= h.GivesUpAt)
        {
            SendLaser(h, LaserPhase.Abort, h.Beacon + (Vec.Up * 0.1f), h.Beacon.y, 0f, now);
            // The refund takes HunterMissCooldown as a double; what that number means is set by
            // RefundCall.
            Plugin.Session.RefundCall(h.Call.Summoner, h.Call.Definition.Key, StrikeTiming.HunterMissCooldown);
            return true;
        }

        // Lock precedes fire on the host as well as the clients.
        if (target != null && now >= h.LockUntil)
        {
            // Read now, at the moment of firing, like a cutting beam's endpoints -- never
            // the position the lock was announced with.
            var at = Ground(target.Position);
            var travel = StrikeTiming.Pace(StrikeKind.Hunter).Drop;
            SendLaser(h, LaserPhase.Fire, ForgeCore.Enemies.AimPoint(target), at.y, travel, now);
            // Damage waits for the shell to land at the marked spot.
            Shells.Add(new Shell { Call = h.Call, Impact = at, LaunchAt = now, ImpactAt = now + travel, Target = target });
            return true;
        }

        if (now < h.NextSend)
        {
            return false;
        }

        if (target != null)
        {
            SendLaser(h, LaserPhase.Lock, ForgeCore.Enemies.AimPoint(target), Ground(target.Position).y,
                Math.Max(0f, h.LockUntil - now), now);
        }
        else
        {
            // Nothing locked: the laser circles the beacon while it searches, within a
            // quarter of the search radius and at most four metres out.
            var phase = now * 2.4f;
            // The circle turns at 2.4 rad/s, about one lap per 2.6 s. A Spread of 8 gives a 2 m
            // circle, and 16 or more is capped at 4 m.
            var point = Ground(h.Beacon + (new Vector3(Mathf.Cos(phase), 0, Mathf.Sin(phase)) * Math.Min(4f, spec.Spread * 0.25f)));
            SendLaser(h, LaserPhase.Search, point + (Vec.Up * 0.1f), point.y, 0f, now);
        }

        return false;
    }

    /// Sends the laser's point, its floor, the ceiling above it and its velocity to the
    /// clients.
    private static void SendLaser(Hunt h, LaserPhase phase, Vector3 point, float floor, float left, float now)
    {
        var sinceLastSend = now - h.LastSend;
        // Velocity is the change since the last send. For example, 1 m in 0.1 s gives 10 m/s. Gaps
        // under 10 ms report zero so the division cannot blow up.
        var velocity = sinceLastSend > 0.01f ? (point - h.LastPoint) * (1f / sinceLastSend) : default;
        h.LastPoint = point;
        h.LastSend = now;
        // Sends are spaced at least 0.1 s apart. Lock, fire and abort also go through here, so
        // they reset that spacing.
        h.NextSend = now + 0.1f;
        Send(h.Call, DataTag.Laser, Wire.Laser(new LaserRecord(
            phase, point.x, point.y, point.z, floor, Top(new Vector3(point.x, floor, point.z)).y,
            velocity.x, velocity.z, left)));
    }

    private static void Impact(Shell s, float now)
    {
        var spec = s.Call.Spec;
        switch (spec.Kind)
        {
            case StrikeKind.Gas:
                PlanZone(s.Call, s.Impact, now);
                break;
            case StrikeKind.Incendiary:
                Combat.Explode(s.Impact + (Vec.Up * BlastLift), spec.BlastRadius, spec.Damage, spec.Force);
                PlanZone(s.Call, s.Impact, now);
                break;
            case StrikeKind.Stasis:
                PlanZone(s.Call, s.Impact, now);
                break;
            case StrikeKind.Hunter:
                var target = s.Target;
                // The direct hit lands only on a target still in the room or in sight of the
                // impact; the area damage follows either way.
                if (target != null && !target.WasCollected && target.Alive
                    && (NativeObjects.Same(target.CourseNode, s.Call.Room) || Level.HasSight(s.Impact, ForgeCore.Enemies.AimPoint(target))))
                {
                    // The direct hit uses the full Damage. The area damage below uses TickDamage,
                    // with the room passed as a limit.
                    Combat.ExplosionDamage(target.Damage, spec.Damage, s.Impact, Vec.Up * spec.Force);
                }
                Combat.AreaDamage(s.Impact, spec.BlastRadius, spec.TickDamage, 0.5f, spec.Force, BlastLine.Grounded, s.Call.Room);
                break;
            default:
                Combat.Explode(s.Impact + (Vec.Up * BlastLift), spec.BlastRadius, spec.Damage, spec.Force);
                break;
        }
    }

    /// Queues the area a shell leaves behind, to start after its kind's delay.
    private static void PlanZone(Call call, Vector3 centre, float now)
    {
        Zones.Add(new Zone { Call = call, Centre = centre, StartsAt = now + StrikeTiming.ZoneStartDelay(call.Spec.Kind) });
    }

    /// Sends the area once, as retained state, so clients that join late still see it.
    /// Only a stasis area carries a slow.
    private static void StartZone(Zone zone, float now)
    {
        var call = zone.Call;
        var centre = zone.Centre;
        var spec = call.Spec;
        // 1 is the factor sent for areas that do not slow.
        var slow = spec.Kind == StrikeKind.Stasis ? spec.Slow : 1f;
        State(call, DataTag.Zone, Wire.Zone(new ZoneRecord(spec.Kind, centre.x, centre.y, centre.z, spec.ZoneRadius, spec.Duration, slow)));
    }

    /// Lays a route from `from` to `enemy` around the walls into `route`; false when
    /// there is none within `maxLength`.
    private static bool TryRoute(Vector3 from, Enemies.EnemyAgent enemy, float maxLength, BeamRoute route)
    {
        route.Begin();
        if (!Level.TryRoute(from, enemy.Position, maxLength, RouteCorners, out var corners))
        {
            return false;
        }

        for (var i = 0; i < corners; i++)
        {
            // Add returns false when the route cannot take another corner, and then the whole
            // route is refused.
            if (!route.Add(RouteCorners[i].x, RouteCorners[i].y, RouteCorners[i].z))
            {
                return false;
            }
        }

        return true;
    }

    /// The nearest enemy the beam can still make its way to: tried in order, capped, and
    /// announcing the cap. The reach bears on the route itself, not on a straight line
    /// across the geometry.
    private static Enemies.EnemyAgent? PickReachable(Beam b, Vector3 here, float now)
    {
        var found = ForgeCore.Enemies.Near(here, b.Call.Spec.Spread);
        // Only the first 256 found are copied, to match the fixed buffers; the cutoff is logged
        // once.
        var count = Math.Min(found.Length, DistanceBuffer.Length);
        if (found.Length > count)
        {
            Plugin.Logger.ErrorOnce("arsenal-beam-candidates",
                "A strike beam looked at " + count + " of the " + found.Length + " enemies in reach; the rest were not considered.");
        }

        for (var i = 0; i < count; i++)
        {
            Candidates[i] = found[i];
            DistanceBuffer[i] = Vec.SqrLength(found[i].Position - here);
        }

        var reach = new BeamReach { Beam = b, Here = here, Now = now };
        // NearestReachable gets at most BeamPathBudget reach checks, so each scan runs at most six
        // route searches.
        var pick = Targeting.NearestReachable(DistanceBuffer.AsSpan(0, count), ScratchBuffer, BeamPathBudget, ref reach);
        var target = pick < 0 ? null : Candidates[pick];
        // The candidate slots are cleared so the static array holds no enemy references between
        // scans.
        Array.Clear(Candidates, 0, count);
        if (target is null)
        {
            b.Route.Begin();
        }

        return target;
    }

    /// Walks the beam's root along its route toward its target at the strike's speed,
    /// with each step's time clamped, and sends where it stands when a send is due.
    private static void BeamMove(Beam b, float now)
    {
        var spec = b.Call.Spec;
        // Steps are clamped to 0.1 s, so after a frame hitch the root moves no more than Speed ×
        // 0.1 in one step.
        var elapsed = Math.Clamp(now - b.LastStep, 0f, 0.1f);
        b.LastStep = now;

        var active = now >= b.ActiveAt;

        // Measured from where the root already is.
        var here = new Vector3(b.Route.X, b.Floor, b.Route.Z);
        var target = b.Target;
        var lost = target is not null && (target.WasCollected || !target.Alive);
        if (active && (lost || now >= b.NextScan))
        {
            b.NextScan = now + BeamScanSeconds;
            // A missing or lost target, or one the beam can no longer route to, is
            // replaced by the nearest reachable one.
            if (target is null || lost || !TryRoute(here, target, spec.Spread, b.Route))
            {
                b.Target = target = PickReachable(b, here, now);
                // A new target is sent at once, not at the next send time.
                b.NextSend = now;
            }
        }

        if (active && target is not null)
        {
            var blocker = default(BeamBlocker);
            if (b.Route.Step(spec.Speed * elapsed, ref blocker) == RouteStep.Blocked)
            {
                // Blocked: drop the target, leave it alone for a moment, and scan again
                // at once.
                b.Blocked = target;
                b.BlockedUntil = now + BeamBlockedSeconds;
                b.Target = target = null;
                b.Route.Begin();
                b.NextScan = now;
                b.NextSend = now;
            }
        }
        else
        {
            // Not walking: clear the movement so the next send does not report it.
            b.Route.Moved = 0;
        }

        if (now < b.NextSend)
        {
            return;
        }

        // The root is settled on the floor below it, and the column's top is found above
        // that floor.
        var floor = Ground(new Vector3(b.Route.X, b.Floor, b.Route.Z));
        // Route.Y is kept on the floor too, so the next route starts from the ground.
        b.Floor = floor.y;
        b.Route.Y = floor.y;
        b.Top = Top(floor);
        var moving = b.Route.Moved > 0;
        // Sends go every 0.2 s while moving and for one send after stopping, so clients see where
        // it came to rest; after that, every 0.4 s.
        b.NextSend = now + (moving || b.WasMoving
            ? BeamMoveSendSeconds
            : BeamSendSeconds);
        b.WasMoving = moving;
        // Sent as retained state, so clients that join late see the beam where it stands.
        State(b.Call, DataTag.Beam, Wire.Beam(new BeamRecord(b.Call.Generation,
            b.Top.x, b.Top.y, b.Top.z, floor.x, floor.y, floor.z, target is not null)));
    }

    /// Horizontal distance only: an enemy above or below the column's root still counts
    /// by where it stands.
    private static float Flat(Vector3 a, Vector3 b)
    {
        var x = a.x - b.x;
        var z = a.z - b.z;
        return MathF.Sqrt((x * x) + (z * z));
    }

    private static void BeamTick(Beam b)
    {
        var target = b.Target;
        if (target == null || target.WasCollected || !target.Alive)
        {
            return;
        }

        // The column stands where the beam is *now*, not where it was put down -- a
        // stationary beam and a travelling one must hurt exactly the same people -- and
        // Y is left out (see Flat).
        var at = new Vector3(b.Route.X, b.Floor, b.Route.Z);
        // For example, an enemy 1 m across and 3 m up from the root is 1 m away and within the 1.5
        // m radius.
        if (Flat(target.Position, at) > BeamHitRadius)
        {
            return;
        }

        var to = ForgeCore.Enemies.AimPoint(target);
        if (!Level.HasSight(at, to))
        {
            return;
        }

        // The hit is aimed down from the column's top toward the target.
        var rayDir = (to - b.Top).normalized;
        Combat.BulletDamage(target.Damage, b.Call.Spec.TickDamage, Alive(b.Call.Source), to, rayDir, -rayDir);
    }

    private static bool RunTick(Run run, float now)
    {
        var spec = run.Call.Spec;
        if (now < run.NextTick)
        {
            return false;
        }

        run.NextTick = now + spec.Tick;
        var from = run.Along;
        // The swept distance comes from elapsed time, not from summed ticks, so a late tick covers
        // the whole gap. Before StartsAt it stays at zero.
        var to = Math.Min(run.Length, Math.Max(0f, now - run.StartsAt) * spec.Speed);
        run.Along = to;

        var centre = run.Origin + (run.Direction * ((from + to) * 0.5f));
        var halfWidth = spec.Width * 0.5f;
        // The radius covers half the swept segment, half the width and the 4 m reach height (the
        // 16 is 4²), plus 0.5 m of slack. For example, a 2 m slice and a 3 m width give √(1 + 2.25
        // + 16) + 0.5 ≈ 4.9 m.
        var half = MathF.Sqrt(((to - from) * (to - from) * 0.25f) + (halfWidth * halfWidth) + 16f) + 0.5f;
        var source = Alive(run.Call.Source);
        foreach (var enemy in ForgeCore.Enemies.Near(centre, half))
        {
            if (enemy == null || !enemy.Alive)
            {
                continue;
            }

            var offset = enemy.Position - run.Origin;
            var along = Vec.Dot(offset, run.Direction);
            // The slice runs from from up to, but not including, to. The last slice also takes in
            // the end point, so an enemy right at Length is not missed.
            if (along < from || (along >= to && to < run.Length) || along > run.Length)
            {
                continue;
            }

            // This is the 2D cross product with the unit direction, which is the sideways distance
            // from the run's line.
            if (MathF.Abs((run.Direction.z * offset.x) - (run.Direction.x * offset.z)) > halfWidth
                || MathF.Abs(offset.y) > RunReachHeight)
            {
                continue;
            }

            var aimPoint = ForgeCore.Enemies.AimPoint(enemy);
            // Hit keeps each enemy to one hit per run, even when it stands on the line between two
            // slices.
            if (Level.HasSight(run.Origin + (run.Direction * along), aimPoint) && run.Hit.Add(enemy.GetInstanceID()))
            {
                Combat.BulletDamage(enemy.Damage, spec.Damage, source, aimPoint, Vec.Down, Vec.Up);
            }
        }

        // The run ends on the tick its sweep reaches Length.
        return to >= run.Length;
    }

    private static Player.PlayerAgent? Alive(Player.PlayerAgent player)
    {
        // A collected source is given as null, so damage is dealt without an owner.
        return player != null && !player.WasCollected ? player : null;
    }

    private static void Send(Call call, DataTag tag, byte[] data)
    {
        OrdnanceApi.SendData(StrikePayload.Type, call.Summoner, call.ThrowId, (byte)tag, data);
    }

    private static void State(Call call, DataTag tag, byte[] data)
    {
        if (!OrdnanceApi.SendState(StrikePayload.Type, call.Summoner, call.ThrowId, (byte)tag, data))
        {
            // Throwing lets the caller's catch remove the effect and send its end, so no client
            // keeps a state the host could not retain.
            throw new InvalidOperationException("The host could not retain " + tag + " state for late joiners; effect cancelled.");
        }
    }

    private static void End(Call call, DataTag tag)
    {
        // A beam end carries the generation so clients can match it to the right beam; other ends
        // carry no payload.
        Send(call, tag, tag == DataTag.BeamEnd ? call.Generation.ToByteArray() : []);
        OrdnanceApi.ClearState(StrikePayload.Type, call.Summoner, call.ThrowId);
    }

    internal static Vector3 Ground(Vector3 point)
    {
        var probe = Level.LiftUnderRoof(point, 3f, 0.1f);
        RaycastHit floor = default;
        // The floor is searched from up to 3 m above, under any roof, for 9 m below the start.
        // With no floor found, the point is kept.
        return Level.FloorBelow(point + (Vec.Up * probe), probe + 9f, ref floor) ? floor.point : point;
    }

    /// The top of a column over a point: just past the ceiling above it, or thirty metres
    /// up when no ceiling is found within forty.
    internal static Vector3 Top(Vector3 impact)
    {
        if (!Physics.Raycast(impact + (Vec.Up * 0.5f), Vec.Up, out var ceiling, 40f, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
        {
            return impact + (Vec.Up * 30f);
        }

        // The top is set 3 m past the ceiling hit. A ray starting 0.5 m up cannot find a ceiling
        // lower than that.
        return new Vector3(impact.x, ceiling.point.y + 3f, impact.z);
    }

    /// Drops every pending call and starts a new generation.
    internal static void Clear()
    {
        _generation = Guid.NewGuid();
        Shells.Clear();
        Zones.Clear();
        Beams.Clear();
        Runs.Clear();
        Hunts.Clear();
        Facing.Clear();
    }

}
