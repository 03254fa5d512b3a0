/*
 * Keeps one level's ordnance state for this peer and, on the host, decides every request that
 * changes it. The host checks loadout submissions and beacon landings against its SlotBook, spends
 * uses, queues PendingSummons in a SummonScheduler and publishes the results as network rows. Tick
 * later drains the due summons through Arrive, which runs the payload and broadcasts an arrival.
 * The On… receivers rebuild and present that published state on each peer, and a set of CallKeys
 * makes each call present once. EnterLevel has to run first, because many paths return early
 * outside a level; leaving, a host change and a checkpoint reload clear the scheduler, the tracked
 * beacons and the presentation state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AIGraph;
using ForgeCore;
using ForgeUI;
using Player;
using UnityEngine;

namespace ForgeOrdnance
{
    /// <summary>
    /// Every host-owned fact about ordnance lives in one session: loadouts, use counts, cooldowns,
    /// pending summons, accepted landings and arrived calls. Requests validate the sender and use
    /// the host clock.
    /// </summary>
    internal sealed class OrdnanceSession
    {
        /// <summary>
        /// True only while Tick walks a batch of due summons. A nested Tick then returns before
        /// TakeDue can add to the _due list that is still being enumerated.
        /// </summary>
        private bool _deliveringDue;
        /// <summary>
        /// These three fields are the cache key for _localLoadout: the definition set, the book's
        /// loadout version and the player the list was built for.
        /// </summary>
        private DefinitionSet _loadoutDefinitions;
        private ulong _loadoutVersion;
        private ulong _loadoutPlayer;
        /// <summary>
        /// Highest accepted throw id the host published for the local player, or 0 when no floor
        /// row exists yet.
        /// </summary>
        internal uint ThrowFloor => OrdnanceNetwork.FloorRows.TryGet(Local, out var floor) ? floor : 0;

        private readonly SlotBook _book = new SlotBook();
        private readonly SummonScheduler _scheduler = new SummonScheduler();
        /// <summary>
        /// Reused buffer that TakeDue fills on each host Tick. It is cleared after every batch,
        /// even when an arrival throws.
        /// </summary>
        private readonly List<PendingSummon> _due = new List<PendingSummon>();
        private IReadOnlyList<OrdnanceDefinition> _localLoadout = Array.Empty<OrdnanceDefinition>();
        /// <summary>
        /// Developer call counter. It is reseeded from the clock on the host when a level is
        /// entered or authority is taken over, and DeveloperDrops.NextCall advances it through the
        /// ref.
        /// </summary>
        private uint _developerCalls = 1;
        /// <summary>
        /// Calls this peer has already presented, keyed by thrower and throw id. OnCallRow uses it
        /// to start each call once, and OnStateRow uses it to flag state that arrives before its
        /// call was presented.
        /// </summary>
        private readonly HashSet<CallKey> _presented = new HashSet<CallKey>();
        /// <summary>
        /// Farthest the reported landing may lie from the tracked beacon's position for the report
        /// to match that beacon. The distance is in Unity world units.
        /// </summary>
        private const float ThrowTolerance = 8f;
        /// <summary>
        /// Seconds a tracked beacon stays eligible. Tick drops older entries, and DecideLanding
        /// ignores them.
        /// </summary>
        private const float BeaconLifetime = 30f;
        /// <summary>
        /// Host-only record of thrown beacons, each paired with the thrower's lookup. ObserveBeacon
        /// fills it; DecideLanding consumes one entry per accepted landing.
        /// </summary>
        private readonly List<(ulong Thrower, ThrownBeacon Ball)> _hostBeacons = new List<(ulong, ThrownBeacon)>();

        internal Func<bool> CallInProgress { get; set; } = () => false;
        private readonly LoadoutSubmission _submission = new LoadoutSubmission();

        /// <summary>Arrivals this peer has been told about, as short lines for the diagnostics.</summary>
        internal List<string> Arrivals { get; } = new List<string>();

        /// <summary>
        /// Scratch list for the state-row keys, reused by PeerSynced on each call.
        /// </summary>
        private readonly List<StateKey> _refreshed = new List<StateKey>();

        /// <summary>
        /// Both handlers are static events. Beacons spawned from now on are tracked, and any stored
        /// loadout change marks the submission as due.
        /// </summary>
        internal OrdnanceSession()
        {
            BeaconItem.Spawned += ObserveBeacon;
            LoadoutStore.Changed += _submission.Changed;
        }

        private void ObserveBeacon(BeaconSpawn spawn)
        {
            // Only the host tracks beacons, and only inside a level; a client's landing reports
            // are decided by the host.
            if (!_inLevel || !ForgeCore.Session.IsHost)
                return;
            var owner = ForgeCore.Level.PlayerByLookup(spawn.Owner);
            if (owner == null || owner.WasCollected)
                return;
            // The beacon's origin is taken as the owner's position at spawn time. DecideLanding
            // passes it to the throw validator as the throw's start.
            var origin = owner.transform.position;
            _hostBeacons.Add((spawn.Owner, new ThrownBeacon(0, 0, new Vec3(origin.x, origin.y, origin.z), spawn.Item, spawn.Replicator)));
        }

        internal event Action<string> Notice;
        internal event Action<uint> ThrowRejected;
        internal event Action<CallKey, CallRow, OrdnanceDefinition> BeaconStarted;
        internal event Action<ArrivedMessage, OrdnanceDefinition> BeaconArrived;
        internal event Action<ulong, uint> BeaconFailed;
        internal event Action<bool> PresentationReset;

        internal SlotBook Book => _book;
        internal static ulong Local => ForgeCore.Session.LocalLookup;
        private static double Now => Time.time;

        private bool _inLevel;
        private ulong _master;
        internal bool InLevel => _inLevel;

        /// <summary>
        /// The host trusts itself and any peer whose channel reported ready. A client accepts only
        /// itself or the current master, and then only once the host channel is ready.
        /// </summary>
        internal bool IsPeerCompatible(ulong player)
        {
            if (!_inLevel)
                return false;
            if (ForgeCore.Session.IsHost)
                return player == Local || OrdnanceNetwork.Channel.PeerReady(player);
            return (player == Local || player == ForgeCore.GameEvents.Master) && OrdnanceNetwork.Channel.HostReady;
        }

        internal bool CallMenuOff
        {
            // True only when lobby rules are available and turn the call menu off. With no rules
            // the menu counts as on.
            get => LobbyRules.TryCurrent(out var rules, out _) && !rules.CallMenu;
        }

        internal bool Enabled => _inLevel && BeaconItem.Ready && OrdnanceNetwork.Channel.HostReady;

        /// <summary>Exactly one reason the action must stay off, or none when it may be taken.</summary>
        internal string DisabledReason
        {
            get
            {
                // Checks run in a fixed order, so the first failing condition names the reason.
                // Out of level comes before the beacon item, which comes before the host channel.
                if (!_inLevel)
                    return "disabled.notInLevel";
                if (!BeaconItem.Ready)
                    return "disabled.ball";
                if (!OrdnanceNetwork.Channel.HostReady)
                    return OrdnanceNetwork.Channel.State(ForgeCore.GameEvents.Master) == ForgeCore.PeerState.HostIncompatible
                        ? "disabled.filesDiffer"
                        : "disabled.waitingHost";
                return null;
            }
        }

        /// <summary>
        /// Returns the local player's loadout as definitions and rebuilds the list only when its
        /// cache key changed. For example, after the host sends new rows the book's LoadoutVersion
        /// moves, so the next call rebuilds it. Keys the current set does not know are skipped.
        /// </summary>
        internal IReadOnlyList<OrdnanceDefinition> LocalLoadout()
        {
            var set = OrdnanceContent.Set;
            var player = Local;
            // The loadout only moves when the host sends rows, and the set only on reload.
            if (ReferenceEquals(_loadoutDefinitions, set) && _loadoutVersion == _book.LoadoutVersion && _loadoutPlayer == player)
                return _localLoadout;
            // Clearing _loadoutDefinitions elsewhere forces this rebuild path, because
            // ReferenceEquals then fails.
            var result = new List<OrdnanceDefinition>();
            foreach (var key in _book.LoadoutOf(player))
                if (set.TryGet(key, out var d))
                    result.Add(d);
            _loadoutDefinitions = set;
            _loadoutVersion = _book.LoadoutVersion;
            _loadoutPlayer = player;
            return _localLoadout = result;
        }

        internal void EnterLevel()
        {
            // Reset clears the state of any previous level before the published rows are replayed
            // below.
            Reset();
            _inLevel = true;
            // Remembers who was master on entry, so HostChanged can later tell a real change from
            // a repeat notice.
            _master = SNetwork.SNet.Master?.Lookup ?? 0UL;
            OrdnanceNetwork.Channel.Ready = true;
            // Replays each replicated table's current contents as if every row had just arrived.
            // This way a peer joining mid-level rebuilds the same state as one that saw every
            // update.
            foreach (var row in OrdnanceNetwork.LoadoutRows.Rows)
                OnLoadoutRow(row.Key, row.Value, true);
            foreach (var row in OrdnanceNetwork.SlotRows.Rows)
                OnSlotRow(row.Key, row.Value, true);
            foreach (var row in OrdnanceNetwork.CallRows.Rows)
                OnCallRow(row.Key, row.Value, true);
            foreach (var row in OrdnanceNetwork.DeliveryRows.Rows)
                OnDeliveryRow(row.Key, row.Value, true);
            foreach (var row in OrdnanceNetwork.SentryRows.Rows)
                OnSentryRow(row.Key, row.Value, true);
            foreach (var row in OrdnanceNetwork.StateRows.Rows)
                OnStateRow(row.Key, row.Value);
            if (!ForgeCore.Session.IsHost)
                return;
            // The host starts the level with a checkpoint record joined from two empty parts.
            OrdnanceNetwork.Checkpoint.Publish(CheckpointCopy.Join(stackalloc byte[0], stackalloc byte[0]));
            SeedDeveloperCalls();
            ApplyAuthoredLoadouts();
            ScheduleLevelStartDrops();
        }

        /// <summary>
        /// Ticks are 100 ns units, so dividing by 10,000 gives milliseconds since the DateTime
        /// epoch as the seed.
        /// </summary>
        private void SeedDeveloperCalls() =>
            _developerCalls = DeveloperDrops.SeedCalls(unchecked((ulong)DateTime.UtcNow.Ticks / 10_000UL));

        internal void LeaveLevel()
        {
            Reset();
            _inLevel = false;
        }

        /// <summary>
        /// Clears this peer's local ordnance state. The published network rows are not touched
        /// here.
        /// </summary>
        private void Reset()
        {
            _submission.Reset();
            _book.Clear();
            _scheduler.Clear();
            _hostBeacons.Clear();
            _presented.Clear();
            PresentationReset?.Invoke(false);
        }

        /// <summary>
        /// Host only: brings a peer that just synced up to date. It applies the peer's authored
        /// loadout and then re-sends each slot the book holds.
        /// </summary>
        internal void PeerSynced(ulong peer)
        {
            if (!_inLevel || !ForgeCore.Session.IsHost)
                return;
            ApplyAuthoredLoadout(peer);
            foreach (var entry in _book.Capture(Now).Entries)
            {
                var slot = new SlotKey(entry.Player, entry.Key);
                // When the published row already matches the uses and initial count, only the
                // cooldown is refreshed. Otherwise WriteSlot rewrites the whole row and advances
                // its Write counter.
                if (OrdnanceNetwork.SlotRows.TryGet(slot, out var row) && row.UsesLeft == entry.Uses
                    && row.InitialUses == _book.InitialOf(entry.Player, entry.Key))
                {
                    // The cooldown decays on the host clock, so the remaining seconds are re-read
                    // from the capture taken at Now.
                    row.CooldownRemaining = (float)entry.CooldownRemaining;
                    OrdnanceNetwork.SlotRows.Refresh(slot, row);
                    continue;
                }
                WriteSlot(entry.Player, entry.Key, entry.Uses, entry.CooldownRemaining);
            }
            Deliveries.RefreshRows();
            GearPayload.RefreshRows();
            // Refresh the state rows the host keeps through each payload type's own refresher.
            _refreshed.Clear();
            // The keys are copied first, so rows can be refreshed without walking the live key
            // collection.
            _refreshed.AddRange(OrdnanceNetwork.StateRows.Rows.Keys);
            foreach (var key in _refreshed)
                if (OrdnanceApi.TryGetType(key.Type, out var type) && OrdnanceNetwork.StateRows.TryGet(key, out var bytes))
                    try
                    {
                        // The payload receives a clone, so it cannot alter the stored bytes in
                        // place.
                        OrdnanceNetwork.StateRows.Refresh(key, type.Payload.RefreshState(key.Thrower, key.ThrowId, key.Tag, (byte[])bytes.Clone()));
                    }
                    catch (Exception exception)
                    {
                        Plugin.Logger.ErrorOnce("Payload state refresh failed; the kept state stays as it was: " + exception.Message);
                    }
        }

        /// <summary>The host's Ready did not arrive by the deadline: say so locally.</summary>
        internal void PeerSilent(ulong peer)
        {
            // Only a client reacts, and only to silence from the current master.
            if (!_inLevel || ForgeCore.Session.IsHost || peer != ForgeCore.GameEvents.Master)
                return;
            Plugin.Logger.ErrorOnce("The host does not answer for Forge Ordnance; call-ins stay off for this level.");
            Notice?.Invoke(OrdnanceText.T("notice.hostSilent"));
        }

        internal void HostChanged()
        {
            TakeOverHost(false);
        }

        internal void MigrationCompleted()
        {
            TakeOverHost(true);
        }

        private void TakeOverHost(bool migration)
        {
            // Shared by HostChanged and MigrationCompleted. A plain host change with the same
            // master is ignored, while a migration always rebuilds.
            if (!_inLevel)
                return;
            var master = SNetwork.SNet.Master?.Lookup ?? 0UL;
            if (master == _master && !migration)
                return;
            _master = master;
            _submission.Reset();
            // The loadout snapshot contained the old authority's idea of who had what. It must not
            // stay visible until some unrelated slot row happens to be written.
            _loadoutDefinitions = null;
            _scheduler.Clear();
            _hostBeacons.Clear();
            // Presentation objects may belong to the old authority; repair starts from a clean surface.
            PresentationReset?.Invoke(true);
            // Every peer clears its local view. Only the new host goes on to rebuild the published
            // rows below.
            if (!ForgeCore.Session.IsHost)
                return;
            // The old host's accepted list did not survive; anything still published is stale and
            // would read as this host's own word if someone asked.
            OrdnanceNetwork.CallRows.Clear();
            OrdnanceNetwork.StateRows.Clear();
            SeedDeveloperCalls();
            ApplyAuthoredLoadouts();
            // skipArrived leaves out level-start drops whose StartedRows entry shows they already
            // arrived.
            ScheduleLevelStartDrops(false, true);
            GearPayload.TakeOver();
        }

        /// <summary>
        /// Host only: publish the slot book's snapshot together with the caller's content as the
        /// checkpoint record.
        /// </summary>
        internal void PublishCheckpoint(byte[] content)
        {
            // Only the host in a level writes the checkpoint. The slot half is captured at Now, so
            // cooldowns are stored as seconds remaining.
            if (!_inLevel || !ForgeCore.Session.IsHost)
                return;
            OrdnanceNetwork.Checkpoint.Publish(CheckpointCopy.Join(_book.Capture(Now).Encode(), content));
        }

        /// <summary>
        /// The caller's content from the current checkpoint record, or null when the record does not split.
        /// </summary>
        internal static byte[] CheckpointContent
        {
            get
            {
                // TrySplit separates the record into the slot snapshot part and the caller's part.
                // Only the caller's part is returned.
                if (!CheckpointCopy.TrySplit(OrdnanceNetwork.Checkpoint.Value, out _, out var content))
                    return null;
                return content;
            }
        }

        /// <summary>
        /// Restore the slot book from the checkpoint record after a reload; the host then clears its
        /// accepted calls, kept payload states and level-start records and publishes loadouts and
        /// level-start drops again.
        /// </summary>
        internal void CheckpointReloaded()
        {
            // Runs on every peer, so each one restores the same book from the shared record.
            if (!_inLevel)
                return;
            _loadoutDefinitions = null;
            _scheduler.Clear();
            _hostBeacons.Clear();
            // When the record does not split, slotBytes stays as the out default, and the book is
            // restored from whatever that decodes to.
            CheckpointCopy.TrySplit(OrdnanceNetwork.Checkpoint.Value, out var slotBytes, out _);
            // An undecodable snapshot restores an empty book rather than leaving stale entries.
            _book.Restore(SlotSnapshot.Decode(slotBytes) ?? new SlotSnapshot(Array.Empty<SlotSnapshot.Entry>()), Now);
            _presented.Clear();
            PresentationReset?.Invoke(false);
            if (!ForgeCore.Session.IsHost)
                return;
            // Accepted calls, kept payload states and level-start records do not survive the load.
            OrdnanceNetwork.CallRows.Clear();
            OrdnanceNetwork.StateRows.Clear();
            // Clearing StartedRows lets ScheduleLevelStartDrops(true) queue every level-start drop
            // again, with no wait.
            OrdnanceNetwork.StartedRows.Clear();
            ApplyAuthoredLoadouts();
            // ToList snapshots the players before WritePlayer publishes each one's loadout and
            // slots.
            foreach (var player in _book.Players.ToList())
                WritePlayer(player);
            ScheduleLevelStartDrops(true);
        }

        /// <summary>Submit the loadout when due; on the host, drop stale beacons and deliver due summons.</summary>
        internal void Tick(float now)
        {
            // The loadout submission runs on every peer, before the host-only checks below.
            TrySubmitLoadout();
            if (!_inLevel || !ForgeCore.Session.IsHost || _deliveringDue)
                return;
            // The loop walks backwards, so RemoveAt never shifts an entry that is still unvisited.
            for (int i = _hostBeacons.Count - 1; i >= 0; i--)
            {
                var (_, ball) = _hostBeacons[i];
                if (ball.Gone || ball.Age(now) > BeaconLifetime)
                    _hostBeacons.RemoveAt(i);
            }
            _scheduler.TakeDue(now, _due);
            if (_due.Count == 0)
                return;
            // The flag stays set while payloads run, and finally clears both the flag and the
            // batch even when Arrive throws.
            _deliveringDue = true;
            try
            {
                foreach (var summon in _due)
                    Arrive(summon);
            }
            finally
            {
                _due.Clear();
                _deliveringDue = false;
            }
        }


        /// <summary>
        /// A host names the mismatched peer by nickname, or by lookup when unknown. A client
        /// reports only a mismatch with the current master and ignores any other.
        /// </summary>
        internal void Mismatch(ulong player)
        {
            string line;
            if (ForgeCore.Session.IsHost)
            {
                line = OrdnanceText.T("notice.peerMismatch",
                    SNetwork.SNet.TryGetPlayer(player, out var who) && who != null ? who.NickName : player.ToString());
            }
            else if (SNetwork.SNet.Master != null && SNetwork.SNet.Master.Lookup == player)
            {
                line = OrdnanceText.T("notice.selfMismatch");
            }
            else
            {
                return;
            }
            UIKit.PostChatNotice(line);
            Notice?.Invoke(line);
        }

        // --- answers ------------------------------------------------------------------------

        private static Rejection ReasonOf(NetAnswer answer) =>
            answer.Body.Length == 1 ? (Rejection)answer.Body[0] : Rejection.None;

        /// <summary>
        /// Rejection.None means accepted and shows nothing. A non-zero throw id also raises
        /// ThrowRejected so that throw's presentation can end.
        /// </summary>
        private void Refuse(Rejection reason, uint throwId = 0)
        {
            if (reason == Rejection.None)
                return;
            Notice?.Invoke(OrdnanceText.T("notice.refused", OrdnanceText.Reason(reason)));
            if (throwId != 0)
                ThrowRejected?.Invoke(throwId);
        }

        // --- senders ------------------------------------------------------------------------

        private void TrySubmitLoadout()
        {
            // _submission decides whether a send is due, given host readiness and whether a call
            // is in progress.
            if (!_inLevel || !_submission.Due(OrdnanceNetwork.Channel.HostReady, CallInProgress()))
                return;
            if (!LobbyRules.TrySubmissionKeys(out var keys))
                return;
            // Marked as sent before the ask goes out. A transport failure calls Changed below,
            // which makes the submission due again on a later Tick.
            _submission.Sent();
            // Host owns the roster: its own loadout is accepted directly, every other peer's is a
            // row the host validates.
            if (ForgeCore.Session.IsHost)
            {
                Refuse(HostAcceptLoadout(Local, keys));
            }
            else
            {
                var row = LoadoutRow.From(keys);
                OrdnanceNetwork.Loadout.AskHost(NetBody.Of(ref row), answer =>
                {
                    // An answer carries a one-byte rejection. Accepted needs nothing, and any
                    // other status counts as a failed send to retry.
                    if (answer.Status == NetAnswerStatus.Answered)
                        Refuse(ReasonOf(answer));
                    else if (answer.Status != NetAnswerStatus.Accepted)
                        _submission.Changed();
                }, 10d);
            }
        }

        // --- host: validated entry points -----------------------------------------------------

        internal void ServeLoadout(NetAsk ask)
        {
            // HostServes checks the sender before the body is read at all.
            if (!HostServes("A loadout", ask.From))
                return;
            // The rejection byte is the whole answer, which ReasonOf on the client reads back.
            ask.Answer(new[] { (byte)DecideLoadout(ask.From, ask.Body) });
        }

        private Rejection DecideLoadout(ulong sender, byte[] body)
        {
            // With LobbyPicker off the level's own loadouts decide, so a peer's choice is ignored.
            if (!OrdnanceContent.Rules.LobbyPicker)
            {
                // Answers None, so the peer shows no refusal although nothing changed.
                Plugin.Logger.ErrorOnce("Loadout from " + NameOf(sender)
                    + " ignored: this level has LobbyPicker off; the level's Loadouts decide.");
                return Rejection.None;
            }
            // A row whose ToKeys returns null claims more entries than allowed and is refused as
            // invalid.
            if (!NetBody.TryRead<LoadoutRow>(body, out var row) || row.ToKeys() == null)
            {
                Plugin.Logger.ErrorOnce("Loadout from " + sender + " is malformed (the limit is " + OrdnanceId.MaxLoadout + " entries). Refused.");
                return Rejection.LoadoutInvalid;
            }
            return HostAcceptLoadout(sender, row.ToKeys());
        }

        /// <summary>
        /// The one place a loadout enters the book, for the host's own submission, peer rows and
        /// authored loadouts alike. A refused loadout leaves the book and rows unchanged.
        /// </summary>
        private Rejection HostAcceptLoadout(ulong player, IReadOnlyList<uint> keys)
        {
            // The host's own rules decide, for every peer's row.
            var rules = OrdnanceContent.Rules;
            var check = LoadoutValidator.Validate(keys, OrdnanceContent.Set, rules);
            if (!check.Ok)
            {
                Plugin.Logger.ErrorOnce("Loadout of " + NameOf(player) + " refused (" + check.Reason + "): " + check.Detail);
                return check.Reason;
            }
            // UsesMultiplier scales each slot's initial uses as the book records them.
            _book.SetLoadout(player, check.Accepted, rules.UsesMultiplier);
            // Publishes the new loadout row and a fresh slot row for each key, so clients see
            // both.
            WritePlayer(player);
            return Rejection.None;
        }

        private void ApplyAuthoredLoadout(ulong player)
        {
            // Authored loadouts apply only when the lobby picker is off; with it on, players
            // choose their own.
            if (!_inLevel || !ForgeCore.Session.IsHost || OrdnanceContent.Rules.LobbyPicker)
                return;
            // A player the session cannot find gets slot index -1 for the authored lookup.
            var slot = SNetwork.SNet.TryGetPlayer(player, out var who) && who != null ? who.PlayerSlotIndex() : -1;
            var ids = AuthoredLoadouts.For(OrdnanceContent.Rules.Loadouts, slot) ?? Array.Empty<string>();
            var keys = new List<uint>();
            // Ids that the current set does not contain are dropped silently before validation.
            foreach (var id in ids)
                if (OrdnanceContent.Set.TryGetById(id, out var definition))
                    keys.Add(definition.Key);
            var answer = HostAcceptLoadout(player, keys);
            // Only the local player's refusal becomes a notice. Other players' refusals are only
            // logged by HostAcceptLoadout.
            if (player == Local)
                Refuse(answer);
        }

        private void ApplyAuthoredLoadouts()
        {
            var players = SNetwork.SNet.SessionHub?.PlayersInSession;
            if (players == null)
                return;
            for (int i = 0; i < players.Count; i++)
            {
                var who = players[i];
                // Bots get no loadout.
                if (who != null && !who.IsBot)
                    ApplyAuthoredLoadout(who.Lookup);
            }
        }

        // --- receivers ------------------------------------------------------------------------

        internal void OnLoadoutRow(ulong player, LoadoutRow row, bool present)
        {
            // The host ignores these rows, because it writes them from its own book.
            if (!_inLevel || !present || ForgeCore.Session.IsHost)
                return;
            var keys = row.ToKeys();
            if (keys == null)
            {
                Plugin.Logger.ErrorOnce("Loadout row from the host claims " + row.Count + " entries; ignored.");
                return;
            }
            // Keys this install does not know are left out, so a mismatched install still keeps
            // the calls it can resolve.
            var kept = keys.Where(k => OrdnanceContent.Set.TryGet(k, out _)).ToList();
            if (kept.Count != keys.Length)
                Plugin.Logger.ErrorOnce("The host's loadout for " + player + " names call-ins this install does not have; those are left out.");
            _book.ApplyLoadout(player, kept);
        }

        internal void OnSlotRow(SlotKey slot, SlotRow row, bool present)
        {
            if (!_inLevel || !present)
                return;
            // Clients mirror the host's slot state. Now anchors the received remaining cooldown to
            // this peer's clock.
            if (!ForgeCore.Session.IsHost)
                _book.Apply(slot.Player, slot.Key, row.UsesLeft, row.InitialUses, row.CooldownRemaining, Now);
        }

        internal void OnSentryRow(ushort replicator, SentryRow row, bool present)
        {
            if (!_inLevel || !present)
                return;
            GearPayload.ApplyExpiry(replicator, row);
        }

        internal void OnDeliveryRow(DeliveryKey delivery, DeliveryRow row, bool present)
        {
            if (_inLevel && present)
                Deliveries.Apply(delivery, row);
        }

        internal void OnStateRow(StateKey state, byte[] bytes)
        {
            // State rows are only delivered inside a level.
            if (!_inLevel || bytes == null || !OrdnanceApi.TryGetType(state.Type, out var type))
                return;
            // The final flag is true when the call has not yet been presented on this peer, for
            // example when state arrives before the call row.
            OrdnanceApi.Deliver(type, new OrdnancePayloadData(state.Thrower, state.ThrowId, state.Tag, (byte[])bytes.Clone(), !_presented.Contains(new CallKey(state.Thrower, state.ThrowId))));
        }

        private void WritePlayer(ulong player)
        {
            OrdnanceNetwork.LoadoutRows.Set(player, LoadoutRow.From(_book.LoadoutOf(player)));
            foreach (var key in _book.LoadoutOf(player))
                WriteSlot(player, key);
        }

        /// <summary>
        /// Gives the use back in the book with the given cooldown, then republishes the slot row.
        /// </summary>
        internal void RefundCall(ulong player, uint key, double cooldownSeconds)
        {
            _book.Refund(player, key, Now, cooldownSeconds);
            WriteSlot(player, key);
        }

        internal void PostNotice(string text) => Notice?.Invoke(text);

        private void WriteSlot(ulong player, uint key)
        {
            // Nothing is written when the book holds no such slot.
            if (_book.TryGet(player, key, Now, out var uses, out var cooldown))
                WriteSlot(player, key, uses, cooldown);
        }

        private void WriteSlot(ulong player, uint key, int uses, double cooldown)
        {
            var slot = new SlotKey(player, key);
            // When no old row exists, old is the default and Write starts at 1. The unchecked
            // addition wraps at the maximum instead of throwing.
            OrdnanceNetwork.SlotRows.TryGet(slot, out var old);
            OrdnanceNetwork.SlotRows.Set(slot, new SlotRow
            {
                UsesLeft = uses,
                CooldownRemaining = (float)cooldown,
                // The initial count is host-owned and travels with the row, not recomputed per reader.
                InitialUses = _book.InitialOf(player, key),
                Write = unchecked(old.Write + 1),
            });
        }

        // --- landings -----------------------------------------------------------------------

        internal void ReportLanding(LandingMessage message)
        {
            // The host decides its own landing directly; a client asks the host and reports the
            // answer.
            if (ForgeCore.Session.IsHost)
            {
                // The host's own report goes through the same decision as any peer's.
                Refuse(DecideLanding(Local, message), message.ThrowId);
                return;
            }
            uint throwId = message.ThrowId;
            OrdnanceNetwork.Landing.AskHost(NetBody.Of(ref message), answer =>
            {
                // A transport failure with no host or a timeout counts as NoAnswer, so the throw
                // still ends. Accepted needs no action.
                if (answer.Status == NetAnswerStatus.Answered)
                    Refuse(ReasonOf(answer), throwId);
                else if (answer.Status is NetAnswerStatus.NoHost or NetAnswerStatus.TimedOut)
                    Refuse(Rejection.NoAnswer, throwId);
            }, 10d);
        }

        internal void ServeLanding(NetAsk ask)
        {
            if (!HostServes("A ball landing", ask.From))
                return;
            ask.Answer(new[]
            {
                NetBody.TryRead<LandingMessage>(ask.Body, out var message)
                    ? (byte)DecideLanding(ask.From, message)
                    : (byte)Rejection.Malformed,
            });
        }

        /// <summary>
        /// The host's decision on a landing. A tracked beacon of the sender must match the report,
        /// the validator must pass, and then the use is spent and the summon is queued. The order
        /// matters: the beacon is removed, the use consumed, the slot republished, then the summon,
        /// floor and call rows are written.
        /// </summary>
        private Rejection DecideLanding(ulong sender, LandingMessage message)
        {
            if (!OrdnanceContent.Set.TryGet(message.Key, out var definition))
                return Rejection.UnknownDefinition;
            var rules = OrdnanceContent.Rules;
            // Computed here, not carried by the sender: no throw, no summon, whatever was sent.
            Vector3 snapped = default;
            // A beacon matches only when it belongs to the sender, still exists, is within
            // BeaconLifetime, carries the reported non-zero replicator and lies within
            // ThrowTolerance of the finite reported landing. For example, a beacon at (0,0,0)
            // matches a report at (5,0,5), about 7.07 away, but not one at (6,0,6), about 8.49
            // away.
            var ball = _hostBeacons
                .Where(b => b.Thrower == sender && !b.Ball.Gone && b.Ball.Age(Time.time) <= BeaconLifetime)
                .Select(b => b.Ball)
                .FirstOrDefault(b => message.Replicator != 0
                    && b.Replicator == message.Replicator
                    && message.Landing.IsFinite && Vector3.Distance(b.Position, ToVector(message.Landing)) <= ThrowTolerance);
            // With no matching beacon the origin is NaN and the landing is the zero vector. Both
            // go to the validator as they are.
            var origin = ball?.Origin ?? new Vec3(float.NaN, float.NaN, float.NaN);
            var landing = ball?.Position ?? default;
            var landingAt = new Vec3(landing.x, landing.y, landing.z);
            // snapped is filled only by the resolve callback the validator runs, and the summon
            // below is placed at that snapped point.
            var verdict = ThrowValidator.Evaluate(_book, rules.CallMenu, sender, message.Key,
                origin, landingAt, Now, rules.MaxThrowDistance,
                () => TryResolve(landingAt, out snapped, out _));
            if (verdict != Rejection.None)
                return verdict;
            // Removing the matched beacon means one beacon can back at most one accepted landing.
            _hostBeacons.RemoveAll(b => ReferenceEquals(b.Ball, ball));
            // The use is spent here; no path grants a use for free.
            _book.Consume(sender, message.Key, Now, definition.Cooldown * rules.CooldownMultiplier);
            WriteSlot(sender, message.Key);
            // Thrower summons arrive at Now plus the definition's CallInDelay and are not
            // developer drops.
            _scheduler.Add(new PendingSummon(sender, message.ThrowId, message.Key,
                snapped.x, snapped.y, snapped.z, Now + definition.CallInDelay,
                false, OrdnanceArrivalMode.Drop, 0, -1, null));
            // Accepted calls floor the thrower's allocations: this id is spent, so the next
            // accepted throw must allocate above it or a reused id is silently discarded.
            // Monotone (never lower): a late or retried landing keeps the floor where it was.
            if (message.ThrowId > (OrdnanceNetwork.FloorRows.TryGet(sender, out var floor) ? floor : 0))
                OrdnanceNetwork.FloorRows.Set(sender, message.ThrowId);
            OrdnanceNetwork.CallRows.Set(new CallKey(sender, message.ThrowId),
                new CallRow { Key = message.Key, Landing = new Vec3(snapped.x, snapped.y, snapped.z), Delay = (float)definition.CallInDelay });
            return Rejection.None;
        }

        internal void OnCallRow(CallKey call, CallRow row, bool present)
        {
            if (!_inLevel || !present)
                return;
            // Malformed rows are rejected before the call is marked presented, so a later valid
            // row can still present it.
            if (!row.Landing.IsFinite || !float.IsFinite(row.Delay) || row.Delay < 0f)
            {
                Plugin.Logger.ErrorOnce("Malformed accepted call from the host.");
                return;
            }
            // HashSet.Add returns false for a call already presented, so a replayed or repeated
            // row starts nothing a second time.
            if (!_presented.Add(call))
                return;
            if (!OrdnanceContent.Set.TryGet(row.Key, out var definition))
            {
                Plugin.Logger.ErrorOnce("Accepted call names unknown definition key " + row.Key.ToString("x8") + ".");
                return;
            }
            // OnBeaconLanded plays on every peer, the caller included.
            if (OrdnanceApi.TryGetPayload(definition.PayloadType, out var payload))
                try
                {
                    payload.OnBeaconLanded(new OrdnancePresentation(definition, ToVector(row.Landing), Vec.Identity,
                        call.Thrower, call.ThrowId, row.Delay, OrdnanceArrivalMode.Drop));
                }
                catch (Exception exception)
                {
                    Plugin.Logger.ErrorOnce("Payload '" + definition.PayloadType + "' OnBeaconLanded failed: " + exception);
                }
            // The event fires even when the payload is unregistered or its hook threw.
            BeaconStarted?.Invoke(call, row, definition);
        }

        // --- summons --------------------------------------------------------------------------

        private void Arrive(PendingSummon summon)
        {
            var position = new Vec3(summon.X, summon.Y, summon.Z);
            Quaternion rotation = Vec.Identity;
            var call = new CallKey(summon.Thrower, summon.ThrowId);
            // The accepted-call row is withdrawn before delivery is attempted, whatever the
            // outcome.
            OrdnanceNetwork.CallRows.Remove(call);
            // An unknown key logs and returns without marking the call presented or reporting
            // failure.
            OrdnanceContent.Set.TryGet(summon.Key, out var definition);
            if (definition == null)
            {
                Plugin.Logger.ErrorOnce("A due call names unknown definition key " + summon.Key.ToString("x8") + ".");
                return;
            }
            var failureText = summon.Developer ? "Developer drop '" + definition.Id + "' (call " + summon.ThrowId + ")"
                : "Call '" + definition.Id + "' (throw " + summon.ThrowId + ")";
            // The request is accepted and its use spent; arrival decides only delivery.
            _presented.Add(call);
            try
            {
                if (!OrdnanceApi.TryGetPayload(definition.PayloadType, out var payload))
                    throw new InvalidOperationException("Payload type '" + definition.PayloadType + "' is not registered.");
                PlayerAgent target = null;
                Vector3 resolved;
                AIG_CourseNode node;
                // Developer drops use their stored yaw and must still sit on a course node of
                // their dimension. Thrower calls face away from the thrower.
                if (summon.Developer)
                {
                    resolved = ToVector(position);
                    if (!DeveloperNode(resolved, summon.Dimension, out node, out var problem))
                        throw new InvalidOperationException(problem);
                    rotation = Quaternion.Euler(0f, summon.Yaw, 0f);
                }
                else
                {
                    // The landing snapped server-side is the truth; TryResolve snapping again on an
                    // already-snapped point must land on the same node.
                    if (!TryResolve(position, out resolved, out node) || node == null)
                        throw new InvalidOperationException("The landing point no longer resolves to a course node.");
                    target = ForgeCore.Level.PlayerByLookup(summon.Thrower);
                    if (target != null)
                    {
                        // The direction is flattened to the horizontal. For example, a thrower at
                        // (0,0,0) and a landing at (3,5,4) give (3,0,4), so the summon faces along
                        // (0.6,0,0.8).
                        var direction = resolved - target.transform.position;
                        direction.y = 0f;
                        // A squared length of 0.01 means under 0.1 units apart. That is too close
                        // for a stable direction, so the rotation stays at identity.
                        if (Vec.SqrLength(direction) > 0.01f)
                            rotation = Quaternion.LookRotation(direction.normalized);
                    }
                }
                payload.Execute(new OrdnanceExecution(definition, resolved, rotation, node, target,
                    summon.Thrower, summon.ThrowId, summon.Arrival, summon.Overrides));
            }
            catch (Exception exception)
            {
                // The accepted call's use stays spent: the catalog promises uses, not that every use
                // succeeds at its destination.
                Plugin.Logger.ErrorOnce(failureText + (summon.Developer ? "" : " from " + NameOf(summon.Thrower))
                    + " failed on arrival" + (summon.Developer ? "" : " (the use stays spent)") + ": " + exception);
                // On failure nothing is broadcast as arrived; Deliveries reports the failed call
                // instead.
                Deliveries.ReportFailure(summon.Thrower, summon.ThrowId);
                return;
            }
            // A level-start drop is recorded only once it actually arrived.
            if (summon.Developer && DeveloperDrops.IsLevelStartCall(summon.ThrowId))
                OrdnanceNetwork.StartedRows.Set(summon.ThrowId, 1);
            // The arrival carries the unsnapped stored position and the yaw actually used, so
            // peers present it where the host delivered.
            var message = new ArrivedMessage
            {
                Thrower = summon.Thrower,
                ThrowId = summon.ThrowId,
                Key = summon.Key,
                Landing = position,
                Yaw = rotation.eulerAngles.y,
                Arrival = (byte)summon.Arrival,
            };
            OrdnanceNetwork.Arrived.Broadcast(message);
            // The host presents the arrival itself through the same path the broadcast drives on
            // clients.
            ApplyArrived(message);
        }

        private void ScheduleLevelStartDrops(bool reschedule = false, bool skipArrived = false)
        {
            foreach (var drop in OrdnanceContent.Rules.Drops)
                if (drop.When == DropWhen.LevelStart)
                {
                    var call = DeveloperDrops.LevelStartCall(drop.Name);
                    // Level-start drops already recorded as arrived are not dropped again.
                    if (skipArrived && OrdnanceNetwork.StartedRows.Rows.ContainsKey(call))
                        continue;
                    // A reschedule queues with no wait; otherwise the drop's own Delay applies.
                    // The cause text is only for the log line.
                    ScheduleDrop(drop, drop.Where, reschedule ? 0d : drop.Delay, reschedule || skipArrived ? "level start, again" : "level start", call);
                }
        }

        /// <summary>Fire the authored drop a level event deliberately triggered (type 75000). The
        /// event's own place stands in when the drop authored none.</summary>
        internal void FireEventDrop(string name, DropWhere eventPlace, float wait)
        {
            if (!_inLevel || !ForgeCore.Session.IsHost)
                return;
            OrdnanceLevelDrop authored = null;
            // The first event drop with a matching name is used.
            foreach (var drop in OrdnanceContent.Rules.Drops)
                if (drop.When == DropWhen.Event && drop.Name == name) { authored = drop; break; }
            if (authored == null)
            {
                Plugin.Logger.ErrorOnce("Ordnance drop event (type " + DeveloperDrops.EventType + ") names drop '" + name + "' in WorldEventObjectFilter, but level '" + (ForgeCore.Level.ActiveKey ?? "?") + "' has no event drop of that name (neither in Settings.forge nor from DeclareLevel); nothing is dropped.");
                return;
            }
            ScheduleDrop(authored, authored.Where ?? eventPlace, wait, "level event");
        }

        /// <summary>
        /// Resolves where a drop goes and queues it. Every failure is logged and nothing is queued.
        /// A problem string from DropPlacement, or an InvalidOperationException, both count as not
        /// placed.
        /// </summary>
        private void ScheduleDrop(OrdnanceLevelDrop drop, DropWhere @where, double wait, string cause, uint call = 0)
        {
            var what = "Developer drop '" + drop.Name + "' (" + drop.Ordnance + ", " + cause + ")";
            if (!OrdnanceContent.Set.TryGetById(drop.Ordnance, out var definition))
            {
                Plugin.Logger.ErrorOnce(what + " not placed: '" + drop.Ordnance + "' is not a loaded call-in.");
                return;
            }
            Vec3 at;
            string problem;
            try { problem = DropPlacement.Resolve(where, out at); }
            catch (InvalidOperationException exception) { problem = exception.Message; at = default; }
            if (problem != null)
            {
                Plugin.Logger.ErrorOnce(what + " not placed at " + where + ": " + problem + ".");
                return;
            }
            var position = ToVector(at);
            if (!ScheduleAt(definition, position, where.Dimension, drop.Arrival, drop.Yaw, wait, drop.Overrides, out problem, call))
                Plugin.Logger.ErrorOnce(what + " not placed at " + ForgeCore.Log.Pos(position) + ": " + problem + ".");
        }

        private bool ScheduleAt(OrdnanceDefinition definition, Vector3 position, int dimension,
            OrdnanceArrivalMode arrival, float yaw, double wait,
            System.Collections.Generic.IReadOnlyDictionary<string, double> overrides,
            out string problem, uint call = 0)
        {
            // The node check runs at scheduling time, and Arrive checks it again on delivery.
            if (!DeveloperNode(position, dimension, out _, out problem))
                return false;
            // Developer summons carry thrower 0. A level-start drop passes its fixed call id, so
            // StartedRows can recognise it; any other drop draws the next id from the counter.
            _scheduler.Add(new PendingSummon(0, call != 0 ? call : DeveloperDrops.NextCall(ref _developerCalls), definition.Key,
                position.x, position.y, position.z, Now + wait,
                true, arrival, yaw, dimension, overrides));
            return true;
        }

        /// <summary>
        /// Public host entry for placing ordnance immediately. The first failing check sets reason,
        /// and only a successful ScheduleAt returns true; if ScheduleAt fails, its problem becomes
        /// the reason.
        /// </summary>
        internal bool Place(string ordnanceId, Vector3 position, float yaw, OrdnanceArrivalMode arrival, int dimension,
            System.Collections.Generic.IReadOnlyDictionary<string, double> overrides, out string reason)
        {
            reason = "";
            if (!ForgeCore.Session.IsHost)
            {
                reason = "only the host places ordnance; check ForgeCore.Session.IsHost first";
                return false;
            }
            var what = "Place '" + ordnanceId + "'";
            if (!_inLevel)
                reason = "not in a level";
            else if (!OrdnanceContent.Set.TryGetById(ordnanceId, out var definition))
                reason = "'" + ordnanceId + "' is not a loaded call-in";
            else if (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z) || !float.IsFinite(yaw))
                reason = "the position and yaw must be finite";
            else if (!Enum.IsDefined(typeof(OrdnanceArrivalMode), arrival))
                reason = "unknown arrival mode";
            else if (arrival == OrdnanceArrivalMode.Direct && !OrdnanceApi.SupportsDirect(definition.PayloadType))
                reason = "payload " + definition.PayloadType + " cannot arrive Direct";
            else if (overrides != null && OrdnanceApi.CheckOverrides(definition, overrides) is string unknown)
                reason = "Overrides." + unknown;
            // The copy isolates this request from later changes to the caller's dictionary.
            else if (ScheduleAt(definition, position, dimension, arrival, yaw, 0d,
                     overrides is null ? null : new System.Collections.Generic.Dictionary<string, double>(overrides), out reason))
                return true;
            Plugin.Logger.Error(what + " refused: " + reason + ".");
            return false;
        }

        /// <summary>
        /// Requires a course node within 2 m of the point. A dimension below zero accepts any area;
        /// otherwise the node's area must equal it.
        /// </summary>
        private static bool DeveloperNode(Vector3 position, int dimension, out AIG_CourseNode node, out string problem)
        {
            problem = "";
            // Within two metres of a course node, in the requested dimension when one is given.
            if (ForgeCore.Level.CourseNodeAt(position, 2f, out node, out var area, dimension)
                && node != null
                && (dimension < 0 || area == dimension))
                return true;
            problem = "the point is not inside any area" + (dimension < 0 ? "" : " of dimension " + dimension) + " (no course node within "
                + "2 m)";
            node = null;
            return false;
        }

        // --- arrivals -------------------------------------------------------------------------

        internal void OnArrived(ulong sender, ArrivedMessage message)
        {
            // Arrivals are applied only from the host while in a level.
            if (FromHost(sender))
                ApplyArrived(message);
        }

        private void ApplyArrived(ArrivedMessage message)
        {
            // Arrival bytes above Direct, or a non-finite landing, are dropped as malformed.
            if (message.Arrival > (byte)OrdnanceArrivalMode.Direct || !message.Landing.IsFinite)
            {
                Plugin.Logger.ErrorOnce("Malformed arrival from the host for call " + message.ThrowId + ".");
                return;
            }
            // Marked presented before the definition lookup, so later state for this call is never
            // flagged as first.
            _presented.Add(new CallKey(message.Thrower, message.ThrowId));
            if (!OrdnanceContent.Set.TryGet(message.Key, out var definition))
                return;
            // Keeps the last 16 arrivals, dropping the oldest first.
            if (Arrivals.Count == 16)
                Arrivals.RemoveAt(0);
            Arrivals.Add(definition.Id + " call " + message.ThrowId + " " + (OrdnanceArrivalMode)message.Arrival + " at " + ForgeCore.Log.Pos(ToVector(message.Landing)));
            if (OrdnanceApi.TryGetPayload(definition.PayloadType, out var payload))
                try
                {
                    payload.OnArrived(new OrdnancePresentation(definition, ToVector(message.Landing),
                        Quaternion.Euler(0f, message.Yaw, 0f), message.Thrower, message.ThrowId, 0f, (OrdnanceArrivalMode)message.Arrival));
                }
                catch (Exception exception)
                {
                    Plugin.Logger.ErrorOnce("Payload '" + definition.PayloadType + "' OnArrived failed: " + exception);
                }
            BeaconArrived?.Invoke(message, definition);
        }

        internal void OnFailed(ulong sender, CallKey call)
        {
            // Failures are accepted only from the host while in a level.
            if (FromHost(sender))
                DeliveryFailed(call.Thrower, call.ThrowId);
        }

        /// <summary>A call the host accepted could not be delivered.</summary>
        internal void DeliveryFailed(ulong thrower, uint throwId)
        {
            Deliveries.Failed(thrower, throwId);
            BeaconFailed?.Invoke(thrower, throwId);
            if (thrower == Local)
                Notice?.Invoke(OrdnanceText.T("notice.deliveryFailed"));
        }

        internal void OnPayloadData(ulong sender, byte[] body)
        {
            if (!FromHost(sender))
                return;
            // The body starts with a StateKey read straight from the bytes, and the payload state
            // follows it.
            if (body.Length < OrdnanceApi.StateKeyBytes)
            {
                Plugin.Logger.ErrorOnce("Malformed payload data from the host (" + body.Length + " bytes).");
                return;
            }
            var key = MemoryMarshal.Read<StateKey>(body);
            if (!OrdnanceApi.TryGetType(key.Type, out var type))
                return;
            // Live payload data is never flagged as first, unlike state replayed through
            // OnStateRow.
            OrdnanceApi.Deliver(type, new OrdnancePayloadData(key.Thrower, key.ThrowId, key.Tag,
                body.AsSpan(OrdnanceApi.StateKeyBytes).ToArray(), false));
        }

        internal void OnClaimRequest(ulong sender, ClaimMessage message)
        {
            if (HostServes("A claim", sender))
                OrdnanceClaims.OnRequest(sender, message);
        }

        /// <summary>Host only, inside a level: serve a peer-made request. Control packets have no
        /// authenticated row, so sender identity is checked here before anything is mutated; every
        /// refusal leaves a diagnostic instead of a silent dead request.</summary>
        private bool HostServes(string what, ulong from)
        {
            // The checks run in order: in a level, is host, sender is a human player. The first
            // that fails becomes the logged reason.
            string why = !_inLevel ? "this peer is not in a level"
                : !ForgeCore.Session.IsHost ? "this peer is not the host"
                : !OrdnanceNetwork.Channel.IsPlayer(from) ? "the sender is not a human player here"
                : null;
            if (why == null)
                return true;
            // The fixed key makes ErrorOnce log ignored requests once, whatever their kind or
            // sender.
            Plugin.Logger.ErrorOnce("ordnance-request-ignored", what + " from " + NameOf(from) + " was ignored: " + why + ".");
            return false;
        }

        internal void OnClaimState(ulong sender, ClaimStateMessage message)
        {
            if (FromHost(sender))
                OrdnanceClaims.OnState(message);
        }

        private static Vector3 ToVector(Vec3 v) => new Vector3(v.X, v.Y, v.Z);

        private bool FromHost(ulong sender) => _inLevel && OrdnanceNetwork.Channel.FromHost(sender);

        private static string NameOf(ulong lookup)
        {
            return SNetwork.SNet.TryGetPlayer(lookup, out var who) && who != null
                ? who.NickName + " (" + lookup + ")"
                : lookup.ToString();
        }

        /// <summary>
        /// Snaps the landing within 2 units, then needs a course node within 1 unit of the snapped
        /// point. snapped keeps whatever TrySnap wrote even when no node is found.
        /// </summary>
        private static bool TryResolve(Vec3 landing, out Vector3 snapped, out AIG_CourseNode node)
        {
            node = null;
            if (!ForgeCore.Level.TrySnap(ToVector(landing), 2f, out snapped))
                return false;
            node = CourseNodeAt(snapped);
            return node != null;
        }

        private static AIG_CourseNode CourseNodeAt(Vector3 position)
        {
            // Searches all dimensions, since -1 is passed as the dimension.
            return ForgeCore.Level.CourseNodeAt(position, 1f, out var node, out _, -1) ? node : null;
        }
    }
}
