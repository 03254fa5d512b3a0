using System;
using System.Collections.Generic;
using System.Linq;
using Agents;
using ForgeCore;
using ForgeUI;
using Gear;
using GameData;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ForgeOrdnance.Arsenal;

internal static class HeavyWeapons
{
    /// <summary>Tuned copies of factory archetypes, keyed by marker, factory block and tuning.</summary>
    private static readonly Dictionary<string, ArchetypeDataBlock> OwnBlocks = new();

    /// <summary>Scaled copies of recoil blocks, keyed by marker, gear and scale.</summary>
    private static readonly Dictionary<string, RecoilDataBlock> OwnRecoil = new();

    private const float SwapTimeout = 6f;

    /// <summary>Worn gear is found by scanning each player's backpack at this interval.</summary>
    private const float SkinScanSeconds = 0.5f;
    private static float _nextSkinScan;

    /// <summary>A skin that outruns its model falls back to the gun; the model may still arrive late.</summary>
    private const float ModelWait = 1.5f;

    /// <summary>Gear parts finished per frame while a weapon is being swapped in or out.</summary>
    private const int PartsPerFrame = 3;

    private sealed class WornLook
    {
        internal ForgeVisual.GunMount Gun;
        internal string Heavy = "";
    }

    private static readonly Dictionary<nint, WornLook> Skins = new();

    private static readonly List<Rack> Racks = new();
    private static readonly HashSet<(ulong, uint)> UnavailableRacks = new();

    /// All projected heavy racks from one successful execution, the host's copy for duplicate recovery.
    private static readonly Dictionary<(ulong, uint), Dictionary<int, byte[]>> HostRacks = new();

    /// An adopted placement whose drop is still landing, so every bay opens together when that lands too.
    private static readonly List<Rack> HostOpenPending = new();
    private static readonly Dictionary<(ulong, uint), (SupplyPoint Point, byte[] Record)> Supplies = new();
    private static readonly Dictionary<(ulong, uint), SupplySnapshot> SavedSupplies = new();
    private static readonly Dictionary<(ulong, uint), (int, byte[])> Laid = new();
    private static readonly List<int> DueBays = new();
    private static readonly LoanBook Loans = new();
    private static readonly Dictionary<ulong, LauncherLoan> Launchers = new();
    private static readonly HashSet<ulong> AdoptedLaunchers = new();

    /// <summary>Set when this peer took over hosting: launchers it never handed out are adopted from the
    /// shooter's own backpack on their first shot.</summary>
    private static bool _adoptLaunchers;

    /// <summary>The identity the host granted this peer's launcher loan.</summary>
    private static Guid _launcherIdentity;

    private static Rack _promptRack;
    private static Phase _promptPhase;
    private static SpecialSlotLease _promptRefusal;
    private static int _promptLanguage = -1;
    private static string _promptText = "";
    private static string _promptKey = "";

    private static Phase _phase = Phase.None;
    private static HeavyParameters _lent;
    private static string _lentName;
    /// <summary>The name this feature takes the special slot under.</summary>
    private const string SlotOwner = "EvtaNix.ForgeOrdnance.Arsenal";

    private static ClaimInstall _claim;
    private static Gear.GearIDRange _expected;
    private static SpecialSlotLease _lease;
    /// <summary>The lease was suspended while the heavy weapon was in the player's hand; resuming brings it
    /// back into hand.</summary>
    private static bool _suspendedInHand;
    /// <summary>Set on resuming a lease that was suspended in hand; the next stashed frame unstashes the
    /// heavy weapon.</summary>
    private static bool _resumeInHand;
    private static bool _returnRequested;
    private static HeavyLoan _loan;
    private static float _phaseStarted;
    /// <summary>The heavy weapon's reserve and clip while it waits in the backpack.</summary>
    private static AmmoStash _heavyStash;

    /// <summary>When the switch key is accepted again after a swap.</summary>
    private static float _switchReadyAt;
    private const float SwitchCooldown = 0.5f;

    private enum Phase
    {
        None,
        Equipping,
        AwaitingCommit,
        Active,
        Returning,
        Reconciling,
        Stashed,
        Suspended,
    }

    private sealed class Rack
    {
        internal ulong Summoner;
        internal uint ThrowId;
        internal HeavyParameters Parameters;
        internal string Id = "";
        /// <summary>The call's definition; racks rebuilt from state have none.</summary>
        internal OrdnanceDefinition Definition;
        internal OrdnancePod Pod;
        internal OrdnanceClaimable Claim;
        internal int Bay;
        internal GameObject Look;
        internal UnityEngine.Vector3 Fallback;
        internal UnityEngine.Vector3 Landing;
        internal float Yaw;
        internal bool Presented;
        /// <summary>The launcher loan prepared at verification, recorded when the claim commits.</summary>
        internal LauncherLoan PendingLauncher;

        /// <summary>Whether the rack's claim has been taken.</summary>
        internal bool Taken => Claim?.IsTaken ?? false;
    }

    private static SpecialSlot Slot => ForgeCore.Gear.SpecialSlot;
    internal static string Marker(HeavyWeaponSpec spec) => spec.Marker;

    /// <summary>The heavy model a marked gear name stands for.</summary>
    private static bool TryMarker(string name, out string model) =>
        HeavyModels.TryMarkerId(name, out model);

    // ------------------------------------------------------------------
    // Loan state read by the rest of the mod
    // ------------------------------------------------------------------

    /// <summary>This peer's heavy launcher if its loan stands; the controller shoots through it.</summary>
    internal static HeavyParameters ActiveLauncher =>
        _phase == Phase.Active && _lent?.Spec.Grenade != null ? _lent : null;

    /// <summary>The loaned weapon's model while the loan is active; null otherwise.</summary>
    internal static string ActiveModel => _phase == Phase.Active ? _lent?.Spec.Model : null;
    internal static HomingSpec ActiveHoming => _phase == Phase.Active ? _lent?.Spec.Homing : null;

    /// <summary>The identity the host granted the launcher loan; empty while none is held.</summary>
    internal static Guid ActiveLauncherIdentity => _launcherIdentity;

    /// <summary>The host's check of a grenade shot against the shooter's launcher loan: held, aimed sanely
    /// and scheduled; the host then sets the shot's origin, velocity and damage.</summary>
    internal static bool AuthorizeGrenade(ulong sender, ref GrenadeShot shot, out float delay, out string reason)
    {
        delay = 0f;
        reason = "sender is not the shooter or not a human player";
        if (sender != shot.Shooter || !OrdnanceNetwork.Channel.IsPlayer(sender)) return false;
        reason = "no active host launcher loan";
        // An unknown shooter can still be accepted after a host change, but only by adopting the
        // loan from their own backpack.
        if (!Launchers.TryGetValue(sender, out var loan) && !TryAdoptLauncher(sender, shot.Loan, out loan))
            return false;
        var player = Level.PlayerByLookup(sender);
        reason = "launcher is not held by a live borrower";
        // The launcher must be the wielded special item, fully loaded, in a live player's
        // backpack. Any missing link refuses the shot.
        if (player == null || !player.Alive || player.Inventory?.WieldedItem?.ItemDataBlock?.inventorySlot !=
                InventorySlot.GearSpecial ||
            !PlayerBackpackManager.TryGetBackpack(player.Owner, out var backpack) || backpack == null ||
            !backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item == null || !item.IsLoaded)
            return false;
        var gear = item.GearIDRange;
        // The gear must match both the loan's checksum and its marker name. A different weapon in
        // the slot, or one renamed, cannot fire the loan.
        if (gear?.GetChecksum() != loan.GearChecksum || gear.PublicGearName != Marker(loan.Spec)) return false;
        var aim = new UnityEngine.Vector3(shot.VX, shot.VY, shot.VZ);
        reason = "invalid aim direction";
        // The aim must be close to a unit vector: a squared length between 0.9 and 1.1 means a
        // length between about 0.95 and 1.05. NaN and infinity fail the finite check first, so
        // they never reach the range test.
        if (!float.IsFinite(aim.SqrLength()) || aim.SqrLength() is < 0.9f or > 1.1f) return false;
        var muzzle = new UnityEngine.Vector3(shot.OX, shot.OY, shot.OZ);
        var eye = player.EyePosition;
        // Scheduling runs before the origin is moved, so it judges the muzzle distance the shooter
        // reported, not the corrected one.
        if (!loan.TrySchedule(shot.Loan, shot.Sequence, Time.time, (muzzle - eye).SqrLength(),
                out delay, out reason))
            return false;
        // A muzzle pushed through a wall would launch from its far side; a blocked muzzle fires from the eye.
        var origin = muzzle;
        var distance = (origin - eye).Length();
        // The distance guard keeps the division away from zero. A muzzle within 0.01 of the eye
        // keeps its reported origin without a wall check.
        if (distance > 0.01f && Grenades.Blocked(eye, (origin - eye) * (1f / distance), distance))
            origin = eye;
        shot.OX = origin.x; shot.OY = origin.y; shot.OZ = origin.z;
        // The host sets the velocity: a borrower's stick must not out-throw the launcher it was handed.
        var spec = loan.Spec.Grenade!;
        var velocity = aim.normalized * spec.Speed + Vec.Up * ModelWait;
        shot.VX = velocity.x; shot.VY = velocity.y; shot.VZ = velocity.z;
        // Damage and radius come from the loan's spec, not from the shooter's report.
        shot.Damage = spec.Damage;
        shot.Radius = spec.Radius;
        shot.TrueEdge = spec.TrueDamage ? spec.EdgeShare : -1f;
        return true;
    }
    internal static float HeldLength(ulong player)
    {
        var weapon = Level.PlayerByLookup(player)?.Inventory?.WieldedItem;
        return weapon && Skins.TryGetValue(weapon.Pointer, out var look) && look.Gun.Alive
            ? look.Gun.Hold.ShownLength
            : ForgeVisual.GunMount.Rules.LengthMax;
    }

    // ------------------------------------------------------------------
    // Presentation
    // ------------------------------------------------------------------

    /// <summary>
    /// Racks for a call that arrives by drop: one per weapon bay, filed with the pod; without a pod they
    /// stand spread around the landing point and open at once.
    /// </summary>
    internal static void ShowRack(OrdnancePresentation p)
    {
        if (UnavailableRacks.Remove((p.SummonerLookup, p.ThrowId))) return;
        if (p.Arrival == OrdnanceArrivalMode.Direct) return;
        var parameters = (HeavyParameters)p.Parameters;

        var pod = OrdnanceDelivery.StartPod(p);
        var bays = pod == null
            ? parameters.Spec.Count
            : Math.Min(parameters.Spec.Count, pod.WeaponBayCount);
        for (var bay = 0; bay < bays; bay++)
        {
            var rack = new Rack
            {
                Summoner = p.SummonerLookup,
                ThrowId = p.ThrowId,
                Parameters = parameters,
                Id = p.Definition.Id,
                Definition = p.Definition,
                Fallback = p.Position + p.Rotation * UnityEngine.Vector3.right * Spread(bay, bays),
                Landing = p.Position,
                Yaw = p.Rotation.eulerAngles.y,
                Presented = true,
                Bay = bay,
            };
            Racks.Add(rack);
            rack.Pod = pod;
            rack.Claim = AddClaimable(rack, pod, rack.Fallback + Vec.Up * 0.4f,
                OrdnanceDelivery.PodContentsDelay(p.Arrival));
            if (pod == null) OpenRack(rack);
        }
    }

    /// <summary>
    /// Centres the racks on the landing point, 0.9 apart. With 2 bays the offsets are -0.45 and
    /// 0.45; with 3 they are -0.9, 0 and 0.9; with 1 the rack stands on the point.
    /// </summary>
    private static float Spread(int bay, int count) => (bay - (count - 1) * 0.5f) * 0.9f;

    internal static string Describe()
    {
        if (Racks.Count == 0) return "no racks";
        return string.Join("\n", Racks.Select(r =>
            $"rack {r.Id} throw {r.ThrowId} bay {r.Bay} ammoRatio={r.Parameters.Spec.AmmoRatio:0.##} " +
            $"magazine={(float.IsNaN(r.Parameters.Spec.Tuning.Magazine) ? "default" : r.Parameters.Spec.Tuning.Magazine.ToString("0"))} " +
            $"ammoCost={(float.IsNaN(r.Parameters.Spec.Tuning.AmmoCost) ? "default" : r.Parameters.Spec.Tuning.AmmoCost.ToString("0.##"))}" +
            $"{(r.Taken ? " taken" : "")}"));
    }

    /// <summary>
    /// Bay tags start at 7, so bay 0 is tag 7 and bay 1 is tag 8. Tag 10 is kept for withdrawing a
    /// call, so a bay index must never map onto it.
    /// </summary>
    private static byte Tag(int bay) => (byte)((byte)DataTag.Rack + bay);
    /// <summary>
    /// The inverse of Tag. Tag 7 gives bay 0, and a tag below 7 gives a negative bay, which OnData
    /// rejects.
    /// </summary>
    private static int BayOf(byte tag) => tag - (byte)DataTag.Rack;

    private static OrdnanceClaimable AddClaimable(Rack rack, OrdnancePod pod,
        UnityEngine.Vector3 position, float openAfter)
    {
        var specification = new ClaimableSpec
        {
            Prompt = () => RackPrompt(rack),
            HostCheck = agent => HostCheck(rack, agent),
            Install = claim => Install(rack, claim),
            Cancelled = _ => { if (_phase is Phase.Equipping or Phase.AwaitingCommit) Abort(); },
            HostVerify = agent => Verify(rack, agent),
            Committed = result => Committed(rack, result),
            Opened = () => OpenRack(rack),
            Removed = () => RemoveRack(rack),
        };
        return pod == null
            ? OrdnanceDelivery.AddClaimable(rack.Summoner, rack.ThrowId, position, openAfter, specification, rack.Bay)
            : pod.AddClaimable(rack.Bay, specification);
    }

    private static void OpenRack(Rack rack)
    {
        // A taken rack or one already shown is never given a second look. A missing model leaves
        // the rack invisible but still claimable.
        if (rack.Taken || rack.Look) return;
        var model = ArsenalArt.Weapon(rack.Parameters.Spec.Model);
        if (model == null) return;
        if (rack.Pod?.WeaponBayAt(rack.Bay) is { } bay)
        {
            var look = model.Spawn(bay.Position, bay.Rotation, null);
            if (look == null) return;
            rack.Look = bay.Fit(look, ArsenalArt.FrontToForward, out _, out _);
            return;
        }
        var fallback = model.Spawn(rack.Fallback + Vec.Up * 0.15f,
            UnityEngine.Quaternion.Euler(0f, rack.Yaw, 0f) * ArsenalArt.FrontToForward, null);
        if (fallback == null) return;
        fallback.name = "ForgeOrdnance.Arsenal.Rack";
        rack.Look = fallback;
    }

    internal static void HostArrived(OrdnanceExecution e)
    {
        var summoner = e.SummonerLookup;
        var throwId = e.ThrowId;
        var parameters = (HeavyParameters)e.Parameters;
        if (e.Overrides.Count > 0)
        {
            // Overrides are read as floats; Count is truncated to an int.
            float? Override(string name) => e.Overrides.TryGetValue(name, out var v) ? (float)v : default(float?);
            parameters = parameters with
            {
                Spec = parameters.Spec.Placed(
                    Override("AmmoRatio"), Override("Magazine"), Override("AmmoCost"),
                    Override("Count") is { } c ? (int)c : default(int?)),
            };
        }
        var spec = parameters.Spec;
        var record = Wire.Rack(new RackRecord(spec, parameters.GearId, e.Position.x, e.Position.y, e.Position.z,
            e.Rotation.eulerAngles.y, e.Definition.Id));
        var rule = SupplyRule.From(e.Overrides);
        // A supply rule only works with Direct arrival. A drop-pod call with supply overrides is
        // logged and placed once.
        if (rule != null && e.Arrival != OrdnanceArrivalMode.Direct)
        {
            Plugin.Logger.Error($"Heavy weapon placement '{e.Definition.Id}' (call {throwId}) writes Supply or " +
                $"Restock but arrives by drop pod; a supply point needs Arrival \"Direct\". It is placed once, as a plain drop.");
            rule = null;
        }

        // The racks go out once the pod's contents are due.
        OrdnanceDelivery.HostAfter(OrdnanceDelivery.PodContentsDelay(e.Arrival), () =>
        {
            // Without a supply rule, every bay from 0 to Count - 1 goes out. With a rule, only the
            // bays the point starts with, or the ones it resumes with from a checkpoint, go out.
            IEnumerable<int> suppliedBays = Enumerable.Range(0, spec.Count);
            Dictionary<int, byte[]> opened;
            if (rule != null)
            {
                var point = new SupplyPoint(rule, spec.Count);
                // A snapshot is restored only if one was saved for this exact call and Restore
                // accepts it. Otherwise the point starts fresh.
                suppliedBays = SavedSupplies.TryGetValue((summoner, throwId), out var checkpoint) &&
                    point.Restore(checkpoint, Time.time, out var due) ? due : point.Start();
                Supplies[(summoner, throwId)] = (point, record);
            }
            // A bay whose state cannot be sent withdraws the whole call.
            opened = new Dictionary<int, byte[]>();
            foreach (var bay in suppliedBays)
            {
                // State for one bay failing withdraws the whole call. Supplies, state and pod are
                // cleared, and a tag-10 message with no data tells every peer to remove the call's
                // racks.
                if (!OrdnanceApi.SendState(HeavyWeaponPayload.Type, summoner, throwId, Tag(bay), record))
                {
                    Supplies.Remove((summoner, throwId));
                    OrdnanceApi.ClearState(HeavyWeaponPayload.Type, summoner, throwId);
                    OrdnanceApi.SendData(HeavyWeaponPayload.Type, summoner, throwId, (byte)DataTag.RackUnavailable, Array.Empty<byte>());
                    OrdnanceDelivery.HostReportPodEmpty(summoner, throwId);
                    return;
                }
                opened[bay] = record;
            }
            // Recorded only after every bay was sent, so HostRacks never lists a bay that peers
            // did not receive.
            HostRacks[(summoner, throwId)] = opened;
            // Every bay that went out opens now.
            foreach (var bay in opened.Keys) OrdnanceDelivery.HostOpenClaim(summoner, throwId, bay);
        });
    }

    /// <summary>Host only: a rack's bay was taken. The call's other bays are resent, and a call with nothing
    /// left to offer reports its pod empty.</summary>
    private static void RackTaken(Rack rack)
    {
        // The cleared state is rebuilt by resending the bays that are left, so the taken bay is
        // the only one that disappears.
        OrdnanceApi.ClearState(HeavyWeaponPayload.Type, rack.Summoner, rack.ThrowId);
        var supplied = Supplies.TryGetValue((rack.Summoner, rack.ThrowId), out var supply);
        if (supplied) supply.Point.Taken(rack.Bay, Time.time);
        if (HostRacks.TryGetValue((rack.Summoner, rack.ThrowId), out var racks))
        {
            racks.Remove(rack.Bay);
            foreach (var (bay, record) in racks)
                OrdnanceApi.SendState(HeavyWeaponPayload.Type, rack.Summoner, rack.ThrowId, Tag(bay), record);
            // A supply point that can still restock keeps the call open.
            if (racks.Count != 0 || (supplied && !supply.Point.Spent)) return;
            HostRacks.Remove((rack.Summoner, rack.ThrowId));
        }
        Supplies.Remove((rack.Summoner, rack.ThrowId));
        OrdnanceDelivery.HostReportPodEmpty(rack.Summoner, rack.ThrowId);
    }

    /// <summary>Host only: reopens the bays each supply point has due.</summary>
    private static void Restock(float now)
    {
        foreach (var (call, (point, record)) in Supplies)
        {
            // Due fills the shared DueBays list for each point in turn, so the list is only valid
            // inside this iteration.
            point.Due(now, DueBays);
            foreach (var bay in DueBays)
            {
                // A bay whose state could not be sent is left closed and is not recorded. Its slot
                // in the list is simply skipped.
                if (!OrdnanceApi.SendState(HeavyWeaponPayload.Type, call.Item1, call.Item2, Tag(bay), record))
                    continue;
                if (!HostRacks.TryGetValue(call, out var racks)) HostRacks[call] = racks = new Dictionary<int, byte[]>();
                racks[bay] = record;
                // The reopening is agreed like the first opening, and its prompt turns back on for every peer.
                OrdnanceDelivery.HostOpenClaim(call.Item1, call.Item2, bay);
            }
        }
    }

    /// <summary>Snapshots every supply point at a checkpoint, for a reload to resume from.</summary>
    internal static void CheckpointReached()
    {
        SavedSupplies.Clear();
        foreach (var (call, (point, _)) in Supplies) SavedSupplies[call] = point.Capture(Time.time);
    }

    /// <summary>The host's check at a request. Two loans at once are refused: the heavy weapon takes the
    /// special slot, and a second one has nowhere to go.</summary>
    private static string HostCheck(Rack rack, Player.PlayerAgent agent)
    {
        // Checks both the backpack and the loan book. The book covers a loan that is booked but
        // whose weapon is stashed out of the slot.
        if (HasBorrowedGear(agent) || (agent.Owner != null && Loans.HasLoan(agent.Owner.Lookup)))
            return "the requester is already borrowing a heavy weapon";
        // Require throwing means the host lacks the weapon's effects; the message is returned as
        // the refusal reason.
        try { LoanedGun.Require(BorrowedRange(rack.Parameters)); }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce($"Host refused unloaded heavy weapon effects: {e}");
            return "the host has not loaded the heavy weapon's effects";
        }
        return null;
    }

    /// <summary>Whether the agent's special slot already holds a heavy weapon.</summary>
    private static bool HasBorrowedGear(Player.PlayerAgent agent)
    {
        if (agent.Owner != null && Player.PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack) &&
            backpack != null && backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) && item != null)
            return TryMarker(item.GearIDRange?.PublicGearName, out _);
        return false;
    }

    /// <summary>Own peer only: begins the loan the claim asked for, or fails the claim while another loan
    /// is under way.</summary>
    private static void Install(Rack rack, ClaimInstall claim)
    {
        // Only one loan per peer. A second claim while any phase other than None is running fails
        // at once.
        if (_phase != Phase.None)
        {
            claim.Failed();
            return;
        }
        _claim = claim;
        _lentName = rack.Definition != null ? OrdnanceContent.Name(rack.Definition) : ArsenalText.CallIn(rack.Id);
        try { BeginLoan(rack.Parameters); }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce($"Heavy weapon installation refused: {e}");
            Abort();
        }
    }

    /// <summary>Host only, before the commit goes out: the granted agreement, established from the
    /// borrower's own backpack read-back.</summary>
    private static ClaimVerdict Verify(Rack rack, Player.PlayerAgent agent)
    {
        if (!PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack) || backpack == null ||
            !backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item == null || !item.IsLoaded ||
            !item.Instance || item.Instance.WasCollected || item.GearIDRange?.PublicGearName != Marker(rack.Parameters.Spec))
            return ClaimVerdict.Wait;
        var gear = BorrowedRange(rack.Parameters);
        // The checksum ties the read-back to this call's own gear block and marker name. Any other
        // gear under the same marker keeps the claim waiting.
        if (item.GearIDRange.GetChecksum() != gear.GetChecksum()) return ClaimVerdict.Wait;
        LauncherLoan launcher = null;
        if (rack.Parameters.Spec.Grenade != null)
        {
            var ammo = backpack.AmmoStorage.SpecialAmmo;
            var numbers = EffectiveNumbers(rack.Parameters, gear);
            // The loan's round budget comes from the same EffectiveNumbers the borrower tunes
            // with. If the two sides derived the numbers differently, the host would book a
            // different count than the weapon carries.
            var rounds = numbers == null ? 0d : numbers.Rounds(rack.Parameters.Spec.AmmoRatio, ammo.AmmoMaxCap);
            // The negated comparisons also reject NaN. Counts of zero or beyond int range refuse
            // the claim outright instead of waiting.
            if (numbers == null || !(rounds > 0d) || !(rounds <= int.MaxValue))
                return ClaimVerdict.Refuse("host gear has invalid ammunition or cadence");
            launcher = new LauncherLoan(rack.Parameters.Spec, gear.GetChecksum(), (int)rounds,
                numbers.ShotDelay, Time.time, null);
        }
        rack.PendingLauncher = launcher;
        // A non-launcher weapon is accepted with an empty identity, and that empty identity later
        // becomes _launcherIdentity.
        return ClaimVerdict.Accept(launcher?.Identity ?? Guid.Empty);
    }

    /// <summary>The effective numbers the weapon shoots with, the factory archetype under the overrides;
    /// the host's verification and the borrower's tuning must derive them identically. Null when invalid.</summary>
    private static ArchetypeTuning EffectiveNumbers(HeavyParameters p, Gear.GearIDRange gear)
    {
        var block = GameDataBlockBase<ArchetypeDataBlock>.GetBlock(ForgeCore.Gear.ArchetypeId(gear));
        var numbers = block == null ? null : p.Spec.Tuning.Over(Readings(block));
        if (numbers == null || !numbers.Valid()) return null;
        return numbers;
    }

    /// <summary>Host only, after taking over hosting: adopts a launcher loan this host never handed out,
    /// read from the shooter's own backpack — the marked gear in its special slot and the definition whose
    /// borrowed gear matches it.</summary>
    private static bool TryAdoptLauncher(ulong sender, Guid identity, out LauncherLoan loan)
    {
        loan = null;
        // Adoption only runs on a peer that took over hosting, and only for a shot carrying a
        // non-empty loan identity.
        if (!_adoptLaunchers || !Session.IsHost || identity == Guid.Empty) return false;
        var player = Level.PlayerByLookup(sender);
        if (player == null || !player.Alive ||
            !PlayerBackpackManager.TryGetBackpack(player.Owner, out var backpack) || backpack == null ||
            !backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item == null || !item.IsLoaded ||
            item.GearIDRange == null || !TryMarker(item.GearIDRange.PublicGearName, out var model))
            return false;
        // The first definition whose model, grenade spec, checksum and valid numbers all match is
        // adopted. The definitions' order therefore decides between equal candidates.
        foreach (var definition in OrdnanceContent.Set.Definitions)
        {
            if (definition.Parameters is not HeavyParameters parameters ||
                parameters.Spec.Grenade == null || parameters.Spec.Model != model)
                continue;
            var gear = BorrowedRange(parameters);
            if (gear.GetChecksum() != item.GearIDRange.GetChecksum()) continue;
            if (EffectiveNumbers(parameters, gear) is not { } numbers) continue;
            // The rounds this loan may still fire, read back from the backpack: the whole shots
            // the reserve pays for, plus one magazine. A pack of 100 at a cost of 7.5 gives
            // floor(13.3) = 13, and with a magazine of 5 that makes 18.
            var rounds = Math.Floor((double)(backpack.AmmoStorage.SpecialAmmo.AmmoInPack /
                numbers.AmmoCost)) + numbers.Magazine;
            // Zero, negative, NaN or out-of-int counts stop the search entirely rather than trying
            // the next definition.
            if (!(rounds > 0d) || !(rounds <= int.MaxValue)) return false;
            loan = Launchers[sender] = new LauncherLoan(parameters.Spec, gear.GetChecksum(),
                (int)rounds, numbers.ShotDelay, Time.time, identity);
            AdoptedLaunchers.Add(sender);
            return true;
        }
        return false;
    }

    private static void Committed(Rack rack, ClaimResult result)
    {
        // The host books the loan and its launcher, and settles the rack.
        if (Session.IsHost)
        {
            Loans.Commit(rack.Summoner, rack.ThrowId, result.Player, result.Attempt);
            // The launcher prepared at verification is booked only here, at commit, so a claim
            // that never commits leaves no launcher loan.
            if (rack.PendingLauncher != null) Launchers[result.Player] = rack.PendingLauncher;
            rack.PendingLauncher = null;
            RackTaken(rack);
        }
        Destroy(rack.Look);
        rack.Look = null;
        // Every peer removes the rack's look. Only the local borrower that is still waiting for
        // the commit advances to Active.
        if (!result.Ours || _phase != Phase.AwaitingCommit) return;
        _launcherIdentity = result.Token;
        _phase = Phase.Active;
        _loan = new HeavyLoan(Time.time);
        // The borrower hears the handover.
        var self = Players.Local;
        if (self != null)
            ArsenalAudio.PlayAttached("weapon.handover", self.gameObject, (int)self.DimensionIndex, self.IsLocallyOwned);
    }

    /// <summary>Host only: a borrower's stash or return report, booked against the sender whatever the
    /// notice claims.</summary>
    internal static void OnLoanNotice(ulong sender, LoanNotice m)
    {
        // Only the host books notices, only from human players, and only with a known action. Each
        // failure is logged once under a single key.
        if (!(Session.IsHost && OrdnanceNetwork.Channel.IsPlayer(sender) && Enum.IsDefined(m.Action)))
        {
            Plugin.Logger.ErrorOnce("arsenal-loan-notice-ignored",
                $"a heavy weapon loan notice from player {sender} was ignored: " +
                (!Session.IsHost ? "this peer is not the host" :
                    !OrdnanceNetwork.Channel.IsPlayer(sender) ? "the sender is not a human player here" : "its action is unknown") + ".");
            return;
        }
        if (m.Action == LoanAction.Stashed)
        {
            Loans.Stash(m.Summoner, m.ThrowId, sender, m.Attempt);
            return;
        }
        // A notice that releases nothing still clears an adopted launcher, because adopted
        // launchers have no loan-book entry.
        if (Loans.Release(m.Summoner, m.ThrowId, sender, m.Attempt) || AdoptedLaunchers.Remove(sender))
            Launchers.Remove(sender);
    }
    private static void RemoveRack(Rack rack)
    {
        Destroy(rack.Look);
        rack.Look = null;
        Racks.Remove(rack);
    }
    /// <summary>Rack state from the host: tag 10 with no data withdraws a call's racks; the other tags carry
    /// one bay each.</summary>
    internal static void OnData(OrdnancePayloadData d)
    {
        if (d.Tag == (byte)DataTag.RackUnavailable)
        {
            // Tag 10 must carry no data. Any payload under it is ignored.
            if (d.Data.Length != 0) return;
            var removable = true;
            // Walks backwards because RemoveRack takes racks out of the list during the walk.
            for (var index = Racks.Count - 1; index >= 0; index--)
            {
                if (Racks[index].Summoner != d.SummonerLookup || Racks[index].ThrowId != d.ThrowId) continue;
                var rack = Racks[index];
                // The call is marked unavailable only when none of its racks had been presented
                // locally. ShowRack then skips that call if its presentation comes in later.
                removable &= !rack.Presented;
                rack.Claim?.Withdraw();
                RemoveRack(rack);
            }
            if (removable) UnavailableRacks.Add((d.SummonerLookup, d.ThrowId));
            return;
        }

        var bay = BayOf(d.Tag);
        // Only bays 0 and 1 are accepted, the same two bays that AdoptSupplies tracks in its lying
        // array. Any other tag, including tag 10's neighbours, is ignored.
        if (bay is < 0 or >= 2)
            return;
        // A record that cannot be decoded is dropped. It is only logged when the cause is a model
        // hash this install does not know.
        if (!Wire.TryRack(d.Data, out var record))
        {
            // A rack of a model this install lacks is worth telling the player about.
            if (Wire.UnknownRackModel(d.Data, out var hash))
                Plugin.Logger.Error($"A heavy weapon rack was dropped: its model hash {hash:x8} is not one of " +
                    $"this install's heavy weapon models (the host's heavy weapon packs must be installed here too).");
            return;
        }

        // A resent bay updates its rack rather than adding another.
        var edited = Racks.Find(r => r.Summoner == d.SummonerLookup && r.ThrowId == d.ThrowId && r.Bay == bay);
        // Only the parameters change; the rack's position, claim and look stay as they were.
        if (edited != null)
        {
            edited.Parameters = new HeavyParameters(record.Spec, record.GearId);
            return;
        }
        RackFromState(d, record, bay);
        // Counts the racks laid per call and keeps the last record. AdoptSupplies later rebuilds
        // supply points from both.
        Laid[(d.SummonerLookup, d.ThrowId)] = (Laid.TryGetValue((d.SummonerLookup, d.ThrowId), out var prior) ? prior.Item1 + 1 : 1, d.Data);
    }

    private static void RackFromState(OrdnancePayloadData d, in RackRecord record, int bay)
    {
        var landing = new UnityEngine.Vector3(record.X, record.Y, record.Z);
        var pod = OrdnanceDelivery.FindPod(d.SummonerLookup, d.ThrowId);
        // The bay count must match ShowRack's, so a rack rebuilt from state stands at the same
        // spread as the presented one.
        var bays = pod == null ? record.Spec.Count : Math.Min(record.Spec.Count, pod.WeaponBayCount);
        var fallback = landing + UnityEngine.Quaternion.Euler(0f, record.Yaw, 0f) * UnityEngine.Vector3.right * Spread(bay, bays);
        var rack = new Rack
        {
            Summoner = d.SummonerLookup,
            ThrowId = d.ThrowId,
            Parameters = new HeavyParameters(record.Spec, record.GearId),
            Id = record.Id,
            Fallback = fallback,
            Landing = landing,
            Yaw = record.Yaw,
            Bay = bay,
        };
        Racks.Add(rack);
        rack.Pod = pod;
        // State is sent once the contents are due, so the claim opens without a further delay.
        rack.Claim = AddClaimable(rack, pod, fallback + Vec.Up * 0.4f, 0f);
        if (pod == null) OpenRack(rack);
    }
    // ------------------------------------------------------------------
    // Per frame
    // ------------------------------------------------------------------

    internal static void Tick(float now)
    {
        // The watchdog, adoption and restocking run only on the host. A local loan failure aborts
        // the loan without stopping the skin scan.
        if (Session.IsHost && Loans.Any)
            Loans.ReconcileLoans(HostLoanStillPresent, ReleaseHostLoan);
        if (HostOpenPending.Count > 0 && Session.IsHost) OpenAdopted();
        if (Supplies.Count > 0 && Session.IsHost) Restock(now);
        try { LocalLoan(now); }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce($"Heavy weapon loan failed: {e}");
            Abort();
        }
        // Skins are rescanned at most every SkinScanSeconds. The time is advanced before the scan,
        // so a throwing scan still waits its interval.
        if (now >= _nextSkinScan)
        {
            _nextSkinScan = now + SkinScanSeconds;
            try { ScanSkins(); }
            catch (Exception e) { Plugin.Logger.ErrorOnce("arsenal-heavy-look-failed", "heavy weapon look update failed: " + e); }
        }
    }

    private static ClaimPrompt RackPrompt(Rack rack)
    {
        // Any top lease that is not this loan's own means the slot is taken by another lender. The
        // prompt then shows that lender's refusal.
        var refusal = Slot.Top is { } top && !ReferenceEquals(top, _lease) ? top : null;
        // The prompt text is rebuilt only when the rack, phase, UI language version or refusal
        // changes, and is reused every other frame.
        if (!ReferenceEquals(_promptRack, rack) || _promptPhase != _phase ||
            _promptLanguage != UITexts.Version || !ReferenceEquals(_promptRefusal, refusal))
        {
            _promptRack = rack;
            _promptPhase = _phase;
            _promptLanguage = UITexts.Version;
            _promptRefusal = refusal;
            _promptText = refusal != null ? OrdnanceText.T("rack.slotTaken", refusal.Refusal) :
                _phase == Phase.None ? OrdnanceText.T("rack.pickUp",
                    rack.Definition != null ? OrdnanceContent.Name(rack.Definition)
                    : ArsenalText.CallIn(rack.Id)) : OrdnanceText.T("rack.inHand");
            _promptKey = refusal == null && _phase == Phase.None
                ? "[" + UIKitKeys.Binding(InputAction.Use, "E") + "]" : "";
        }
        // The prompt can only be used with no refusal and no loan of this peer under way.
        return new ClaimPrompt(_promptText, _promptKey, refusal == null && _phase == Phase.None);
    }

    // ------------------------------------------------------------------
    // Borrowing
    // ------------------------------------------------------------------

    /// <summary>The borrowed gear: the call's offline gear block, under the heavy weapon's marker name.</summary>
    private static Gear.GearIDRange BorrowedRange(HeavyParameters p)
    {
        var block = GameData.GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock(p.GearId);
        if (block == null) throw new InvalidOperationException($"Offline gear block {p.GearId} is gone.");
        // The gear is the offline block's JSON renamed to the marker. The marker is what every
        // TryMarker check recognises as heavy gear.
        return new Gear.GearIDRange(block.GearJSON) { PublicGearName = Marker(p.Spec) };
    }

    private static ArchetypeTuning Readings(ArchetypeDataBlock b) => new(
        b.Damage, b.ShotDelay, b.SpecialCooldownTime, b.SpecialChargetupTime,
        b.DefaultClipSize, b.DefaultReloadTime,
        b.PrecisionDamageMulti, b.StaggerDamageMulti,
        // A piercing weapon reads its count limit, a non-piercing one zero.
        b.PiercingBullets ? b.PiercingDamageCountLimit : 0, b.CostOfBullet,
        b.DamageFalloff.x, b.DamageFalloff.y);

    private static ArchetypeTuning Tune(BulletWeapon weapon, HeavyWeaponSpec spec)
    {
        var archetype = weapon.m_archeType;
        var block = archetype?.m_archetypeData;
        if (archetype == null || block == null)
        {
            Plugin.Logger.ErrorOnce("The heavy weapon has no archetype; its factory settings cannot be applied.");
            return null;
        }
        Kick(weapon, spec);
        var factory = Readings(block);
        var target = spec.Tuning.Over(factory);
        // Untuned specs keep the factory block itself. Only a tuned spec gets a copy.
        if (spec.Tuning.IsEmpty) return target;
        // Model and tuning: two call marks tuned alike share one replacement, and changing either changes the key.
        var key = Marker(spec) + "|" + block.persistentID + "|" + target.Key;
        if (!OwnBlocks.TryGetValue(key, out var own))
        {
            own = ForgeCore.Gear.CopyArchetype(block);
            own.Damage = target.Damage;
            own.ShotDelay = target.ShotDelay;
            own.SpecialCooldownTime = target.Cooldown;
            own.SpecialChargetupTime = target.Chargeup;
            own.DefaultClipSize = (int)target.Magazine;
            own.DefaultReloadTime = target.Reload;
            own.PrecisionDamageMulti = target.Precision;
            own.StaggerDamageMulti = target.Stagger;
            own.PiercingBullets = target.Pierce > 0f;
            // The count limit is only written when piercing is on. Otherwise the copy keeps the
            // factory value.
            if (target.Pierce > 0f) own.PiercingDamageCountLimit = (int)target.Pierce;
            own.CostOfBullet = target.AmmoCost;
            own.DamageFalloff = new UnityEngine.Vector2(target.FalloffStart, target.FalloffEnd);
            OwnBlocks[key] = own;
        }
        // Both references the game reads the archetype through.
        archetype.m_archetypeData = own;
        weapon.ArchetypeData = own;
        if (archetype.m_archetypeData == null || weapon.ArchetypeData == null ||
            !Readings(archetype.m_archetypeData).SameAs(target) || !Readings(weapon.ArchetypeData).SameAs(target))
            Plugin.Logger.ErrorOnce("The heavy weapon's archetype did not read back with its factory settings.");
        return target;
    }

    /// <summary>Scales the weapon's recoil by the spec's factor, one scaled copy per marker, gear and factor.</summary>
    private static void Kick(BulletWeapon weapon, HeavyWeaponSpec spec)
    {
        // A scale of exactly 1 leaves the game's recoil untouched and creates no copy.
        if (spec.RecoilScale == 1f) return;
        var archetype = weapon.m_archeType;
        // The key uses the gear id when there is one and the gear name otherwise.
        var key = Marker(spec) + "|" + (spec.GearId?.ToString() ?? spec.GearName) + "|" + spec.RecoilScale;
        if (!OwnRecoil.TryGetValue(key, out var own))
        {
            // Scale whatever the weapon actually kicks with (the archetype's is what the gun reads);
            // a gun with no block at all kicks as the game's does and is logged once, not every shot.
            var factory = archetype?.m_recoilData is { } fromArchetype ? fromArchetype
                : weapon.RecoilData is { } fromHolder ? fromHolder
                : null;
            if (factory == null)
            {
                Plugin.Logger.ErrorOnce("arsenal-heavy-recoil-missing",
                    "the heavy weapon has no recoil block; it kicks as the game's gun does.");
                return;
            }
            own = ForgeCore.Gear.ScaledRecoil(factory, spec.RecoilScale);
            OwnRecoil[key] = own;
        }
        // The holder and the archetype both get the scaled block, whichever of them the gun reads
        // from.
        weapon.RecoilData = own;
        if (archetype != null) archetype.m_recoilData = own;
    }

    private static void BeginLoan(HeavyParameters p)
    {
        // The order matters: the lease is taken and the original remembered before the original
        // leaves and the borrowed gear is equipped, so the slot always knows what to restore.
        if (_phase != Phase.None) throw new InvalidOperationException("This player already holds a loan.");
        if (Slot.Taken) throw new InvalidOperationException($"The special slot is lent to {Slot.Top.Owner}.");
        if (!LoanedGun.TryLocalSpecial(out var bp, out var original) || original.GearIDRange == null ||
            !original.IsLoaded)
            throw new InvalidOperationException("The original special slot is not ready.");
        var gear = BorrowedRange(p);
        LoanedGun.Require(gear);
        var range = original.GearIDRange;
        _lease = Slot.Take(SlotOwner, () => OrdnanceText.T("rack.inHand"));
        // The original's JSON and checksum are remembered so Returning can recognise the original
        // by checksum when it comes back.
        Slot.Remember(range.ToJSON(), range.GetChecksum());
        LoanedGun.OwnLeaves();
        _expected = gear;
        _lent = p;
        _phase = Phase.Equipping;
        _phaseStarted = Time.time;
        LoanedGun.Equip(gear);
    }

    private static void SendLoan(LoanAction action)
    {
        if (_claim == null || SNetwork.SNet.LocalPlayer == null) return;
        var notice = new LoanNotice
        {
            Summoner = _claim.Summoner,
            ThrowId = _claim.ThrowId,
            Attempt = _claim.Attempt,
            Action = action,
        };
        // The host books its own notice directly rather than sending it over the network.
        if (Session.IsHost)
        {
            OnLoanNotice(SNetwork.SNet.LocalPlayer.Lookup, notice);
            return;
        }
        ArsenalNetwork.Loan.ToHost(notice);
    }
    private static void LocalLoan(float now)
    {
        bool ReconciliationTimedOut()
        {
            // Only Reconciling has this fallback. Past SwapTimeout it gives up on the checkpoint
            // weapon and returns the original.
            if (_phase != Phase.Reconciling || now - _phaseStarted <= SwapTimeout) return false;
            Plugin.Logger.ErrorOnce("Checkpoint special weapon did not finish assembling; restoring the saved original weapon.");
            Return(now);
            return true;
        }

        if (_phase == Phase.None) return;
        // A suspended lease parks the loan, and the frame stops while it stays parked. A lease
        // that is parked but no longer suspended is resumed in the same frame.
        if (_lease is { Suspended: true })
        {
            Suspend(now);
            if (_lease.Parked) return;
        }
        else if (_lease is { Parked: true }) Resume(now);
        // While the checkpoint is unsettled, the reconcile clock is held at now, so the timeout
        // only counts once the checkpoint has settled.
        if (_phase == Phase.Reconciling && !Checkpoint.Settled)
        {
            _phaseStarted = now;
            return;
        }
        var local = Players.Local;
        if (local == null || local.WasCollected)
        {
            ReconciliationTimedOut();
            return;
        }
        // Throwing here reaches Tick's handler, which aborts the loan.
        if ((_phase is Phase.Equipping or Phase.AwaitingCommit) && now - _phaseStarted > SwapTimeout)
            throw new InvalidOperationException("Heavy weapon installation/commit timed out.");
        // A stuck return is never abandoned; the request is sent again every SwapTimeout.
        if (_phase == Phase.Returning && now - _phaseStarted > SwapTimeout)
        {
            Plugin.Logger.ErrorOnce("Special weapon restoration is still pending; retrying.");
            _returnRequested = false;
            _phaseStarted = now;
        }
        if (_phase == Phase.Returning && !_returnRequested) RequestReturn();
        if (!LoanedGun.TryLocalSpecial(out var backpack, out var item))
        {
            ReconciliationTimedOut();
            return;
        }
        var marker = item.GearIDRange?.PublicGearName;
        if (_phase is Phase.Equipping or Phase.Returning)
            LoanedGun.FinishParts(item, PartsPerFrame);
        var settled = LoanedGun.Settled(item, out var actual);
        if (_phase == Phase.Reconciling)
        {
            if (!settled)
            {
                ReconciliationTimedOut();
                return;
            }
            // After a reload, a heavy weapon still in the slot is returned. The original,
            // recognised by checksum, is marked back, and the loan ends.
            if (TryMarker(marker, out _))
            {
                Return(now);
                return;
            }
            if (item.GearIDRange?.GetChecksum() == Slot.Own?.Checksum) Slot.OwnReturned();
            End();
            return;
        }
        switch (_phase)
        {
            // ------------------------------------------------------------------
            // Equipping. Once the heavy weapon has settled it is tuned and loaded,
            // then reported installed or, back from a stash, resumed.
            // ------------------------------------------------------------------
            case Phase.Equipping:
                // A dead player cannot finish an unstash, so the stashed loan is dropped. A dead
                // player on a fresh equip keeps waiting here until the timeout.
                if (!local.Alive && _heavyStash != null)
                {
                    // A dead player cannot bring a stashed weapon back; the loan is given up.
                    Abort();
                    break;
                }
                // Only the expected gear counts, matched by marker and checksum; other gear
                // passing through the slot is ignored.
                if (settled && marker == Marker(_lent.Spec) &&
                    item.GearIDRange.GetChecksum() == _expected.GetChecksum())
                {
                    ScanSkins();
                    // A model still loading gets a brief wait, so the weapon appears with its look.
                    if (!Skins.ContainsKey(actual.Pointer))
                    {
                        var model = ArsenalArt.Weapon(_lent.Spec.Model);
                        // The model gets at most ModelWait seconds. After that the weapon goes on
                        // with the game's look, and the skin may still be applied later.
                        if (model != null && !model.Ready && now - _phaseStarted < ModelWait) return;
                    }
                    var carried = _heavyStash;
                    var effective = Tune(actual, _lent.Spec);
                    if (_lentName != null) actual.PublicName = _lentName;
                    // The tuned cost and magazine are set before the ammunition is written.
                    if (effective != null)
                        ForgeCore.Gear.SetLocalAmmoType(AmmoType.Special, effective.AmmoCost,
                            (int)effective.Magazine);
                    // A fresh loan fills the pack by the spec's ratio with a full clip; a stashed one
                    // brings back what it carried.
                    if (!ForgeCore.Gear.WriteLocalAmmo(AmmoType.Special, actual,
                            carried?.Pool ?? _lent.Spec.AmmoRatio * backpack.AmmoStorage.SpecialAmmo.AmmoMaxCap,
                            carried?.Clip ?? (_lent.Spec.Tuning.IsEmpty || effective == null
                                ? actual.GetMaxClip()
                                : (int)effective.Magazine)))
                        Plugin.Logger.ErrorOnce("The heavy weapon's ammunition did not read back as written.");
                    // The weapon is put back in the slot without being wielded; switching to it is
                    // left to the player.
                    local.Sync.WantsToWieldSlot(InventorySlot.GearSpecial, false);
                    if (carried != null)
                    {
                        // Back from a stash: the loan resumes where it left off.
                        _heavyStash = null;
                        _loan = new HeavyLoan(now);
                        _switchReadyAt = now + SwitchCooldown;
                        _phase = Phase.Active;
                    }
                    else
                    {
                        _phase = Phase.AwaitingCommit;
                        // A fresh loan tells the claim it is installed and waits for the host's
                        // grant in AwaitingCommit.
                        _claim?.Installed();
                    }
                }
                break;

            // The grant can arrive only after the host's read-back, which is the item that has to be here.
            case Phase.AwaitingCommit:
                if (!local.Alive) Abort();
                break;

            // ------------------------------------------------------------------
            // Active. The loan runs until the weapon leaves the slot or the loan
            // says return; the switch key stashes it.
            // ------------------------------------------------------------------
            case Phase.Active:
                // Any other gear in the slot means the loan has ended outside this code. The host
                // is told it was returned.
                if (marker != Marker(_lent.Spec))
                {
                    SendLoan(LoanAction.Returned);
                    End();
                    break;
                }
                if (!settled) break;
                var dropPressed = ArsenalKeys.Drop.Pressed && FocusStateManager.CurrentState == eFocusState.FPS;
                // Any step other than None from the loan, such as an empty weapon, the drop key,
                // or death, sends the weapon back.
                if (_loan.Update(now, actual.GetCurrentClip(), backpack.AmmoStorage.SpecialAmmo.BulletsInPack,
                        dropPressed, !local.Alive) != LoanEnd.None)
                {
                    Return(now);
                    break;
                }
                if (SwitchPressed(local, actual, now)) Stash(backpack, actual, now);
                break;

            // ------------------------------------------------------------------
            // Stashed. The original weapon is in the slot; the switch key brings
            // the heavy weapon back.
            // ------------------------------------------------------------------
            case Phase.Stashed:
                // The drop key or death while stashed gives the loan up with the original already
                // in hand.
                if (!local.Alive || (ArsenalKeys.Drop.Pressed && FocusStateManager.CurrentState == eFocusState.FPS))
                {
                    SendLoan(LoanAction.Returned);
                    End();
                    break;
                }
                if (!settled) break;
                // A heavy weapon back in the slot by other means ends the loan.
                if (TryMarker(marker, out _))
                {
                    _heavyStash = null;
                    Return(now);
                    break;
                }
                // Neither the heavy weapon nor the original is in the slot, so the loan has ended
                // by other means.
                if (item.GearIDRange.GetChecksum() != Slot.Own?.Checksum)
                {
                    // Neither the heavy weapon nor the original: the loan ended without this code.
                    SendLoan(LoanAction.Returned);
                    End();
                    break;
                }
                if (_resumeInHand)
                {
                    _resumeInHand = false;
                    Unstash(now);
                    break;
                }
                if (SwitchPressed(local, actual, now)) Unstash(now);
                break;

            // ------------------------------------------------------------------
            // Returning. Once the original has settled, its saved ammunition is
            // written back.
            // ------------------------------------------------------------------
            case Phase.Returning:
                var own = Slot.Own;
                if (own == null || !settled || TryMarker(marker, out _)) break;
                // Only the original itself is paid back.
                if (item.GearIDRange.GetChecksum() != own.Checksum) break;
                if (!ForgeCore.Gear.WriteLocalAmmo(AmmoType.Special, actual, own.Pool, own.Clip))
                    Plugin.Logger.ErrorOnce("The special weapon's ammunition did not read back as written.");
                Slot.OwnReturned();
                // A stash and a return share this phase. A stash leaves the ammunition in
                // _heavyStash and is booked with the host as Stashed, not Returned.
                if (_heavyStash != null)
                {
                    // A stash: the heavy weapon waits in the backpack.
                    local.Sync.WantsToWieldSlot(InventorySlot.GearSpecial, false);
                    _phase = Phase.Stashed;
                    _switchReadyAt = now + SwitchCooldown;
                    SendLoan(LoanAction.Stashed);
                }
                else
                {
                    SendLoan(LoanAction.Returned);
                    End();
                }
                break;
        }
    }
    // ------------------------------------------------------------------
    // The slot's lease
    // ------------------------------------------------------------------

    /// <summary>Another lender took the slot's lease: an active loan records its ammunition and is parked,
    /// a stashed one is parked as it is. A loan already returning is left alone.</summary>
    private static void Suspend(float now)
    {
        switch (_phase)
        {
            default:
                return;
            case Phase.Suspended:
                // While suspended in hand, the stash is refreshed every frame, so the lease
                // resumes with the latest reserve and clip.
                if (_suspendedInHand && HeavyInSlot(out var parked, out var held))
                    _heavyStash = new AmmoStash(parked.AmmoStorage.SpecialAmmo.AmmoInPack, held.GetCurrentClip());
                return;
            case Phase.Reconciling:
                // A reconciling loan only parks its lease.
                _lease!.Parked = true;
                return;
            case Phase.Active:
                if (!HeavyInSlot(out var backpack, out var heavy)) return;
                _heavyStash = new AmmoStash(backpack.AmmoStorage.SpecialAmmo.AmmoInPack,
                    heavy.GetCurrentClip());
                _suspendedInHand = true;
                SendLoan(LoanAction.Stashed);
                break;
            case Phase.Stashed:
                _suspendedInHand = false;
                break;
            case Phase.Returning:
                return;
        }
        // Active and Stashed both end here as Suspended. Returning and the other phases are left
        // as they are.
        _phase = Phase.Suspended;
        _lease.Parked = true;
    }

    /// <summary>The lease came back. A loan that was out in the backpack resumes as such; one that was in
    /// hand comes back through the ordinary unstash.</summary>
    private static void Resume(float now)
    {
        _lease.Parked = false;
        _phaseStarted = now;
        // Only a suspended loan changes phase. The clock reset still applies to every phase, so
        // the lost time does not count toward SwapTimeout.
        if (_phase != Phase.Suspended) return;
        _phase = Phase.Stashed;
        // A loan suspended in hand comes back as stashed and is unstashed on the next stashed
        // frame.
        _resumeInHand = _suspendedInHand;
        _suspendedInHand = false;
        _switchReadyAt = now + SwitchCooldown;
    }

    private static bool HeavyInSlot(out PlayerBackpack backpack, out Gear.BulletWeapon heavy)
    {
        heavy = null;
        if (!LoanedGun.TryLocalSpecial(out backpack, out var item) || !item.IsLoaded ||
            !TryMarker(item.GearIDRange?.PublicGearName, out _)) return false;
        var weapon = item.Instance?.TryCast<Gear.BulletWeapon>();
        if (!weapon || weapon.WasCollected) return false;
        heavy = weapon;
        return true;
    }

    /// <summary>Gives the heavy weapon back: the original is asked for, and the return settles once it has.</summary>
    private static void Return(float now)
    {
        // With no original remembered there is nothing to bring back, so the loan just ends.
        if (Slot.Own == null)
        {
            End();
            return;
        }
        // The borrower hears and sees the return.
        var agent = Players.Local;
        if (agent != null && !agent.WasCollected)
        {
            ArsenalAudio.PlayAttached("weapon.return", agent.gameObject, (int)agent.DimensionIndex, true);
            StrikeBursts.ReturnGlow(agent, now);
        }
        _phase = Phase.Returning;
        _phaseStarted = now;
        _returnRequested = false;
        RequestReturn();
    }

    // ------------------------------------------------------------------
    // Switching. The switch key swaps the heavy weapon and the original in the special
    // slot; the heavy weapon's ammunition waits in the stash meanwhile.
    // ------------------------------------------------------------------

    private static bool SwitchPressed(Player.PlayerAgent agent, Gear.BulletWeapon weapon, float now) =>
        now >= _switchReadyAt && !weapon.IsReloading && FocusStateManager.CurrentState == eFocusState.FPS
        && agent.Inventory?.WieldedItem?.ItemDataBlock?.inventorySlot == InventorySlot.GearSpecial
        && InputMapper.GetButtonDown?.Invoke(InputAction.Ability1, eFocusState.FPS) == true;

    /// <summary>Records the heavy weapon's reserve and clip, tells the host, and brings the original back.</summary>
    private static void Stash(PlayerBackpack backpack, Gear.BulletWeapon heavy, float now)
    {
        // The host is told about the stash at once, before the original has settled.
        _heavyStash = new AmmoStash(backpack.AmmoStorage.SpecialAmmo.AmmoInPack, heavy.GetCurrentClip());
        SendLoan(LoanAction.Stashed);
        _phase = Phase.Returning;
        _phaseStarted = now;
        _returnRequested = false;
        RequestReturn();
    }

    /// <summary>Back into the slot; the stashed reserve and clip are written once the weapon settles.</summary>
    private static void Unstash(float now)
    {
        // Reuses the gear from the first equip, so the checksum matched in Equipping stays the
        // same.
        var gear = _expected;
        LoanedGun.Require(gear);
        LoanedGun.OwnLeaves();
        _phase = Phase.Equipping;
        _phaseStarted = now;
        LoanedGun.Equip(gear);
    }

    private static void RequestReturn()
    {
        // The request counts as made only when EquipOwn accepts it. Otherwise the next frame tries
        // again.
        if (LoanedGun.EquipOwn()) _returnRequested = true;
    }

    /// <summary>Gives up a loan gone wrong: the original is brought back if it was displaced, otherwise the
    /// loan simply ends.</summary>
    private static void Abort()
    {
        if (_lease is { Suspended: true })
        {
            // Another lender holds the slot: the original cannot be brought back now. End the loan as it is.
            Plugin.Logger.ErrorOnce("Heavy weapon loan failed while another lender held the special slot; the heavy weapon is given up.");
            SendLoan(LoanAction.Returned);
            End();
            return;
        }
        // The original is brought back only when this loan holds a lease and the original is out
        // of the slot. Otherwise the loan ends on the spot.
        var open = _lease != null && Slot.OwnAway && Slot.Own != null;
        _phase = open ? Phase.Returning : Phase.None;
        // A claim is failed only for a fresh loan. A stash being given up has already been
        // committed.
        if (_heavyStash == null) _claim?.Failed();
        if (!open)
        {
            End();
            return;
        }
        _phaseStarted = Time.time;
        _returnRequested = false;
        try { RequestReturn(); }
        catch (Exception e) { Plugin.Logger.ErrorOnce($"Original special weapon restoration remains pending: {e}"); }
    }

    /// <summary>Ends the loan and gives the slot's lease back; a slot no lender holds any more has its
    /// original marked returned.</summary>
    private static void End()
    {
        var lease = _lease;
        // The swap is ended only while this loan holds the slot. A suspended lease belongs to
        // another lender's swap.
        if (lease is { Suspended: false }) LoanedGun.EndSwap();
        Reset();
        lease?.Dispose();
        // Runs after the lease is disposed, so the check sees whether any other lender still holds
        // the slot.
        if (!Slot.Taken && Slot.OwnAway) Slot.OwnReturned();
    }

    private static void Reset()
    {
        _phase = Phase.None;
        _lent = null;
        _lentName = null;
        _launcherIdentity = Guid.Empty;
        _lease = null;
        _suspendedInHand = _resumeInHand = false;
        _expected = null;
        _loan = null;
        _heavyStash = null;
        _switchReadyAt = 0f;
        _returnRequested = false;
        _claim = null;
    }
    // ------------------------------------------------------------------
    // Visuals
    // ------------------------------------------------------------------

    /// <summary>Subscribed once at startup.</summary>
    internal static void Subscribe()
    {
        // Parts arriving and a gun being wielded both skin it at once; the periodic scan catches the rest.
        GameHooks.GearPartsSpawned.After((parts, _) => SkinAtOnce(parts));
        GameHooks.BulletWeaponWielded.After((weapon, _) => SkinAtOnce(weapon.GearPartHolder));
    }

    /// <summary>Reacts to a gun's parts arriving; skins nothing that is not heavy gear.</summary>
    private static void SkinAtOnce(Gear.GearPartHolder parts)
    {
        try
        {
            // Skips guns that already have a mount, gear that is not heavy, and loads without the
            // art bundle. Any error is logged once under the scan's key.
            if (!parts || ArsenalArt.Bundle == null || ForgeVisual.GunMount.Of(parts) != null ||
                !TryMarker(parts.GearIDRange?.PublicGearName, out var model))
                return;
            var gun = parts.GetComponentInParent<ItemEquippable>();
            if (!gun) return;
            var nodes = ForgeVisual.GunNodes.Of(parts, gun);
            // Without both hands and a muzzle there is nothing to fit, and the gun is left for the
            // scan to try again later.
            if (!nodes.RightHand || !nodes.LeftHand || !nodes.Muzzle) return;
            Skin(gun, model);
        }
        catch (Exception e) { Plugin.Logger.ErrorOnce("arsenal-heavy-look-failed", "heavy weapon look update failed: " + e); }
    }

    /// <summary>Skins every player's heavy weapon in the special slot, after dropping the records of guns
    /// that have left play.</summary>
    private static void ScanSkins()
    {
        if (ArsenalArt.Bundle == null) return;
        PruneSkins();
        ForgeCore.Players.Each(info => ScanSkin(info.Agent));
    }

    private static void ScanSkin(Player.PlayerAgent player)
    {
        var owner = player.Owner;
        if (owner == null) return;
        if (!Player.PlayerBackpackManager.TryGetBackpack(owner, out var backpack) || backpack == null) return;
        if (!backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item == null || !item.IsLoaded) return;
        if (!TryMarker(item.GearIDRange?.PublicGearName, out var model)) return;
        var gun = item.Instance;
        if (gun == null || gun.WasCollected) return;

        // An already skinned gun only refreshes its look.
        if (Skins.TryGetValue(gun.Pointer, out var look))
        {
            look.Gun.Refresh();
            return;
        }

        Skin(gun, model);
    }

    /// <summary>The heavy model a skinned gun shows, by the gun's pointer.</summary>
    internal static bool TryWornModel(nint pointer, out string model)
    {
        if (Skins.TryGetValue(pointer, out var look) && look.Gun.Alive)
        {
            model = look.Heavy;
            return true;
        }
        model = "";
        return false;
    }

    /// <summary>Drops records of guns that have left play.</summary>
    private static void PruneSkins()
    {
        if (Skins.Count == 0) return;
        List<nint> gone = null;
        foreach (var (pointer, skin) in Skins)
            if (!skin.Gun.Alive) (gone ??= new List<nint>()).Add(pointer);
        if (gone != null) foreach (var pointer in gone) Skins.Remove(pointer);
    }

    private static void Skin(Item gear, string heavy)
    {
        var model = ArsenalArt.Weapon(heavy);
        // A model that is still loading is skipped now and picked up by a later scan.
        if (model is not { Ready: true }) return;
        var gun = gear.TryCast<ItemEquippable>();
        var holder = gun?.GearPartHolder;
        if (holder == null)
        {
            Plugin.Logger.ErrorOnce($"The {heavy} in a player's hands has no gear part holder, so it shows the game's gun.");
            return;
        }
        if (ForgeVisual.GunMount.Of(holder) != null) return;
        try
        {
            // The look is keyed by the gun's native pointer. PruneSkins drops it once the mount is
            // no longer alive, so a reused pointer is not confused with the old gun.
            Skins[gear.Pointer] = new WornLook
            {
                Gun = ForgeVisual.GunMount.Create(holder, model.Prefab, Mount),
                Heavy = heavy,
            };
        }
        catch (Exception e)
        {
            // A bad arrangement shows the ordinary gun, never no gun at all.
            Plugin.Logger.ErrorOnce($"The {heavy} model could not go on the game's gun, which shows instead: {e}");
        }
    }

    /// <summary>How every heavy model mounts on a gun: its front axis, and the grips and sights read from
    /// the embedded data.</summary>
    private static readonly ForgeVisual.GunMountOptions Mount = new ForgeVisual.GunMountOptions
    {
        Front = ArsenalArt.FrontToForward,
        Name = "ForgeOrdnance.Arsenal.WeaponLook",
        Grips = ForgeVisual.GunGrips.Read(typeof(HeavyWeapons).Assembly, "ForgeOrdnance.Arsenal.Data.gun-grips.json"),
        Sights = ForgeVisual.GunSights.Read(typeof(HeavyWeapons).Assembly, "ForgeOrdnance.Arsenal.Data.gun-sights.json"),
    };

    private static void Destroy(GameObject root)
    {
        if (root && !root.WasCollected) UnityEngine.Object.Destroy(root);
    }

    // ------------------------------------------------------------------
    // The host's watchdog: a borrower that goes silent still has its loan released.
    // ------------------------------------------------------------------

    /// <summary>Host only: whether a borrower's special slot still shows a heavy weapon, as the loan book
    /// judges it. A player who is gone is not present; a backpack that cannot be read counts as present.</summary>
    private static bool HostLoanStillPresent(ulong player)
    {
        var borrower = Level.PlayerByLookup(player);
        // A player who is gone counts as not present, so the watchdog can release the loan.
        // Unreadable state counts as present so it is not released too early.
        if (borrower == null) return false;
        if (!PlayerBackpackManager.TryGetBackpack(borrower.Owner, out var backpack) || backpack == null)
            return true;
        if (!backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item))
            return true;
        if (item?.IsLoaded != true) return true;
        var range = item.GearIDRange;
        if (range == null) return true;
        // The loan book decides from its own observations whether a heavy weapon missing now ends
        // the loan.
        return Loans.Observe(player, TryMarker(range.PublicGearName, out _));
    }

    /// <summary>The watchdog's release: the borrower's launcher loan goes.</summary>
    private static void ReleaseHostLoan(ulong player)
    {
        Launchers.Remove(player);
    }

    /// <summary>Hosting moved: host records are dropped, and a peer that is now host resends the racks still
    /// standing and takes over the supply points.</summary>
    private static void HostChanged()
    {
        // All host records are dropped on every peer. A peer that is now host rebuilds them from
        // its own racks, and _adoptLaunchers lets it accept launchers it never handed out.
        UnavailableRacks.Clear();
        HostRacks.Clear(); HostOpenPending.Clear(); Supplies.Clear(); SavedSupplies.Clear(); Launchers.Clear();
        AdoptedLaunchers.Clear(); _adoptLaunchers = true;
        _promptRack = null;
        _promptText = _promptKey = "";
        if (_phase == Phase.None) _claim = null;
        Loans.Clear();
        // A loan not yet committed cannot be granted by the old host any more, so it is aborted.
        if (_phase is Phase.Equipping or Phase.AwaitingCommit) Abort();
        var hosting = Session.IsHost;
        // Calls with a rack still standing, and pods whose racks are all taken.
        var presenting = new HashSet<(ulong, uint)>();
        foreach (var rack in Racks) if (!rack.Taken) presenting.Add((rack.Summoner, rack.ThrowId));
        var orphanedPods = new HashSet<(ulong, uint)>();
        // Pods whose racks were all taken are collected before the taken racks are removed,
        // because that removal would hide them.
        foreach (var rack in Racks) if (rack.Pod != null && !presenting.Contains((rack.Summoner, rack.ThrowId)))
                orphanedPods.Add((rack.Summoner, rack.ThrowId));
        Racks.RemoveAll(rack => rack.Taken);
        if (!hosting) return;
        // Pods with nothing left are reported empty.
        foreach (var (summoner, throwId) in orphanedPods)
            OrdnanceDelivery.HostReportPodEmpty(summoner, throwId);
        foreach (var rack in Racks)
        {
            var key = (rack.Summoner, rack.ThrowId);
            if (!HostRacks.TryGetValue(key, out var remaining)) HostRacks[key] = remaining = new Dictionary<int, byte[]>();
            var record = Wire.Rack(new RackRecord(rack.Parameters.Spec, rack.Parameters.GearId, rack.Landing.x, rack.Landing.y, rack.Landing.z,
                rack.Yaw, rack.Id));
            // A resent rack is only queued for opening once its state went out.
            if (OrdnanceApi.SendState(HeavyWeaponPayload.Type, rack.Summoner, rack.ThrowId, Tag(rack.Bay), record))
            {
                remaining[rack.Bay] = record;
                HostOpenPending.Add(rack);
            }
        }
        AdoptSupplies();
    }

    /// <summary>A new host takes over the level-start supply points from the racks it saw laid.</summary>
    private static void AdoptSupplies()
    {
        var now = Time.time;
        foreach (var drop in OrdnanceContent.Rules.Drops)
        {
            // Level-start calls are summoned by lookup 0, and their throw id comes from the drop's
            // name.
            var call = (0ul, DeveloperDrops.LevelStartCall(drop.Name));
            if (drop.When != DropWhen.LevelStart || drop.Arrival != OrdnanceArrivalMode.Direct ||
                drop.Overrides is not { } overrides ||
                SupplyRule.From(overrides) is not { } rule ||
                !Laid.TryGetValue(call, out var laid) ||
                Wire.TryRack(laid.Item2, out var record) is false) continue;
            // Marks the bays that still have a rack standing.
            var lying = new bool[2];
            foreach (var rack in Racks)
            {
                // Bays with a rack still standing are marked for the point. The array has two
                // entries, matching the two bays OnData accepts.
                if (rack.Summoner == 0ul && rack.ThrowId == call.Item2) lying[rack.Bay] = true;
            }

            var point = new SupplyPoint(rule, record.Spec.Count);
            point.Adopt(lying, laid.Item1, now);
            Supplies[call] = (point, laid.Item2);
        }
    }

    /// <summary>Host only: adopted racks open once their claims are ready.</summary>
    private static void OpenAdopted()
    {
        for (var index = HostOpenPending.Count - 1; index >= 0; index--)
        {
            var rack = HostOpenPending[index];
            // A rack that was taken, has no claim, or was removed leaves the queue without
            // opening. A claim that is not ready waits for a later frame.
            if (rack.Claim == null || rack.Claim.IsTaken || !Racks.Contains(rack))
                HostOpenPending.RemoveAt(index);
            else if (rack.Claim.IsReady)
            {
                HostOpenPending.RemoveAt(index);
                OrdnanceDelivery.HostOpenClaim(rack.Summoner, rack.ThrowId, rack.Bay);
            }
        }
    }
    internal static void Clear(ArsenalVoid why)
    {
        if (why == ArsenalVoid.HostChange) { HostChanged(); return; }
        foreach (var rack in Racks) Destroy(rack.Look);
        Racks.Clear(); UnavailableRacks.Clear(); HostRacks.Clear(); HostOpenPending.Clear(); Supplies.Clear(); Laid.Clear();
        // A checkpoint reload keeps the saved supply snapshots, so HostArrived can restore the
        // points.
        if (why != ArsenalVoid.CheckpointReload) SavedSupplies.Clear();
        Launchers.Clear();
        AdoptedLaunchers.Clear(); _adoptLaunchers = false;
        _promptRack = null; _promptText = _promptKey = "";
        if (_phase == Phase.None) _claim = null;
        Loans.Clear();
        // Tuned archetype and recoil copies are dropped, so the next equip makes fresh ones.
        OwnBlocks.Clear();
        OwnRecoil.Clear();
        if (why == ArsenalVoid.CheckpointReload)
        {
            // Only a loan under way, or a slot the checkpoint left with this feature, is carried over the reload.
            var adopting = _phase != Phase.None || Slot.CheckpointHolder == SlotOwner;
            var was = _lease;
            Reset();
            if (!adopting) return;
            // A lease still held is reused; otherwise the slot is taken again under the same owner
            // name.
            _lease = was is { Held: true } ? was : Slot.Take(SlotOwner, () => OrdnanceText.T("rack.inHand"));
            // The carried lease is unparked.
            _lease.Parked = false;
            // What the slot holds is settled once the checkpoint has.
            _phase = Phase.Reconciling;
            _phaseStarted = Time.time;
            return;
        }
        End();
    }
}
