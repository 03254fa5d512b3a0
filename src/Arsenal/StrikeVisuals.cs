using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The strikes as every peer sees them, the host included: it reads the records <see cref="Strikes"/> sends
/// and draws the danger marks, the falling shells, the areas, the strafing runs, the cutting beams and the
/// hunter's laser. It decides nothing; whatever the records say is shown.
/// </summary>
internal static class StrikeVisuals
{
    /// <summary>How far apart the hits of a strafing run are drawn along its lane.</summary>
    private const float RunHitSpacing = 2f;
    /// <summary>How often a cutting beam leaves a burn mark while it cuts.</summary>
    private const float BeamMarkSeconds = 0.25f;
    /// <summary>How fast the drawn beam chases the position the host last sent.</summary>
    private const float BeamFollow = 8f;
    /// <summary>A laser with no fresh record for this long is taken down.</summary>
    private const float LaserQuietSeconds = 1f;
    /// <summary>An area fades out over this long once it ends, the same fade its cloud draws.</summary>
    private const float AreaFadeSeconds = 1.5f;

    private static readonly Dictionary<(ulong, uint), StrikeEffects.Danger> Dangers = [];
    private static readonly Dictionary<(ulong, uint), CallLook> Calls = [];
    private static readonly List<Fall> Falls = [];
    private static readonly Dictionary<(ulong, uint), Area> Areas = [];
    private static readonly List<Run> Runs = [];
    private static readonly Dictionary<(ulong, uint), Column> Columns = [];
    private static readonly Dictionary<(ulong, uint), Marking> Lasers = [];
    private static readonly List<(float At, string Cue, Vector3 Where)> Later = [];
    /// <summary>
    /// Beam calls presented on this peer. Their beams open with the charge and its sound; a beam only
    /// replayed to this peer (a late join) opens silently where it stands.
    /// </summary>
    private static readonly HashSet<(ulong, uint)> Admitted = [];

    /// <summary>What the shells of one call share: the way they come in, and the cluster's one-time looks.</summary>
    private sealed class CallLook
    {
        internal Vector3 Ahead = new(0, 0, 1);
        internal Vector3 Centre;
        internal bool HasCentre, Split, Centred;
    }

    private sealed class Fall
    {
        internal (ulong, uint) Call;
        internal ShellRecord Record;
        internal Vector3 From, To;
        internal float DropsAt, Lands;
        internal bool Dropping;
        internal int Trail = -1;
        internal GameObject? Look;
    }

    private sealed class Area
    {
        internal StrikeKind Kind;
        internal Vector3 Centre;
        internal float Radius;
        internal StrikeEffects.Cloud Cloud = null!;
        internal GameObject Owner = null!;
        internal float NextBeat;
        internal bool Open;
    }

    private sealed class Run
    {
        internal Vector3 Origin, Ahead;
        internal float Length, Speed, HalfWidth, StartsAt;
        internal int Hits;
        internal bool Started;
    }

    private sealed class Column
    {
        internal Guid Generation;
        internal StrikeEffects.Beam? Look;
        internal GameObject Owner = null!;
        internal int Key;
        internal Vector3 Top, Root, ShownTop, ShownRoot;
        internal float LastDraw, NextMark;
        internal bool Cutting, Open;
    }

    private sealed class Marking
    {
        internal TargetLaser? Look;
        internal float Ends, LockEnds;
        internal bool Locked;
    }

    /// <summary>A built level starts with nothing of the last one left on screen.</summary>
    internal static void BeginLevel() => Clear();

    /// <summary>A beam call seen here: its beam opens with its charge.</summary>
    internal static void AdmitBeam(OrdnancePresentation presentation)
    {
        if (presentation.Parameters is StrikeSpec { Kind: StrikeKind.Beam })
            Admitted.Add((presentation.SummonerLookup, presentation.ThrowId));
    }

    /// <summary>
    /// A checkpoint reload: the host keeps no strike past it and sends no beam end, so every open beam is
    /// closed here, and no call is counted as seen any more.
    /// </summary>
    internal static void CloseReplay()
    {
        foreach (var column in Columns.Values) Close(column, true);
        Columns.Clear();
        Admitted.Clear();
    }

    internal static void Clear()
    {
        foreach (var danger in Dangers.Values) danger.Release();
        Dangers.Clear();
        Calls.Clear();
        foreach (var fall in Falls) Retire(fall);
        Falls.Clear();
        foreach (var area in Areas.Values) Retire(area);
        Areas.Clear();
        Runs.Clear();
        foreach (var column in Columns.Values) Close(column, false);
        Columns.Clear();
        foreach (var laser in Lasers.Values) laser.Look?.Release();
        Lasers.Clear();
        Later.Clear();
        Admitted.Clear();
        StrikeBursts.Clear();
        StasisSlow.Clear();
    }

    /// <summary>One strike record from the host. A record that does not read is dropped.</summary>
    internal static void Receive(OrdnancePayloadData data)
    {
        var call = (data.SummonerLookup, data.ThrowId);
        var now = Time.time;
        var read = true;
        switch ((DataTag)data.Tag)
        {
            case DataTag.Danger:
                if (read = Wire.TryDanger(data.Data, out var danger)) ShowDanger(call, danger, now);
                break;
            case DataTag.Shell:
                if (read = Wire.TryShell(data.Data, out var shell)) Launch(call, shell, now);
                break;
            case DataTag.Zone:
                if (read = Wire.TryZone(data.Data, out var zone)) OpenArea(call, zone, !data.Replayed, now);
                break;
            case DataTag.ZoneEnd:
                CloseArea(call, now);
                break;
            case DataTag.Strafe:
                if (read = Wire.TryStrafe(data.Data, out var strafe)) Strafe(strafe, now);
                break;
            case DataTag.Beam:
                if (read = Wire.TryBeam(data.Data, out var beam))
                    MoveBeam(call, beam, !data.Replayed && Admitted.Contains(call), now);
                break;
            case DataTag.BeamEnd:
                // A beam end carries the generation of the beam it ends.
                if (read = data.Data.Length == 16) EndBeam(call, new Guid(data.Data));
                break;
            case DataTag.Laser:
                if (read = Wire.TryLaser(data.Data, out var laser)) Aim(call, laser, now);
                break;
        }
        if (!read) Plugin.Logger.ErrorOnce("A strike record (tag " + data.Tag + ") did not read and was dropped.");
    }

    internal static void Tick(float now)
    {
        StrikeBursts.Tick(now);
        StasisSlow.Tick(now);

        foreach (var (call, danger) in Dangers)
            if (!danger.Tick(now)) Ended.Add(call);
        foreach (var call in Ended) Dangers.Remove(call);
        Ended.Clear();

        for (var i = Falls.Count - 1; i >= 0; i--)
        {
            var fall = Falls[i];
            if (now >= fall.Lands)
            {
                Falls.RemoveAt(i);
                Land(fall, now);
            }
            else if (now >= fall.DropsAt) Drop(fall, now);
        }

        foreach (var (call, area) in Areas)
        {
            area.Cloud.Tick(now);
            if (now >= area.Cloud.Ends) { Retire(area); Ended.Add(call); continue; }
            if (area.Open && area.Kind == StrikeKind.Stasis && now >= area.NextBeat)
            {
                area.NextBeat = now + StrikeTiming.StasisBeatSeconds;
                StrikeBursts.StasisBeat(area.Centre, area.Radius, now);
            }
        }
        foreach (var call in Ended)
        {
            Areas.Remove(call);
            StasisSlow.Remove(call.Item1, call.Item2);
        }
        Ended.Clear();

        for (var i = Runs.Count - 1; i >= 0; i--)
            if (Sweep(Runs[i], now)) Runs.RemoveAt(i);

        foreach (var column in Columns.Values) Draw(column, now);

        foreach (var (call, laser) in Lasers)
        {
            if (now >= laser.Ends) { laser.Look?.Release(); Ended.Add(call); continue; }
            if (laser.Look is null) continue;
            if (laser.Locked)
                laser.Look.Lock = 1f - Mathf.Clamp01((laser.LockEnds - now) / StrikeTiming.HunterLockSeconds);
            laser.Look.Draw(now);
        }
        foreach (var call in Ended) Lasers.Remove(call);
        Ended.Clear();

        for (var i = Later.Count - 1; i >= 0; i--)
        {
            if (now < Later[i].At) continue;
            ArsenalAudio.PlayAt(Later[i].Cue, Later[i].Where);
            Later.RemoveAt(i);
        }
    }

    private static readonly List<(ulong, uint)> Ended = [];

    private static CallLook Look((ulong, uint) call)
    {
        if (!Calls.TryGetValue(call, out var look)) Calls[call] = look = new CallLook();
        return look;
    }

    // --- Danger ---------------------------------------------------------------------------------------

    private static void ShowDanger((ulong, uint) call, in DangerRecord r, float now)
    {
        if (Dangers.Remove(call, out var old)) old.Release();
        if (StrikeEffects.PlaceDanger(r, now) is { } danger) Dangers[call] = danger;
        // The shells of this call come in from behind the facing the danger was laid along.
        var look = Look(call);
        look.Ahead = new Vector3(r.DirX, 0f, r.DirZ);
        look.Centre = new Vector3(r.X, r.Y, r.Z);
        look.HasCentre = true;
    }

    // --- Shells ---------------------------------------------------------------------------------------

    private static void Launch((ulong, uint) call, in ShellRecord r, float now)
    {
        var to = new Vector3(r.X, r.Y, r.Z);
        var height = Math.Max(0f, r.Top - r.Y);
        var from = to + Vec.Up * height;
        // A slanting shell comes in from behind the call's facing.
        if (StrikeTiming.Slants(r.Kind)) from -= Look(call).Ahead * (height * StrikeTiming.ApproachSlant);
        // The record's fall is the warning and the drop together; the shell is seen only in the drop.
        var drop = Math.Min(StrikeTiming.Pace(r.Kind).Drop, r.Fall);
        Falls.Add(new Fall { Call = call, Record = r, From = from, To = to, DropsAt = now + r.Fall - drop, Lands = now + r.Fall });
        StrikeBursts.Warn(r.Kind, to, from, r.Blast, r.Fall, now);
        // The whistle peaks at the impact.
        ArsenalAudio.PlayAt(ArsenalAudio.Cue.Incoming, to, StrikeTiming.WhistleStart(r.Fall));
    }

    /// <summary>The shell in the air: its trail and model moved along the eased fall.</summary>
    private static void Drop(Fall fall, float now)
    {
        var heading = (fall.To - fall.From).normalized;
        if (!fall.Dropping)
        {
            fall.Dropping = true;
            fall.Trail = StrikeBursts.BeginTrail(fall.Record.Look, fall.Record.Kind, fall.From, now);
            fall.Look = ArsenalArt.Look(fall.Record.Look)?.Spawn(fall.From, ArsenalArt.NoseAlong(heading));
            var look = Look(fall.Call);
            // A cluster's container opens once per call, where its first bomblet starts to fall.
            if (fall.Record.Kind == StrikeKind.Cluster && !look.Split)
            {
                look.Split = true;
                StrikeBursts.ClusterBurst(fall.From, now);
                ArsenalAudio.PlayAt(ArsenalAudio.Cue.ClusterSplit, fall.From);
            }
        }
        var progress = Mathf.Clamp01((now - fall.DropsAt) / Math.Max(fall.Lands - fall.DropsAt, 0.001f));
        var at = Vector3.Lerp(fall.From, fall.To, StrikeTiming.FallCurve(progress));
        StrikeBursts.MoveTrail(fall.Trail, at, heading, progress, now);
        if (fall.Look != null && !fall.Look.WasCollected) fall.Look.transform.position = at;
    }

    private static void Land(Fall fall, float now)
    {
        Retire(fall);
        var r = fall.Record;
        var at = fall.To;
        StrikeBursts.ImpactColumn(at, fall.From, r.Blast, now);
        switch (r.Kind)
        {
            case StrikeKind.Gas:
                StrikeBursts.GasBurst(at, r.Blast, now);
                ArsenalAudio.PlayAt(ArsenalAudio.Cue.GasRelease, at);
                break;
            case StrikeKind.Stasis:
                // The field's own pulse comes with its area.
                StrikeBursts.StasisBeat(at, r.Blast, now);
                break;
            case StrikeKind.Precision or StrikeKind.Hunter:
                StrikeBursts.Blast(r.Kind, at, r.Blast, now);
                ArsenalAudio.PlayAt(ArsenalAudio.Cue.BigBoom, at);
                Later.Add((now + StrikeTiming.DebrisDelay, ArsenalAudio.Cue.Debris, at));
                break;
            case StrikeKind.Incendiary:
                StrikeBursts.Blast(r.Kind, at, r.Blast, now);
                ArsenalAudio.PlayAt(ArsenalAudio.Cue.SmallBoom, at);
                Later.Add((now + StrikeTiming.IgniteDelay, ArsenalAudio.Cue.FireIgnite, at));
                break;
            case StrikeKind.Cluster:
                StrikeBursts.Blast(r.Kind, at, r.Blast, now);
                ArsenalAudio.PlayAt(ArsenalAudio.Cue.SmallBoom, at);
                var look = Look(fall.Call);
                // The cluster's centre is marked once, with its first bomblet down.
                if (!look.Centred)
                {
                    look.Centred = true;
                    StrikeBursts.ClusterCentre(look.HasCentre ? look.Centre : at, r.Blast, now);
                }
                break;
            default:
                StrikeBursts.Blast(r.Kind, at, r.Blast, now);
                ArsenalAudio.PlayAt(ArsenalAudio.Cue.SmallBoom, at);
                break;
        }
    }

    private static void Retire(Fall fall)
    {
        StrikeBursts.EndTrail(fall.Trail);
        fall.Trail = -1;
        if (fall.Look != null && !fall.Look.WasCollected) UnityEngine.Object.Destroy(fall.Look);
        fall.Look = null;
    }

    // --- Areas ----------------------------------------------------------------------------------------

    private static void OpenArea((ulong, uint) call, in ZoneRecord r, bool live, float now)
    {
        // An area is sent once; a second copy of it changes nothing.
        if (Areas.ContainsKey(call)) return;
        var centre = new Vector3(r.X, r.Y, r.Z);
        var owner = new GameObject("ForgeOrdnance.Arsenal.StrikeArea");
        owner.transform.position = centre;
        var area = new Area
        {
            Kind = r.Kind, Centre = centre, Radius = r.Radius, Owner = owner, Open = true,
            NextBeat = now + StrikeTiming.StasisBeatSeconds,
            Cloud = StrikeEffects.CreateCloud(r.Kind, centre, r.Radius, StrikeFx.WarnColour(r.Kind), now, now + r.Seconds),
        };
        Areas[call] = area;
        // The area's own effect: the gas cloud, the fire or the stasis field over the ground.
        ArsenalFxSlots.FieldOf(r.Kind, centre, r.Radius);
        var loop = r.Kind switch
        {
            StrikeKind.Gas => ArsenalAudio.Cue.GasLoop,
            StrikeKind.Stasis => ArsenalAudio.Cue.StasisLoop,
            _ => ArsenalAudio.Cue.FireLoop,
        };
        ArsenalAudio.Loop(loop, owner, () => area.Open);
        if (r.Kind != StrikeKind.Stasis) return;
        StasisSlow.Add(call.Item1, call.Item2, centre, r.Radius, r.Slow, r.Seconds);
        // A field replayed to a late joiner is already up; it does not rise again.
        if (!live) return;
        StrikeBursts.StasisPulse(centre, r.Radius, now);
        ArsenalAudio.PlayAt(ArsenalAudio.Cue.StasisPulse, centre);
    }

    /// <summary>The host ended the area: its slow lifts now, and its cloud fades out.</summary>
    private static void CloseArea((ulong, uint) call, float now)
    {
        StasisSlow.Remove(call.Item1, call.Item2);
        if (!Areas.TryGetValue(call, out var area) || !area.Open) return;
        area.Open = false;
        area.Cloud.Ends = Math.Min(area.Cloud.Ends, now + AreaFadeSeconds);
    }

    private static void Retire(Area area)
    {
        area.Open = false;
        area.Cloud.Release();
        if (area.Owner != null && !area.Owner.WasCollected) UnityEngine.Object.Destroy(area.Owner);
    }

    // --- Strafing runs --------------------------------------------------------------------------------

    private static void Strafe(in StrafeRecord r, float now)
    {
        Runs.Add(new Run
        {
            Origin = new Vector3(r.X, r.Y, r.Z), Ahead = new Vector3(r.DirX, 0f, r.DirZ),
            Length = r.Length, Speed = r.Speed, HalfWidth = r.HalfWidth, StartsAt = now + r.Lead,
        });
    }

    /// <summary>Draws the hits the run has swept past by now; true once it has swept its whole lane.</summary>
    private static bool Sweep(Run run, float now)
    {
        if (now < run.StartsAt) return false;
        if (!run.Started)
        {
            run.Started = true;
            ArsenalAudio.PlayAt(ArsenalAudio.Cue.StrafeLine, run.Origin);
        }
        var swept = Math.Min(run.Length, (now - run.StartsAt) * run.Speed);
        var right = new Vector3(run.Ahead.z, 0f, -run.Ahead.x);
        var colour = StrikeFx.WarnColour(StrikeKind.Strafe);
        // The hits fall every RunHitSpacing metres, alternating either side of the lane's middle.
        for (float along; (along = (run.Hits + 0.5f) * RunHitSpacing) <= swept; run.Hits++)
        {
            var side = (run.Hits % 2 == 0 ? 0.5f : -0.5f) * run.HalfWidth;
            var at = Strikes.Ground(run.Origin + run.Ahead * along + right * side);
            StrikeBursts.RunHit(at, run.Ahead, colour, now);
            if (run.Hits % 3 == 0) ArsenalAudio.PlayAt(ArsenalAudio.Cue.StrafeImpact, at);
        }
        return swept >= run.Length;
    }

    // --- Cutting beams --------------------------------------------------------------------------------

    private static void MoveBeam((ulong, uint) call, in BeamRecord r, bool live, float now)
    {
        var top = new Vector3(r.OX, r.OY, r.OZ);
        var root = new Vector3(r.TX, r.TY, r.TZ);
        // A beam of another generation is a new beam; the old one closes first.
        if (Columns.TryGetValue(call, out var column) && column.Generation != r.Generation)
        {
            Close(column, false);
            Columns.Remove(call);
            column = null;
        }
        if (column is null)
        {
            var owner = new GameObject("ForgeOrdnance.Arsenal.StrikeBeam");
            owner.transform.position = root;
            column = new Column
            {
                Generation = r.Generation, Look = StrikeEffects.CreateBeam(StrikeEffects.BeamColour, now),
                Owner = owner, Key = ForgeVisual.Fx.NewKey(), ShownTop = top, ShownRoot = root, LastDraw = now, Open = true,
            };
            Columns[call] = column;
            var open = column;
            ArsenalAudio.Loop(ArsenalAudio.Cue.BeamLoop, owner, () => open.Open);
            if (live)
            {
                StrikeBursts.BeamCharge(root, now);
                ArsenalAudio.PlayAt(ArsenalAudio.Cue.BeamStart, root);
            }
        }
        column.Top = top;
        column.Root = root;
        if (r.HasTarget && !column.Cutting && live) ArsenalAudio.PlayAt(ArsenalAudio.Cue.BeamCutting, root);
        column.Cutting = r.HasTarget;
    }

    private static void EndBeam((ulong, uint) call, Guid generation)
    {
        // An end from another generation belongs to a beam that is no longer here.
        if (!Columns.TryGetValue(call, out var column) || column.Generation != generation) return;
        Columns.Remove(call);
        Close(column, true);
    }

    /// <summary>The beam chases where the host last put it, with a burn mark now and then while it cuts.</summary>
    private static void Draw(Column column, float now)
    {
        var dt = Mathf.Clamp(now - column.LastDraw, 0f, 0.1f);
        column.LastDraw = now;
        var follow = Math.Min(1f, dt * BeamFollow);
        column.ShownTop += (column.Top - column.ShownTop) * follow;
        column.ShownRoot += (column.Root - column.ShownRoot) * follow;
        column.Look?.Show(column.ShownTop, column.ShownRoot, now);
        ArsenalFxSlots.LineBeam(column.Key, column.ShownTop, column.ShownRoot);
        if (column.Owner != null && !column.Owner.WasCollected) column.Owner.transform.position = column.ShownRoot;
        if (!column.Cutting || now < column.NextMark) return;
        column.NextMark = now + BeamMarkSeconds;
        StrikeBursts.BeamMark(column.ShownRoot, StrikeEffects.BeamColour, now);
    }

    private static void Close(Column column, bool heard)
    {
        column.Open = false;
        column.Look?.Release();
        if (heard) ArsenalAudio.PlayAt(ArsenalAudio.Cue.BeamEnd, column.ShownRoot);
        if (column.Owner != null && !column.Owner.WasCollected) UnityEngine.Object.Destroy(column.Owner);
    }

    // --- Hunter laser ---------------------------------------------------------------------------------

    private static void Aim((ulong, uint) call, in LaserRecord r, float now)
    {
        if (!Lasers.TryGetValue(call, out var laser))
            Lasers[call] = laser = new Marking { Look = StrikeEffects.CreateLaser() };
        var point = new Vector3(r.X, r.Y, r.Z);
        laser.Look?.Aim(r.Top, point, r.Floor, new Vector3(r.VelocityX, 0f, r.VelocityZ));
        laser.Ends = now + LaserQuietSeconds;
        switch (r.Phase)
        {
            case LaserPhase.Search:
                laser.Locked = false;
                if (laser.Look is not null) laser.Look.Lock = 0f;
                break;
            case LaserPhase.Lock:
                // The charge is started so that it peaks as the lock closes.
                if (!laser.Locked) ArsenalAudio.PlayAt(ArsenalAudio.Cue.HunterLock, point, StrikeTiming.ChargeStart(r.Left));
                laser.Locked = true;
                laser.LockEnds = now + r.Left;
                break;
            case LaserPhase.Fire:
                // The marking holds on the body until the shell it called lands.
                laser.Locked = true;
                laser.LockEnds = now;
                laser.Ends = now + r.Left;
                laser.Look?.Flare();
                break;
            case LaserPhase.Abort:
                laser.Ends = now;
                StrikeBursts.NoTarget(new Vector3(r.X, r.Floor, r.Z), now);
                break;
        }
    }
}
