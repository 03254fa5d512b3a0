/*
 * Keeps every exosuit unit in the level, keyed by thrower lookup and throw id, and runs the
 * host-authoritative flow around them. The host builds units from ordnance executions and decides
 * pilot requests and rocket launches through FrameRules. It then pushes each changed record as a
 * state message through Send. Clients build units from presentations or incoming states, and they
 * accept only states stamped with the current master's lookup. Tick runs the host rules, shield
 * regeneration, pilot watching and throttled resends, then visuals and the other suit subsystems.
 * Level cleanup and checkpoint reload tear the units down, and Republish resends every suit
 * afterwards.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnance.Frames;

/// <summary>The suits a session contains.</summary>
internal static class FrameWorld
{
    /// <summary>
    /// Ticks iterate this list in order. It is kept in step with ById: GetOrCreate, Remove,
    /// LevelCleanup and CheckpointReloaded add or drop a unit in both together.
    /// </summary>
    static readonly List<FrameUnit> Units = new();

    /// <summary>
    /// Key is (thrower lookup, throw id), the same pair every message carries to name its suit.
    /// </summary>
    static readonly Dictionary<(ulong, uint), FrameUnit> ById = new();

    /// <summary>A host's state can reach a client before the drop it belongs to; the drop's arrival adopts it.</summary>
    static readonly Dictionary<(ulong, uint), FrameStateMessage> Pending = new();
    /// <summary>
    /// Set between LevelEntered and LevelCleanup, so AuthorityChanged does nothing outside a level.
    /// </summary>
    static bool _inLevel;
    /// <summary>
    /// Highest sequence this side has sent or accepted during the level. Checkpoint reload passes
    /// it to FrameCheckpoint.Restore, and LevelCleanup resets it to 0.
    /// </summary>
    static uint _sequenceFloor;

    /// <summary>State marked dirty goes out at most this often.</summary>
    private const float DamageSendInterval = 0.2f;
    /// <summary>
    /// Models this player can build, keyed by FrameSpecKey.Of. A client resolves an incoming
    /// state's Spec here, so a model missing here is not shown. Cleanup leaves this dictionary
    /// intact.
    /// </summary>
    private static readonly Dictionary<ulong, FrameSpec> Specs = new();
    /// <summary>
    /// Reused by ShelterFor(target, s) so each query does not allocate. Every call overwrites it.
    /// </summary>
    private static readonly List<(FrameUnit, Vector3)> Scratch = new();

    internal static IReadOnlyList<FrameUnit> All => Units;
    internal static bool HasSpecs => Specs.Count > 0;

    /// <summary>
    /// A later spec with the same key replaces the earlier one.
    /// </summary>
    internal static void Known(FrameSpec spec) => Specs[FrameSpecKey.Of(spec)] = spec;

    /// <summary>
    /// Returns null when the key is not in the content set; otherwise returns the definition's name
    /// in upper case.
    /// </summary>
    internal static string DefinitionName(uint key) =>
        OrdnanceContent.Set.TryGet(key, out OrdnanceDefinition def) ? OrdnanceContent.Name(def).ToUpperInvariant() : null;

    internal static FrameSpec AnySpec
    {
        // Returns whichever value the dictionary enumerates first, or null when no spec is known.
        get { foreach (FrameSpec spec in Specs.Values) return spec; return null; }
    }

    /// <summary>
    /// Scaled game time in seconds. StateEndsAt, NextSend and NextRepel are all compared against
    /// it.
    /// </summary>
    static float Now => Time.time;

    // -------- creation and arrival --------

    internal static void HostArrive(OrdnanceExecution execution)
    {
        // Must be read before GetOrCreate, which adds the key. The overrides below apply only on
        // first arrival, so a repeated HostArrive for the same throw does not reset armor or
        // ammunition.
        bool fresh = !ById.ContainsKey((execution.SummonerLookup, execution.ThrowId));
        // The execution's parameters must be a FrameSpec; otherwise the cast throws.
        FrameUnit unit = GetOrCreate(execution.SummonerLookup, execution.ThrowId, (FrameSpec)execution.Parameters);
        FrameRecord r = unit.Record;
        r.DefinitionKey = execution.Definition.Key;

        if (fresh)
        {
            // Overrides arrive as doubles; magazine and reserve are truncated by the int cast, so
            // 30.9 becomes 30.
            if (execution.Overrides.TryGetValue("Armor", out double armor)) r.Armor = (float)armor;
            if (execution.Overrides.TryGetValue("Magazine", out double mag)) r.Magazine = (int)mag;
            if (execution.Overrides.TryGetValue("Reserve", out double res)) r.Reserve = (int)res;
        }

        // Arriving: an inert shell that has not started yet (Normal); already standing at once (Direct).
        Land(r, execution.Arrival);
        // Place runs after Land, so position and facing from the execution's rotation are set once
        // the state is known.
        FrameRules.Place(r, execution.Position.x, execution.Position.y, execution.Position.z,
            execution.Rotation.eulerAngles.y);

        // Publishes the new record at once and starts the 0.2 s throttle window for later dirty
        // updates.
        Send(unit, FrameEjection.None);
    }

    /// <summary>Arriving on the ground in `Normal', or already stood at once in `Direct'.</summary>
    private static void Land(FrameRecord r, OrdnanceArrivalMode arrival)
    {
        // Direct gives Idle, ending now; Normal gives Arriving, ending FrameVisual.ArriveSeconds
        // later.
        r.State = arrival == OrdnanceArrivalMode.Direct ? FrameState.Idle : FrameState.Arriving;
        r.StateEndsAt = arrival == OrdnanceArrivalMode.Direct ? Now : Now + FrameVisual.ArriveSeconds;
    }

    internal static void Arrived(OrdnancePresentation p)
    {
        // Returns the unit HostArrive or an earlier state already made, if any; only a new key
        // takes this presentation's spec.
        FrameUnit unit = GetOrCreate(p.SummonerLookup, p.ThrowId, (FrameSpec)p.Parameters);
        FrameRecord r = unit.Record;
        r.DefinitionKey = p.Definition.Key;

        // A client that has not yet heard of this drop knows only where it is and which model it uses. Starting
        // now, before the host's state arrives, lets the suit walk and its cannon spool while the host confirms
        // what is really happening; the state then adopts it in whichever phase it says. A host does not do this:
        // it is the authority and lands from HostArrive.
        if (!Session.IsHost && r.Sequence == 0)
        {
            Land(r, p.Arrival);
            r.X = p.Position.x;
            r.Y = p.Position.y;
            r.Z = p.Position.z;
            r.Yaw = p.Rotation.eulerAngles.y;
        }

        // A held state is removed in every case but applied only if its authority is still the
        // current master. A state held under a previous master is dropped.
        if (Pending.Remove((p.SummonerLookup, p.ThrowId), out FrameStateMessage held) && held.Authority == SNet.Master?.Lookup)
            held.ApplyTo(r, Now);

        // Built once per unit. The flag is true when the record is past Arriving.
        unit.Visual ??= FrameVisual.Create(unit, r.State != FrameState.Arriving);
    }

    // -------- creation and authority --------

    static FrameUnit GetOrCreate(ulong thrower, uint throwId, FrameSpec spec)
    {
        // For a known key, the spec argument is ignored.
        if (ById.TryGetValue((thrower, throwId), out FrameUnit unit)) return unit;
        unit = new FrameUnit(new FrameRecord(thrower, throwId, spec));
        ById.Add((thrower, throwId), unit);
        Units.Add(unit);
        return unit;
    }

    static void Send(FrameUnit unit, FrameEjection ejection)
    {
        FrameRecord r = unit.Record;
        float now = Now;
        // Send runs these steps in order: it raises the floor, clears Dirty, remembers the shield
        // flag HostTick compares against, and schedules the next throttled send.
        _sequenceFloor = Math.Max(_sequenceFloor, r.Sequence);
        unit.Dirty = false;
        unit.SentShieldUp = r.ShieldUp;
        unit.NextSend = now + DamageSendInterval;
        // Stamped before serializing, so the message carries this player's lookup; clients drop
        // any state whose authority is not the master.
        r.Authority = SNet.LocalPlayer.Lookup;
        FrameStateMessage state = FrameStateMessage.From(r, now, ejection);
        // When SendState does not take the state, RetainPending makes HostTick resend at the next
        // interval.
        unit.RetainPending = !OrdnanceApi.SendState(FramesPayload.Type, r.Thrower, r.ThrowId,
            FrameMessages.StateTag, NetBody.Of(ref state));

        // The host's own pilot is told of an ejection directly.
        if (ejection != FrameEjection.None && LocalPilot.Unit == unit) LocalPilot.Ejected(ejection);
    }

    /// <summary>
    /// Rebuilds a stored state payload from the unit's current record. The data comes back
    /// unchanged for another tag, an unknown suit or unreadable bytes.
    /// </summary>
    internal static byte[] RefreshState(ulong thrower, uint throwId, byte tag, byte[] data)
    {
        if (tag != FrameMessages.StateTag || !ById.TryGetValue((thrower, throwId), out FrameUnit unit)) return data;
        if (!NetBody.TryRead(data, out FrameStateMessage state)) return data;
        FrameStateMessage refreshed = FrameStateMessage.From(unit.Record, Now, FrameEjection.None);
        // The sequence of the stored message is kept rather than the record's.
        refreshed.Sequence = state.Sequence;
        return NetBody.Of(ref refreshed);
    }

    // -------- clients --------

    internal static void OnData(OrdnancePayloadData data)
    {
        // Unknown tags are logged once and ignored.
        if (data.Tag != FrameMessages.StateTag) { Plugin.Logger.ErrorOnce("frames-data-tag", $"A suit message came with the tag {data.Tag}, which this version does not know."); return; }
        // The host owns the state, so it ignores incoming copies.
        if (Session.IsHost) return;
        if (!NetBody.TryRead(data.Data, out FrameStateMessage state))
        { Plugin.Logger.ErrorOnce($"Exosuit state of {data.Data.Length} bytes does not match this version; update Forge Ordnance Frames."); return; }

        // With no master, or a state from anyone else, nothing is applied.
        if (SNet.Master == null || state.Authority != SNet.Master.Lookup) return;

        // A live state for a drop this client has not heard of yet waits for that drop while the suit is arriving.
        if (!ById.TryGetValue((data.SummonerLookup, data.ThrowId), out FrameUnit unit))
        {
            // A live Arriving state for an unknown drop replaces any state already held for that
            // key; Arrived applies it later.
            if (!data.Replayed && state.State == (byte)FrameState.Arriving)
            { Pending[(data.SummonerLookup, data.ThrowId)] = state; return; }

            // A live message about an unknown suit that is already destroyed shows nothing.
            if (!data.Replayed && state.State == (byte)FrameState.Destroyed) return;

            // Replayed states and live ones past Arriving build the unit here, provided the model
            // is known.
            if (!Specs.TryGetValue(state.Spec, out FrameSpec spec))
            { Plugin.Logger.ErrorOnce($"Exosuit {data.ThrowId} uses a model this player's definitions do not have; it is not shown."); return; }

            unit = GetOrCreate(data.SummonerLookup, data.ThrowId, spec);
        }

        // Captured before ApplyTo, which may change the pilot, so an ejection from this client's
        // seat is still recognised.
        bool wasMine = unit.Record.Pilot == SNet.LocalPlayer.Lookup && unit.Record.HasPilot;
        // When ApplyTo returns false, the floor, the ejection notice and the visual are all left
        // alone.
        if (!state.ApplyTo(unit.Record, Now)) return;

        _sequenceFloor = Math.Max(_sequenceFloor, state.Sequence);

        // An ejection from the seat this client held is told to its pilot.
        if (state.Ejection != (byte)FrameEjection.None && wasMine) LocalPilot.Ejected((FrameEjection)state.Ejection);

        // A replayed state builds its visual as if past arriving, like a live one in a later
        // phase.
        unit.Visual ??= FrameVisual.Create(unit, data.Replayed || state.State != (byte)FrameState.Arriving);
    }

    // -------- requests --------

    internal static void Request(FrameUnit unit, FrameRequestKind kind, int magazine = 0, int reserve = 0, byte value = 0)
    {
        // Carries the record's current Drive, so the host can ignore a request made for an earlier
        // drive.
        var message = new FrameRequestMessage
        {
            Thrower = unit.Record.Thrower, ThrowId = unit.Record.ThrowId, Kind = (byte)kind,
            Magazine = magazine, Reserve = reserve, Drive = unit.Record.Drive, Value = value,
        };

        // The host decides in place; a client asks the host and waits up to 10 s for the one-byte
        // answer.
        if (Session.IsHost) { Answered(kind, Decide(SNet.LocalPlayer.Lookup, message)); return; }

        FrameNetwork.Request.AskHost(NetBody.Of(ref message),
            answer => Answered(kind, ReasonOf(answer)), 10d);
    }

    /// <summary>
    /// An answer of exactly one byte is read as the rejection, and any other length counts as no
    /// rejection. No answer or a timeout becomes NoAnswer; other statuses count as None.
    /// </summary>
    private static FrameRejection ReasonOf(NetAnswer answer) =>
        answer.Status switch
        {
            NetAnswerStatus.Answered => answer.Body.Length == 1 ? (FrameRejection)answer.Body[0] : FrameRejection.None,
            NetAnswerStatus.NoAnswer or NetAnswerStatus.TimedOut => FrameRejection.NoAnswer,
            _ => FrameRejection.None,
        };

    /// <summary>
    /// Ammo refusals are kept from the pilot, including NoAnswer.
    /// </summary>
    private static void Answered(FrameRequestKind kind, FrameRejection reason)
    {
        // A refused ammunition report is never told to the pilot.
        if (reason != FrameRejection.None && kind != FrameRequestKind.Ammo) LocalPilot.Refused(kind, reason);
    }

    /// <summary>
    /// Only the host answers. It replies with exactly one byte, and None when the body cannot be
    /// read.
    /// </summary>
    internal static void ServeRequest(NetAsk ask)
    {
        if (!Session.IsHost) return;
        ask.Answer(new[] { (byte)(NetBody.TryRead(ask.Body, out FrameRequestMessage message) ? Decide(ask.From, message)
            : FrameRejection.None) });
    }

    private static FrameRejection Decide(ulong sender, FrameRequestMessage m)
    {
        // Unknown suits, unknown senders, undefined kinds and stale drives all return None, so the
        // asker is shown nothing.
        if (!ById.TryGetValue((m.Thrower, m.ThrowId), out FrameUnit unit)) return FrameRejection.None;
        PlayerAgent agent = Level.PlayerByLookup(sender, out int index);
        if (agent == null) return FrameRejection.None;

        FrameRecord r = unit.Record;
        float now = Now;
        var kind = (FrameRequestKind)m.Kind;

        // A request made for an earlier drive is stale; only getting in names no drive.
        if (!Enum.IsDefined(kind)) return FrameRejection.None;
        // For example, a request with Drive 3 for a record now at Drive 4 is ignored unless it is
        // Enter.
        if (kind != FrameRequestKind.Enter && m.Drive != r.Drive) return FrameRejection.None;

        // Ammo reports skip the seized check, so a pilot held in place can still report.
        FrameRejection seized = kind != FrameRequestKind.Ammo && IsSeized(agent) ? FrameRejection.Seized : FrameRejection.None;
        if (seized != FrameRejection.None) return seized;

        switch (kind)
        {
            case FrameRequestKind.Enter:
                {
                    // Distance is measured to the suit's position minus 0.6, so a player 2.0 away
                    // is checked at 1.4. The call also passes whether the sender already pilots a
                    // suit and whether he is down.
                    FrameRejection reason = FrameRules.CanEnter(r, Vector3.Distance(agent.Position, new Vector3(r.X, r.Y, r.Z)) - 0.6f,
                        PilotUnit(sender) != null, IsDown(agent));
                    if (reason != FrameRejection.None) return reason;
                    FrameRules.Enter(r, sender, now);
                    // Cached for HostPilotOf, which revalidates the entry each time.
                    unit.HostPilot = agent;
                    unit.HostPilotIndex = index;
                    Send(unit, FrameEjection.None);
                    return reason;
                }
            case FrameRequestKind.Exit:
                {
                    FrameRejection reason = FrameRules.CanExit(r, sender);
                    if (reason != FrameRejection.None) return reason;
                    // The pilot is set down on the floor below the suit's position, facing its
                    // yaw.
                    FrameRules.Exit(r, now, r.X, GroundY(r.X, r.Y, r.Z), r.Z, r.Yaw);
                    Send(unit, FrameEjection.None);
                    return reason;
                }
            case FrameRequestKind.Ammo:
                // A changed report only marks the unit dirty; it goes out with the next throttled
                // update.
                if (FrameRules.ReportAmmo(r, sender, m.Magazine, m.Reserve)) unit.Dirty = true;
                return FrameRejection.None;
            case FrameRequestKind.Boost:
                {
                    FrameRejection reason = FrameRules.CanBoost(r, sender, now);
                    if (reason != FrameRejection.None) return reason;
                    FrameRules.Boost(r, now);
                    Send(unit, FrameEjection.None);
                    return reason;
                }
            case FrameRequestKind.Siege:
                {
                    FrameRejection reason = FrameRules.CanSiege(r, sender);
                    if (reason != FrameRejection.None) return reason;
                    // When SetSiege reports no change, nothing is sent.
                    if (!FrameRules.SetSiege(r, now, m.Value != 0)) return reason;
                    Send(unit, FrameEjection.None);
                    return reason;
                }
        }

        // Reached by a defined kind with no case above, such as Rockets, which is decided by
        // DecideRockets instead.
        Plugin.Logger.ErrorOnce("frames-request-kind", $"A suit request of kind {m.Kind} has no handler.");
        return FrameRejection.None;
    }

    // -------- rockets --------

    internal static void RequestRockets(FrameUnit unit, Vector3 target)
    {
        // Follows the same host-or-ask pattern as Request, with Drive guarding against stale
        // launches.
        var message = new FrameRocketMessage
        {
            Thrower = unit.Record.Thrower, ThrowId = unit.Record.ThrowId,
            TargetX = target.x, TargetY = target.y, TargetZ = target.z, Drive = unit.Record.Drive,
        };

        if (Session.IsHost) { Answered(FrameRequestKind.Rockets, DecideRockets(SNet.LocalPlayer.Lookup, message)); return; }
        FrameNetwork.Rockets.AskHost(NetBody.Of(ref message), answer => Answered(FrameRequestKind.Rockets, ReasonOf(answer)), 10d);
    }

    internal static void ServeRockets(NetAsk ask)
    {
        if (!Session.IsHost) return;
        ask.Answer(new[] { (byte)(NetBody.TryRead(ask.Body, out FrameRocketMessage message)
            ? DecideRockets(ask.From, message) : FrameRejection.None) });
    }

    /// <summary>
    /// Same lookup and drive guards as Decide, but the asker need not be a known player.
    /// </summary>
    private static FrameRejection DecideRockets(ulong sender, FrameRocketMessage m)
    {
        if (!ById.TryGetValue((m.Thrower, m.ThrowId), out FrameUnit unit)) return FrameRejection.None;
        FrameRecord r = unit.Record;
        if (m.Drive != r.Drive) return FrameRejection.None;
        var target = new Vector3(m.TargetX, m.TargetY, m.TargetZ);
        PlayerAgent pilot = HostPilotOf(unit);

        // Checks run in this order: a seized pilot (only when the sender is the pilot), a
        // non-finite target, a target beyond range plus 5, then FrameRules.Rockets. With Range 40,
        // a target 46 away is TooFar.
        FrameRejection reason = pilot != null && r.Pilot == sender && IsSeized(pilot) ? FrameRejection.Seized
            : !float.IsFinite(m.TargetX) || !float.IsFinite(m.TargetY) || !float.IsFinite(m.TargetZ) ? FrameRejection.TooFar
            : r.Spec.Rockets != null && Vector3.Distance(target, new Vector3(r.X, r.Y, r.Z)) > r.Spec.Rockets.Range + 5 ? FrameRejection.TooFar
            : FrameRules.Rockets(r, sender, Now);
        if (reason != FrameRejection.None) return reason;

        // The state after the launch goes out before the launch itself is announced.
        m.Seed = (ushort)UnityEngine.Random.Range(0, ushort.MaxValue + 1);
        Send(unit, FrameEjection.None);
        FrameNetwork.RocketLaunch.Broadcast(m);

        // The host launches the volley he announced himself rather than waiting to hear it back.
        Launched(unit, m);
        return reason;
    }

    /// <summary>
    /// Accepted only from the host; a launch for an unknown suit is ignored.
    /// </summary>
    internal static void OnRocketLaunch(ulong sender, FrameRocketMessage m)
    {
        if (!OrdnanceNetwork.Channel.FromHost(sender)) return;
        if (!ById.TryGetValue((m.Thrower, m.ThrowId), out FrameUnit unit)) return;
        Launched(unit, m);
    }

    static void Launched(FrameUnit unit, FrameRocketMessage m)
    {
        float now = Now;
        FrameRockets.Launch(unit, m, now);
        // Both the rocket volley and the local pilot's bookkeeping use the same timestamp.
        LocalPilot.RocketsLaunched(unit, now);
    }

    internal static void OnFire(ulong sender, FrameFireMessage m)
    {
        // The suit is found by its pilot, and only a piloted suit with a visual shows the shot.
        FrameUnit unit = PilotUnit(sender);
        if (unit == null || unit.Record.State != FrameState.Piloted) return;
        unit.Visual?.Shot(new Vector3(m.OriginX, m.OriginY, m.OriginZ), new Vector3(m.TargetX, m.TargetY, m.TargetZ));
    }

    internal static void OnBump(ulong sender, FrameBumpMessage m)
    {
        if (!ById.TryGetValue((m.Thrower, m.ThrowId), out FrameUnit unit)) return;
        // Only the suit's own pilot may report a bump, and only while it is piloted. The direction
        // is flattened to X and Z.
        if (unit.Record.Pilot != sender || unit.Record.State != FrameState.Piloted) return;
        unit.Visual?.Bash(new Vector3(m.X, m.Y, m.Z), new Vector3(m.DirX, 0, m.DirZ), Now);
    }

    internal static FrameUnit PilotUnit(ulong lookup)
    {
        // A lookup of 0 means no player; otherwise the first unit piloted by that lookup is
        // returned.
        if (lookup == 0) return null;
        for (int i = 0; i < Units.Count; i++)
        {
            FrameRecord record = Units[i].Record;
            if (record.HasPilot && record.Pilot == lookup) return Units[i];
        }
        return null;
    }

    // -------- damage --------

    internal static bool HostDamage(FrameUnit unit, PlayerAgent pilot, float damage, Agents.Agent source)
    {
        // Returns true in every case. On destruction, the wreck is placed on the floor under the
        // pilot, facing his way, and a Destroyed ejection goes out at once.
        FrameRecord r = unit.Record;
        float before = r.Armor;

        // The pilot is told where the hit came from.
        SendHit(unit, From(source), damage, false);

        if (FrameRules.Damage(r, damage, Now))
        {
            ClearHostPilot(unit);

            Vector3 at = pilot.Position;
            FrameRules.Place(r, at.x, GroundY(at.x, at.y, at.z), at.z, Yaw(pilot));
            Send(unit, FrameEjection.Destroyed);
            FrameRepel.Wrecked(pilot, at);
        }
        else
        {
            // Damage that leaves the suit standing goes out with the next regular update.
            if (r.Armor != before) unit.Dirty = true;
        }
        return true;
    }

    internal static FrameUnit ShelterFor(Vector3 target, Agents.Agent source)
    {
        // Only enemy sources are sheltered against; a null, collected or non-enemy source gives
        // null.
        Enemies.EnemyAgent enemy = source == null || source.WasCollected ? null : source.TryCast<Enemies.EnemyAgent>();
        return enemy == null ? null : ShelterFor(target, enemy.Position);
    }

    // The raised barrier, if any, that stands between a shooter at `s' and the target.
    internal static FrameUnit ShelterFor(Vector3 target, Vector3 s) { RaisedDomes(Scratch); return ShelterIn(Scratch, target, s); }

    // Every suit with a raised barrier, with its pilot's position.
    internal static void RaisedDomes(List<(FrameUnit, Vector3)> into)
    {
        // The list is cleared first. Only suits whose DomePilot resolves are added, with that
        // pilot's current position.
        into.Clear();
        for (int i = 0; i < Units.Count; i++)
        {
            PlayerAgent agent = DomePilot(Units[i]);
            if (agent != null) into.Add((Units[i], agent.Position));
        }
    }

    internal static FrameUnit ShelterIn(List<(FrameUnit, Vector3)> domes, Vector3 target, Vector3 s)
    {
        // The first dome in Units order that shelters the target wins.
        for (int i = 0; i < domes.Count; i++) if (FrameRules.Shelters(domes[i].Item1.Record,
            domes[i].Item2.x, domes[i].Item2.y, domes[i].Item2.z, target.x, target.y, target.z, s.x, s.y, s.z)) return domes[i].Item1;
        return null;
    }

    internal static PlayerAgent DomePilot(FrameUnit unit)
    {
        FrameRecord r = unit.Record;
        // A barrier needs both a pilot and BarrierUp.
        if (!r.HasPilot || !FrameRules.BarrierUp(r)) return null;

        // A client works on the pilot's lookup only.
        if (!Session.IsHost) return Level.PlayerByLookup(r.Pilot);

        // The host uses the cached agent from HostPilotOf.
        return HostPilotOf(unit);
    }

    // Where a hit came from, to the pilot. The non-finite pair is how the wire says there was no source.
    internal static Vector3 From(Agents.Agent source) =>
        source == null || source.WasCollected ? new Vector3(float.NaN, 0, float.NaN) : source.Position;

    internal static void HostShield(FrameUnit unit, float damage, Vector3 from, bool onPilot)
    {
        // Only a hit landing on the pilot is reported to him.
        if (onPilot) SendHit(unit, from, damage, true);

        // A shield hit that ShieldHit flags goes out at once; any other waits for the throttled
        // update.
        if (FrameRules.ShieldHit(unit.Record, damage, Now)) Send(unit, FrameEjection.None);
        else unit.Dirty = true;
    }

    private static void SendHit(FrameUnit unit, Vector3 at, float damage, bool shielded)
    {
        FrameRecord r = unit.Record;
        // With no pilot, no hit is reported.
        if (!r.HasPilot) return;

        var message = new FrameHitMessage
        {
            Thrower = r.Thrower, ThrowId = r.ThrowId,
            SourceX = at.x, SourceZ = at.z, Damage = damage, Shielded = shielded ? (byte)1 : (byte)0,
        };

        // A local pilot is told directly; otherwise only the pilot's player is sent the message.
        // Only X and Z of the source travel.
        if (SNet.LocalPlayer != null && r.Pilot == SNet.LocalPlayer.Lookup) LocalPilot.Hit(unit, message);
        else FrameNetwork.Hit.To(r.Pilot, message);
    }

    internal static void OnHit(ulong sender, FrameHitMessage m)
    {
        // Hits are accepted only from the master.
        if (SNet.Master == null || sender != SNet.Master.Lookup) return;
        if (ById.TryGetValue((m.Thrower, m.ThrowId), out FrameUnit unit)) LocalPilot.Hit(unit, m);
    }

    internal static void Tick(float now, bool isHost)
    {
        // Host rules run before visuals, so visuals tick on this frame's record.
        if (isHost) HostTick(now);

        if (Units.Count > 0)
        {
            for (int i = 0; i < Units.Count; i++)
            {
                FrameVisual visual = Units[i].Visual;
                if (visual == null) continue;

                try { visual.Tick(now); }
                catch (Exception e) { Plugin.Logger.ErrorOnce($"Exosuit presentation failed and was removed: {e}"); visual.Destroy(); Units[i].Visual = null; }
            }
        }

        // Clients remove expired wrecks here; the host removes them through FrameRules.Tick.
        if (!isHost) ClientExpire(now);
        BarrierProjectiles.Tick();
        FrameRockets.Tick(now);
        LocalPilot.Tick(now);
    }

    /// <summary>Each frame's last motion.</summary>
    internal static void LateTick(float now)
    {
        // Runs after every Tick of the frame; units without a visual are skipped.
        for (int i = 0; i < Units.Count; i++) Units[i].Visual?.LateTick(now);
        LocalPilot.LateTick(now);
    }

    /// <summary>
    /// Called once the IK solve has run, so each suit can lay out its hands.
    /// </summary>
    internal static void HandsSolved(IntPtr syncIK)
    {
        for (int i = 0; i < Units.Count; i++) Units[i].Visual?.HandsSolved(syncIK);
    }

    // -------- host loop --------

    static void HostTick(float now)
    {
        // Walks backwards so Remove(i) does not skip the next unit.
        for (int i = Units.Count - 1; i >= 0; i--)
        {
            FrameUnit unit = Units[i];
            FrameRecord r = unit.Record;

            // When the rules change the record, it goes out at once. The cached pilot is dropped
            // if the seat emptied.
            if (FrameRules.Tick(r, now, out bool removed))
            {
                if (!r.HasPilot) ClearHostPilot(unit);
                Send(unit, FrameEjection.None);
            }

            // A removed unit is not regenerated, watched or resent.
            if (removed) { Remove(i); continue; }
            // Destroyed suits do not regenerate.
            if (r.State != FrameState.Destroyed && FrameRules.RegenShield(r, now, Time.deltaTime))
            {
                // Only a full shield or a change in whether it is up goes out at once; the rest waits for the next update.
                if (r.Shield >= r.Spec.Shield.Capacity || r.ShieldUp != unit.SentShieldUp) Send(unit, FrameEjection.None);
                else unit.Dirty = true;
            }

            // Runs after regeneration, so an ejection below sends the latest shield value too.
            if (r.HasPilot) HostWatchPilot(unit, now);

            // A dirty unit waits for NextSend, set 0.2 s after the previous send, so several hits
            // in that window share one message.
            if (unit.Dirty && now >= unit.NextSend) Send(unit, FrameEjection.None);
            else if (unit.RetainPending && now >= unit.NextSend)
            {
                // The last send was not taken: send the same state again at the next sequence.
                r.Sequence++;
                // A retry goes out at a new sequence, one above the last.
                Send(unit, FrameEjection.None);
            }
        }
    }

    static float GroundY(float x, float y, float z)
    {
        // Casts from 0.5 above the point down to 60; on a miss the given y stands. For y = 10 the
        // ray starts at 10.5.
        RaycastHit hit = default;
        return Level.FloorBelow(new Vector3(x, y + 0.5f, z), 60f, ref hit) ? hit.point.y : y;
    }

    private static void HostWatchPilot(FrameUnit unit, float now)
    {
        FrameRecord r = unit.Record;
        PlayerAgent pilot = HostPilotOf(unit);
        // A pilot the host can no longer find is ejected on the floor below the suit, with
        // PilotLeft.
        if (pilot == null)
        {
            FrameRules.Eject(r, r.X, GroundY(r.X, r.Y, r.Z), r.Z, r.Yaw);
            ClearHostPilot(unit);
            Send(unit, FrameEjection.PilotLeft);
            return;
        }

        Vector3 pos = pilot.Position;

        // While piloted the suit follows its pilot and faces where he looks.
        if (r.State == FrameState.Piloted)
        {
            float yaw = Yaw(pilot);
            // The suit sits at an offset of -0.3 along the pilot's facing, as FrameSequence.Ahead
            // computes it.
            FrameSequence.Ahead(pos.x, pos.z, yaw, -0.3f, out float x, out float z);
            r.X = x;
            r.Y = pos.y;
            r.Z = z;
            r.Yaw = yaw;
        }

        if (IsDown(pilot))
        {
            FrameRules.Eject(r, r.X, GroundY(r.X, r.Y, r.Z), r.Z, r.Yaw);
            ClearHostPilot(unit);
            Send(unit, FrameEjection.PilotDown);
            return;
        }

        if (FrameRules.Interrupted(r, IsSeized(pilot), pos.x, pos.y, pos.z))
        {
            // Unlike the other ejections, this one keeps the suit's current height rather than
            // finding the floor.
            FrameRules.Eject(r, r.X, r.Y, r.Z, r.Yaw);
            ClearHostPilot(unit);
            Send(unit, FrameEjection.PilotTaken);
            return;
        }

        if (r.State != FrameState.Piloted) return;

        // A raised barrier pushes back at a fixed interval.
        if (FrameRules.BarrierUp(r) && now >= unit.NextRepel)
        {
            // The next repel is scheduled before this one runs.
            unit.NextRepel = now + FrameRepel.Interval;
            FrameRepel.Host(unit, pilot, now);
        }
    }

    private static void ClientExpire(float now)
    {
        for (int i = Units.Count - 1; i >= 0; i--)
            if (Units[i].Record.State == FrameState.Destroyed && now >= Units[i].Record.StateEndsAt) Remove(i);
    }

    private static void Remove(int index)
    {
        FrameUnit unit = Units[index];
        // The visual and the pilot cache go first; then the unit leaves both Units and ById.
        unit.Visual?.Destroy();
        unit.Visual = null;
        ClearHostPilot(unit);
        Units.RemoveAt(index);
        ById.Remove((unit.Record.Thrower, unit.Record.ThrowId));

        // The host forgets the carried state of a suit that is gone.
        if (Session.IsHost) OrdnanceApi.ClearState(FramesPayload.Type, unit.Record.Thrower, unit.Record.ThrowId);
    }

    // -------- session edges --------

    internal static void LevelEntered()
    {
        _inLevel = true;
        // Entering a level also clears pilot caches and, on a host, republishes.
        AuthorityChanged();
    }

    // Every cached pilot is dropped, and a host republishes every suit.
    internal static void AuthorityChanged()
    {
        if (!_inLevel) return;
        // Cached agents are dropped, so HostPilotOf looks them up again.
        foreach (FrameUnit unit in Units) ClearHostPilot(unit);
        Republish();
    }

    private static void Republish()
    {
        // Only the host republishes; it resends every unit at its current sequence.
        if (!Session.IsHost) return;
        foreach (FrameUnit unit in Units) Send(unit, FrameEjection.None);
    }

    // Each step goes through here, so one that fails does not stop the rest.
    static void Step(string what, Action action)
    {
        // Failures are logged once per message and swallowed.
        try { action(); } catch (Exception e) { Plugin.Logger.ErrorOnce($"Exosuit cleanup step '{what}' failed: {e}"); }
    }

    internal static void LevelCleanup()
    {
        _inLevel = false;
        // Sequences start again from 0 for the next level.
        _sequenceFloor = 0;
        Step("local pilot", LocalPilot.LevelCleanup);
        // Each visual's teardown is isolated, so one failure does not leave others standing.
        for (int i = Units.Count - 1; i >= 0; i--)
        {
            FrameVisual visual = Units[i].Visual;
            if (visual != null) Step("suit visual", visual.Destroy);
            Units[i].Visual = null;
        }
        Units.Clear();
        ById.Clear();
        Pending.Clear();
        Step("repel", FrameRepel.Clear);
        Step("barrier-projectiles", BarrierProjectiles.Clear);
        Step("rockets", FrameRockets.Clear);
        Step("audio", FrameAudio.Clear);
    }

    // -------- checkpoint coordination --------

    internal static byte[] CaptureCheckpoint()
    {
        // Every unit's record is captured with the current time.
        var records = new List<FrameRecord>();
        foreach (FrameUnit unit in Units) records.Add(unit.Record);
        return FrameCheckpoint.Capture(records, Now);
    }

    internal static void CheckpointReloaded()
    {
        float now = Now;

        // Rockets in flight are not part of any checkpoint, so they go; the local pilot is released.
        Step("rockets", FrameRockets.Clear);
        LocalPilot.Release("checkpoint reload", false);

        MechGun.AfterReload(now);

        // Taken from both the floor and every live record before teardown, because Units is
        // cleared below.
        uint sequenceFloor = _sequenceFloor;
        foreach (FrameUnit unit in Units) sequenceFloor = Math.Max(sequenceFloor, unit.Record.Sequence);

        // Restored before the current suits are torn down, with the specs this player knows.
        List<FrameRecord> restored = FrameCheckpoint.Restore(OrdnanceSession.CheckpointContent, Specs, now, sequenceFloor);

        // The suits of the leaving run are torn down before the restored ones are built.
        foreach (FrameUnit unit in Units)
        {
            Step("host pilot", () => ClearHostPilot(unit));

            FrameVisual visual = unit.Visual;
            if (visual != null) Step("suit visual", visual.Destroy);
            // The host clears each old suit's carried state, so only restored suits are carried
            // on.
            if (Session.IsHost) Step("carrier state", () => OrdnanceApi.ClearState(FramesPayload.Type, unit.Record.Thrower, unit.Record.ThrowId));
        }

        Units.Clear();
        ById.Clear();
        Pending.Clear();
        Step("repel", FrameRepel.Clear);
        Step("barrier-projectiles", BarrierProjectiles.Clear);

        foreach (FrameRecord record in restored)
        {
            // A client counts the host's messages again from the start; a host carries straight on.
            if (!Session.IsHost) record.Sequence = 0;
            var unit = new FrameUnit(record);
            Units.Add(unit);
            ById.Add((record.Thrower, record.ThrowId), unit);

            // Restored suits build their visuals as already past arriving.
            unit.Visual = FrameVisual.Create(unit, true);
        }

        // On a host every restored suit goes out at once.
        Republish();
    }

    // -------- shared logic --------

    /// <summary>The pilot as this host has him, cached with his index in the level's player list.</summary>
    private static PlayerAgent HostPilotOf(FrameUnit unit)
    {
        ulong lookup = unit.Record.Pilot;
        // A pilot lookup of 0 means no pilot, so the cache is cleared.
        if (lookup == 0) { ClearHostPilot(unit); return null; }

        Il2CppSystem.Collections.Generic.List<PlayerAgent> players = PlayerManager.PlayerAgentsInLevel;
        if (players == null) { ClearHostPilot(unit); return null; }

        PlayerAgent cached = unit.HostPilot;
        int index = unit.HostPilotIndex;
        // The cache is trusted only when the cached agent is still this pilot, its index is in
        // range and the player at that index is the same native object.
        if (Level.IsPlayer(cached, lookup) && index >= 0 && index < players.Count)
        {
            PlayerAgent atIndex = players[index];
            if (Level.IsPlayer(atIndex, lookup) && atIndex.Pointer == cached.Pointer) return cached;
        }

        // Otherwise the player is searched again, and the index is cached as -1 when he is not
        // found.
        PlayerAgent agent = Level.PlayerByLookup(lookup, out index);
        unit.HostPilot = agent;
        unit.HostPilotIndex = agent == null ? -1 : index;
        return agent;
    }

    private static void ClearHostPilot(FrameUnit unit)
    {
        unit.HostPilot = null;
        unit.HostPilotIndex = -1;
    }

    internal static bool IsDown(PlayerAgent agent)
    {
        // A dead agent counts as down; otherwise the locomotion must be in the one state compared
        // here.
        if (!agent.Alive) return true;
        PlayerLocomotion l = agent.Locomotion;
        return l != null && l.m_currentStateEnum == (PlayerLocomotion.PLOC_State)7;
    }

    internal static bool IsSeized(PlayerAgent agent)
    {
        PlayerLocomotion l = agent.Locomotion;
        // Seized means the locomotion is in one of the listed states; no locomotion means not
        // seized.
        return l != null && (int)l.m_currentStateEnum is 6 or 12 or 13 or 16 or 17;
    }

    internal static float Yaw(PlayerAgent agent)
    {
        Vector3 f = agent.Rotation * Vec.Forward;
        f.y = 0;
        // The facing is flattened to the ground. A near-vertical look, with squared length at most
        // 1e-4, gives yaw 0.
        return Vec.SqrLength(f) > 1e-4f ? Quaternion.LookRotation(f).eulerAngles.y : 0;
    }
}
