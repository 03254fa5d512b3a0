/*
 * Runs the local side of a call-in: holding the summon key opens command entry, arrow presses are
 * matched against the local loadout, and a full match lets the player throw a temporary ball item
 * whose landing is reported to the session. Update drives a four-phase machine (Idle, Command,
 * Holding, Restoring) and also ages thrown balls and landing beacons. Before the ball is handed
 * over, the consumable slot's item, its ammo and the wielded slot are saved, and throwing,
 * cancelling, failing and checkpoint reloads all lead through EndInput or Restore to put them
 * back. The keyboard lease is static and reused while held.
 */
using ForgeCore;
using ForgeOrdnance;
using ForgeUI;
using Player;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeOrdnance;

internal sealed partial class OrdnanceController
{
    /// <summary>
    /// An unreported thrown ball older than this many seconds counts as a failed landing in
    /// TickThrown.
    /// </summary>
    private const float BallTimeout = 20.0f;
    /// <summary>
    /// Grace period after BeginCarry for the ball to become the wielded slot before BallInHand
    /// gives up.
    /// </summary>
    private const float WieldSeconds = 3.0f;
    /// <summary>
    /// After a throw, how long the ball may stay in the consumable slot before Restore clears it by
    /// force.
    /// </summary>
    private const float ClearSeconds = 3.0f;
    private const uint BallItemId = BeaconItem.BlockId;

    private static readonly ForgeVisual.ShakeSpec LandingShake = new(0.25f, 40f, 0.7f, 18f, 0f);
    /// <summary>
    /// Deadline for the ball's spawn callback, counted from the first throw attempt or from the
    /// throw itself.
    /// </summary>
    private const float SpawnSeconds = 5.0f;
    /// <summary>
    /// Blocked while a command is typed, and polled during Holding so any weapon switch cancels the
    /// call.
    /// </summary>
    private static readonly InputAction[] Switching = [
        InputAction.WeaponPrimary, InputAction.WeaponSecondary, InputAction.WeaponTertiary,
        InputAction.WeaponMelee, InputAction.SwitchLocker, InputAction.SwitchPrev, InputAction.SwitchNext];

    // The one place the command controls the user's keyboard, and only then
    private static InputLease? _input;
    /// <summary>
    /// True only while a lease exists and reports itself held.
    /// </summary>
    internal static bool InputHeld => _input != null && _input.IsHeld;

    private readonly OrdnanceSession _session;
    /// <summary>
    /// Arrows entered since the last clear; cleared on a wrong prefix, a refused call, a throw and
    /// every EndInput.
    /// </summary>
    private readonly List<Direction> _typed = [];
    /// <summary>
    /// Balls thrown here, kept after their landing is reported until they are 30 s old or the
    /// session names their throw id.
    /// </summary>
    private readonly List<ThrownBeacon> _thrown = [];
    private readonly List<OrdnanceBeacon> _beacons = [];

    private Phase _phase;
    private OrdnanceDefinition? _held;
    /// <summary>
    /// The call whose ball spawn is still expected; it outlives Holding so TickAwaiting can still
    /// time it out after the throw.
    /// </summary>
    private OrdnanceDefinition? _awaiting;
    /// <summary>
    /// float.MaxValue means no deadline yet; EndInput sets 0 together with clearing _awaiting.
    /// </summary>
    private float _awaitUntil;
    /// <summary>
    /// Bumped whenever a call starts or is dropped, so callbacks handed out by CaptureThrow for an
    /// older call are ignored.
    /// </summary>
    private ulong _throwToken;
    private Item? _matchedBall;

    /// <summary>
    /// True from BeginCarry until Restore succeeds or EndInput runs without restoring; the saved
    /// fields below are only meaningful while it is set.
    /// </summary>
    private bool _carrying;
    private uint _savedItem;
    private float _savedAmmo;
    private Player.InventorySlot _savedSlot;
    private bool _ballWielded;
    private float _carryStart;
    /// <summary>
    /// Frame on which the slot was first seen without the ball; -1 means not seen yet.
    /// </summary>
    private int _emptyFrame;
    /// <summary>
    /// Zero means no forced-clear deadline and no error log when the ball is still present.
    /// </summary>
    private float _restoreDeadline;

    private uint _throwCounter;

    /// <summary>
    /// Carry state taken at a checkpoint, replayed if that checkpoint is reloaded.
    /// </summary>
    private OrdnanceController.CarrySnapshot? _checkpointCarry;
    /// <summary>
    /// While set, Restore waits until Checkpoint.Settled.
    /// </summary>
    private bool _checkpointRestoring;
    private readonly record struct CarrySnapshot(uint Item, float Ammo, Player.InventorySlot Slot);

    internal OrdnanceController(OrdnanceSession session)
    {
        _session = session;
        _session.Notice += text => Notify(text);
        _session.ThrowRejected += ThrowRejected;
        _session.BeaconStarted += BeaconStarted;
        _session.BeaconArrived += BeaconArrived;
        // BeaconFailed reuses RemoveBeacon because it supplies the same thrower and throw id pair.
        _session.BeaconFailed += RemoveBeacon;
        _session.PresentationReset += ClearPresentation;
        GameEvents.CheckpointReached += CheckpointReached;
        GameEvents.CheckpointReloaded += CheckpointReloaded;
        GameEvents.LevelEnded += DiscardInput;
        BeaconItem.Spawned += BallSpawned;
        BeaconItem.ThrowCallback = CaptureThrow;
    }

    /// <summary>
    /// Restoring is reported as Idle, since the player no longer types or holds a call then.
    /// </summary>
    internal OrdnancePhase CurrentPhase => _phase switch
    {
        Phase.Command => OrdnancePhase.Entering,
        Phase.Holding => OrdnancePhase.Holding,
        _ => OrdnancePhase.Idle,
    };

    internal IReadOnlyList<Direction> Entered => _typed;
    /// <summary>
    /// A reported ball no longer counts, even though it stays in _thrown for a while.
    /// </summary>
    internal bool CallInProgress => _phase != Phase.Idle || _awaiting != null || _thrown.Exists(ball => !ball.Reported);
    internal OrdnanceDefinition? Held => _held;

    internal event Action<string>? NoticePosted;

    internal void LevelLeft()
    {
        DiscardInput();
        ClearPresentation();
    }

    /// <summary>
    /// Session and gear payload tick even outside a level; there any open call ends without
    /// restoring. TickAwaiting runs after TickInput so a deadline set by this frame's input is in
    /// place before it is checked.
    /// </summary>
    internal void Update(float now)
    {
        try
        {
            _session.Tick(now);
            GearPayload.Tick(now);
            if (!_session.InLevel)
            {
                if (_phase != Phase.Idle || _carrying) EndInput(restore: false);
                return;
            }
            TickThrown(now);
            TickBeacons(now);
            TickInput(now);
            TickAwaiting(now);
        }
        catch (Exception exception)
        {
            // Never leaves the keyboard taken behind a failure
            Plugin.Logger.ErrorOnce("Ordnance update failed; input hold released: " + exception);
            // Restoring is attempted here so a failure mid-call does not leave the ball in place
            // of the saved item.
            try { EndInput(restore: true); }
            catch (Exception releaseFailure) { Plugin.Logger.ErrorOnce("Releasing input after a failure also failed: " + releaseFailure); }
        }
    }

    /// <summary>
    /// Null unless the game is in first-person focus and the local agent exists and is alive.
    /// </summary>
    private static Player.PlayerAgent? LiveAgent()
    {
        var agent = Players.Local;
        return FocusStateManager.CurrentState == eFocusState.FPS && agent != null && agent.Alive ? agent : null;
    }

    private void TickInput(float now)
    {
        var summon = OrdnanceKeys.Summon;
        switch (_phase)
        {
            case Phase.Idle:
                // Opening needs a fresh press, while Command then needs the key held the whole
                // time.
                if (!summon.Pressed || _session.CallMenuOff || OrdnanceApi.CallsBlocked) return;
                if (LiveAgent() is not { } agent) return;

                if (!_session.Enabled)
                {
                    Notify(OrdnanceText.T("notice.off", OrdnanceText.T(_session.DisabledReason ?? "reject.Other")));
                    return;
                }
                if (_session.LocalLoadout().Count == 0)
                {
                    Notify(OrdnanceText.T("notice.emptyLoadout", OrdnanceText.T("lobby.button")));
                    return;
                }
                if (_awaiting != null) { Notify(OrdnanceText.T("notice.awaiting")); return; }

                // On failure BeginCarry has already put the inventory back, so the phase simply
                // stays Idle.
                if (!BeginCarry(agent, now)) return;
                _typed.Clear();
                _phase = Phase.Command;
                OrdnanceCues.Local(OrdnanceSound.CallOpen);
                // Movement is blocked while ReadArrow also reads the movement keys as arrows, so
                // typing does not walk the character.
                HoldInput(InputAction.MoveHorizontal, InputAction.MoveVertical, InputAction.Crouch, InputAction.Run,
                    InputAction.SwitchWeapon,
                    Switching[0], Switching[1], Switching[2], Switching[3], Switching[4],
                    Switching[5], Switching[6]);
                break;

            case Phase.Command:
                if (LiveAgent() is not { } typing)
                {
                    Cancel();
                    return;
                }
                if (OrdnanceApi.CallsBlocked)
                {
                    Cancel();
                    return;
                }
                if (!summon.Held)
                {
                    Cancel();
                    return;
                }
                // Before the ball is wielded, the slot must still hold it; the WieldSeconds grace
                // starts from BeginCarry.
                if (!BallInHand(typing, true, now))
                {
                    Cancel();
                    return;
                }
                if (ReadArrow() is { } step)
                {
                    Typed(step, now);
                }
                break;

            case Phase.Holding:
                // Consumption is checked before the cancel conditions, so a ball already used
                // counts as thrown even if another condition also holds this frame.
                if (BallConsumed())
                {
                    Thrown(now);
                    return;
                }
                // The spawn deadline starts with the first throw attempt, not when Holding begins.
                if (ThrowWatch.Attempted && _awaitUntil == float.MaxValue) _awaitUntil = now + SpawnSeconds;
                if (LiveAgent() is not { } wielding)
                {
                    Cancel();
                    return;
                }
                if (OrdnanceApi.CallsBlocked)
                {
                    Cancel();
                    return;
                }
                ThrowWatch.Tick(wielding);
                // A second press of the summon key cancels the held call.
                if (summon.Pressed) { Cancel(); return; }
                if (SwitchPressed()) { Cancel(); return; }
                if (!BallInHand(wielding, false, now)) { Cancel(); return; }
                break;

            case Phase.Restoring:
                TickRestoring(now);
                break;
        }
    }

    private void Cancel()
    {
        OrdnanceCues.Local(OrdnanceSound.CallCancel);
        EndInput(restore: true);
    }

    /// <summary>
    /// One arrow per frame at most; on simultaneous presses the first of up, down, left, right
    /// wins.
    /// </summary>
    private static Direction? ReadArrow()
    {
        if (OrdnanceKeys.Up.Pressed || UIKitKeys.GameKeyDown(InputAction.MoveVertical, false)) return Direction.Up;
        if (OrdnanceKeys.Down.Pressed || UIKitKeys.GameKeyDown(InputAction.MoveVertical, true)) return Direction.Down;
        if (OrdnanceKeys.Left.Pressed || UIKitKeys.GameKeyDown(InputAction.MoveHorizontal, true)) return Direction.Left;
        if (OrdnanceKeys.Right.Pressed || UIKitKeys.GameKeyDown(InputAction.MoveHorizontal, false)) return Direction.Right;
        return null;
    }

    // Each arrow its own timbre, so the side of the input pad that was hit can be read with
    // the eyes closed
    private static OrdnanceSound KeySound(Direction step) => step switch
    {
        Direction.Up => OrdnanceSound.KeyUp,
        Direction.Down => OrdnanceSound.KeyDown,
        Direction.Left => OrdnanceSound.KeyLeft,
        _ => OrdnanceSound.KeyRight,
    };

    private static bool SwitchPressed()
    {
        foreach (var action in Switching) if (InputLease.Down(action)) return true;
        // Scroll-style switching comes through this axis; anything beyond 0.1 either way counts.
        return Math.Abs(InputLease.Axis(InputAction.SwitchWeapon)) > 0.1f;
    }

    /// <summary>
    /// Prefix plays the arrow's own sound and waits for more; None clears the entry but stays in
    /// Command. Any other kind is a full match whose Index picks the loadout entry, which is then
    /// checked against the book for this player and time; a refusal also clears the entry.
    /// </summary>
    private void Typed(Direction step, float now)
    {
        _typed.Add(step);
        var loadout = _session.LocalLoadout();
        var result = CommandMatcher.Match(loadout, _typed);

        switch (result.Kind)
        {
            case MatchKind.Prefix:
                OrdnanceCues.Local(KeySound(step));
                return;

            case MatchKind.None:
                OrdnanceCues.Local(OrdnanceSound.KeyWrong);
                // The wrong-key cue already played, so the denied sound is suppressed.
                Notify(OrdnanceText.T("notice.noMatch"), denied: false);
                _typed.Clear();
                return;
        }

        var definition = loadout[result.Index]!;
        var availability = _session.Book.Check(OrdnanceSession.Local, definition.Key, now);
        if (availability != Rejection.None)
        {
            Notify(OrdnanceText.T("notice.callInRefused", OrdnanceContent.Name(definition), OrdnanceText.Reason(availability)));
            _typed.Clear();
            return;
        }
        BeginHolding(definition);
    }

    /// <summary>
    /// Input is released so the player can move and throw freely; _awaitUntil stays at
    /// float.MaxValue until ThrowWatch reports an attempt.
    /// </summary>
    private void BeginHolding(OrdnanceDefinition definition)
    {
        _held = definition;
        _awaiting = definition;
        _throwToken++;
        _matchedBall = null;
        _awaitUntil = float.MaxValue;
        _phase = Phase.Holding;
        OrdnanceCues.Local(OrdnanceSound.CodeComplete);
        HandPulse.Start(definition.BeamRgb);
        ReleaseInput();
        ThrowWatch.Begin();
    }

    /// <summary>
    /// Moves to Restoring with a ClearSeconds forced-clear deadline and restarts the spawn
    /// deadline; _awaiting is kept for the spawn callback.
    /// </summary>
    private void Thrown(float now)
    {
        if (_phase != Phase.Holding) return;
        _held = null;
        _typed.Clear();
        ReleaseInput();
        ThrowWatch.End();
        _phase = Phase.Restoring;
        _emptyFrame = -1;
        _restoreDeadline = now + ClearSeconds;
        _awaitUntil = now + SpawnSeconds;
    }

    /// <summary>
    /// Waits for a live agent. If the ball has left the slot, Restore runs one frame after that is
    /// first seen, e.g. empty first seen on frame 100, restored on frame 101 or later. If the ball
    /// is still there, it waits until _restoreDeadline and then Restore clears it; a deadline of 0
    /// skips both the wait and the log. A failed Restore leaves _carrying set, so this retries
    /// every tick.
    /// </summary>
    private void TickRestoring(float now)
    {
        var agent = Players.Local;
        if (agent == null || agent.WasCollected || !agent.Alive) return;

        if (!BallInSlot())
        {
            var frame = Time.frameCount;
            if (_emptyFrame < 0) { _emptyFrame = frame; return; }
            if (frame <= _emptyFrame) return;
        }
        else if (now < _restoreDeadline)
        {
            return;
        }
        else if (_restoreDeadline > 0)
        {
            Plugin.Logger.ErrorOnce("The summoning ball was still in the consumable slot "
                + ClearSeconds + " s after the throw; it is cleared by force.");
        }

        Restore();
        if (_carrying) return;
        _phase = Phase.Idle;
    }

    /// <summary>
    /// Runs when the level ends; the checkpoint snapshot is dropped and nothing is restored.
    /// </summary>
    private void DiscardInput()
    {
        _checkpointCarry = null;
        EndInput(restore: false);
    }

    /// <summary>
    /// The snapshot is taken before the inventory is put back, so a later reload of this checkpoint
    /// can swap the ball out again.
    /// </summary>
    private void CheckpointReached()
    {
        _checkpointCarry = _carrying
            ? new CarrySnapshot { Item = _savedItem, Ammo = _savedAmmo, Slot = _savedSlot }
            : null;
        if (_carrying) EndInput(restore: true);
    }

    /// <summary>
    /// Reloads the snapshot into the carry fields and enters Restoring with no deadline, so
    /// TickRestoring hands off to Restore, which waits for Checkpoint.Settled.
    /// </summary>
    private void CheckpointReloaded()
    {
        EndInput(restore: false);
        if (_checkpointCarry is not { } carry) return;

        _savedItem = carry.Item;
        _savedAmmo = carry.Ammo;
        _savedSlot = carry.Slot;
        _carrying = _checkpointRestoring = true;
        _phase = Phase.Restoring;
        _emptyFrame = -1;
        _restoreDeadline = 0f;
    }

    /// <summary>
    /// The finally block settles the carry state even if releasing the lease throws. With restore,
    /// Restore runs at once; if it cannot finish, the phase stays Restoring so TickRestoring
    /// retries.
    /// </summary>
    private void EndInput(bool restore)
    {
        if (_phase == Phase.Holding) ThrowWatch.End();
        _phase = Phase.Idle;
        _held = null;
        _awaiting = null;
        _throwToken++;
        _matchedBall = null;
        _awaitUntil = 0;
        _typed.Clear();
        try
        {
            ReleaseInput();
        }
        finally
        {
            if (!restore)
            {
                _carrying = false;
                _checkpointRestoring = false;
            }
            else if (_carrying)
            {
                _phase = Phase.Restoring;
                _emptyFrame = -1;
                _restoreDeadline = 0f;
                Restore();
                if (!_carrying) _phase = Phase.Idle;
            }
        }
    }

    private static void HoldInput(params InputAction[] actions)
    {
        // An existing held lease is reused, so further blocks add to it.
        if (!InputHeld) _input = InputLease.Take("EvtaNix.ForgeOrdnance");
        _input!.Block(actions);
    }

    private static void ReleaseInput()
    {
        _input?.Dispose();
        _input = null;
    }

    private static bool BallInSlot()
    {
        var backpack = PlayerBackpackManager.LocalBackpack;
        return backpack != null
            && backpack.TryGetBackpackItem(Player.InventorySlot.Consumable, out var item)
            && item != null && item.ItemID == BallItemId;
    }

    private static bool BallInSlot(Player.PlayerBackpack backpack)
    {
        return backpack != null
            && backpack.TryGetBackpackItem(Player.InventorySlot.Consumable, out var item)
            && item != null && item.ItemID == BallItemId;
    }

    /// <summary>
    /// False when there is no backpack; true when the slot holds something else or the ball has no
    /// charges left.
    /// </summary>
    private static bool BallConsumed()
    {
        var backpack = PlayerBackpackManager.LocalBackpack;
        return backpack != null && (!BallInSlot(backpack) || backpack.AmmoStorage.ConsumableAmmo.BulletsInPack <= 0);
    }

    private bool BeginCarry(Player.PlayerAgent agent, float now)
    {
        var backpack = PlayerBackpackManager.LocalBackpack;
        var inventory = agent.Inventory;
        if (backpack == null || inventory == null)
        {
            Plugin.Logger.ErrorOnce("The local backpack is not available for a call-in.");
            return false;
        }

        var wielded = inventory.WieldedSlot;
        // These slots hold carried level items, which the call would displace, so the call is
        // refused.
        if (wielded is Player.InventorySlot.InLevelCarry or Player.InventorySlot.InPocket or Player.InventorySlot.Pickup)
        {
            Notify(OrdnanceText.T("notice.carrying"));
            return false;
        }

        _savedSlot = wielded;
        _savedItem = 0;
        _savedAmmo = 0;
        if (backpack.TryGetBackpackItem(Player.InventorySlot.Consumable, out var itemInSlot) && itemInSlot != null)
        {
            _savedItem = itemInSlot.ItemID;
            _savedAmmo = backpack.AmmoStorage.ConsumableAmmo.AmmoInPack;
        }

        // Carry state is set before the ball is added so the catch block's EndInput can restore
        // it.
        _carrying = true;
        _ballWielded = false;
        _carryStart = now;

        try
        {
            PlayerBackpackManager.AddDebugItem(BallItemId, 1f);
            var ammo = backpack.AmmoStorage;
            if (!BallInSlot()) throw new InvalidOperationException("AddDebugItem did not put the ball in the consumable slot");
            var pack = ammo.ConsumableAmmo;
            // A ball arriving with other than one charge is set to the cost of one bullet and
            // checked again.
            if (pack.BulletsInPack != 1)
            {
                ammo.SetAmmo(AmmoType.CurrentConsumable, pack.CostOfBullet);
                if (pack.BulletsInPack is var charges and not 1)
                    throw new InvalidOperationException("the ball has " + charges + " charges instead of 1");
            }
        }
        catch (Exception exception)
        {
            Plugin.Logger.ErrorOnce("Readying the summoning ball failed; the inventory is put back: " + exception);
            Notify(OrdnanceText.T("notice.ballFailed"));
            EndInput(restore: true);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Once the ball has been wielded, wielding anything else fails the call at once.
    /// </summary>
    private bool BallInHand(Player.PlayerAgent agent, bool beforeWield, float now)
    {
        if (beforeWield && !BallInSlot()) return false;

        if (agent.Inventory.WieldedSlot == Player.InventorySlot.Consumable)
        {
            _ballWielded = true;
            return true;
        }

        if (_ballWielded) return false;
        if (now - _carryStart > WieldSeconds)
        {
            Plugin.Logger.ErrorOnce("The summoning ball did not reach the hand within " + WieldSeconds + " s; the inventory is put back.");
            Notify(OrdnanceText.T("notice.ballFailed"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Early returns keep _carrying set so the caller retries. The ball is cleared without
    /// dropping, the saved item comes back with its ammo corrected if it differs by more than
    /// 0.001, and a nonzero saved slot is wielded again unless it was the consumable slot that just
    /// got its item back.
    /// </summary>
    private void Restore()
    {
        if (!_carrying) return;
        if (_checkpointRestoring && !Checkpoint.Settled) return;
        var agent = Players.Local;
        var backpack = PlayerBackpackManager.LocalBackpack;
        if (agent == null || agent.WasCollected || !agent.Alive || backpack == null || agent.Inventory == null) return;

        try
        {
            if (BallInSlot(backpack)) PlayerBackpackManager.ClearLocalSlot(Player.InventorySlot.Consumable, drop: false, safeMode: false);
            if (_savedItem != 0)
            {
                PlayerBackpackManager.AddDebugItem(_savedItem, _savedAmmo);
                var ammo = backpack.AmmoStorage;
                if (Math.Abs(ammo.ConsumableAmmo.AmmoInPack - _savedAmmo) > 0.001f) ammo.SetAmmo(AmmoType.CurrentConsumable, _savedAmmo);
                ammo.UpdateSlotAmmoUI(Player.InventorySlot.Consumable);
            }
            if (_savedSlot != 0 && (_savedItem == 0 || _savedSlot != Player.InventorySlot.Consumable))
            {
                agent.Sync.WantsToWieldSlot(_savedSlot, false);
            }
            _carrying = false;
            _checkpointRestoring = false;
        }
        catch (Exception exception)
        {
            Plugin.Logger.ErrorOnce("Putting the inventory back after a call-in failed: " + exception);
        }
    }

    /// <summary>
    /// Returns null when no call is awaited; otherwise the callback captures the current token, and
    /// a spawn reported after the token has moved on is only logged.
    /// </summary>
    private Action<ISyncedItem, Player.PlayerAgent>? CaptureThrow()
    {
        if (_awaiting == null) return null;
        var token = _throwToken;

        return (item, _) =>
        {
            if (token != _throwToken || _awaiting == null)
            {
                Plugin.Logger.ErrorOnce("A summoning ball spawn arrived after its call expired; it is ignored.");
                return;
            }
            _matchedBall = item.TryCast<Item>() ?? throw new InvalidOperationException("The ball callback did not return an item.");
        };
    }

    /// <summary>
    /// Drops the expected call once its deadline passes; if the player is still holding, the
    /// inventory is restored too.
    /// </summary>
    private void TickAwaiting(float now)
    {
        if (_awaiting == null || now <= _awaitUntil) return;
        Plugin.Logger.ErrorOnce("The thrown summoning ball for '" + _awaiting.Id + "' never appeared; the call is lost.");
        Notify(OrdnanceText.T("notice.noBeacon"));
        _awaiting = null;
        _throwToken++;
        _matchedBall = null;
        if (_phase == Phase.Holding) EndInput(restore: true);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries. A ball that has settled is reported once;
    /// an unreported one that vanished, fell or exceeded BallTimeout yields a refusal notice and is
    /// dropped.
    /// </summary>
    private void TickThrown(float now)
    {
        for (var i = _thrown.Count - 1; i >= 0; i--)
        {
            var ball = _thrown[i];
            if (!ball.Reported && ball.Settled(now))
            {
                ball.Reported = true;
                var land = ball.Position;
                _session.ReportLanding(new LandingMessage
                {
                    ThrowId = ball.ThrowId, Key = ball.Key, Replicator = ball.Replicator,
                    Origin = ball.Origin, Landing = new Vec3(land.x, land.y, land.z),
                });
                continue;
            }
            if (!ball.Reported && (ball.Gone || ball.Fell || ball.Age(now) > BallTimeout))
            {
                Notify(OrdnanceText.T("notice.refused", OrdnanceText.Reason(Rejection.LandingTimeout)));
                _thrown.RemoveAt(i);
                continue;
            }
            if (ball.Reported && ball.Age(now) > 30f) _thrown.RemoveAt(i);
        }
    }

    private void ThrowRejected(uint throwId)
    {
        for (var i = _thrown.Count - 1; i >= 0; i--)
        {
            if (_thrown[i].ThrowId == throwId) _thrown.RemoveAt(i);
        }
    }

    /// <summary>
    /// Only the local thrower's pending ball is dropped here; a beacon is added for every thrower.
    /// </summary>
    private void BeaconStarted(CallKey call, CallRow row, OrdnanceDefinition definition)
    {
        if (call.Thrower == OrdnanceSession.Local)
        {
            for (var i = _thrown.Count - 1; i >= 0; i--)
            {
                if (_thrown[i].ThrowId == call.ThrowId) _thrown.RemoveAt(i);
            }
        }

        _beacons.Add(new OrdnanceBeacon(call.Thrower, call.ThrowId, definition,
            new Vector3(row.Landing.X, row.Landing.Y, row.Landing.Z), row.Delay));
    }

    private void BeaconArrived(ArrivedMessage message, OrdnanceDefinition definition)
    {
        RemoveBeacon(message.Thrower, message.ThrowId);
        // An arrival value of 1 and payloads with their own arrival both skip the camera shake.
        if (message.Arrival == 1) return;
        if (OrdnanceApi.TryGetPayload(definition.PayloadType, out var payload) && payload!.HasOwnArrival) return;
        ForgeVisual.CameraShake.Shake(new Vector3(message.Landing.X, message.Landing.Y, message.Landing.Z), LandingShake);
    }

    private void RemoveBeacon(ulong thrower, uint throwId)
    {
        for (var i = _beacons.Count - 1; i >= 0; i--)
        {
            var beacon = _beacons[i];
            if (beacon.Thrower != thrower || beacon.ThrowId != throwId) continue;
            beacon.Destroy();
            _beacons.RemoveAt(i);
        }
    }

    private void TickBeacons(float now)
    {
        for (var i = _beacons.Count - 1; i >= 0; i--)
        {
            // A beacon still present 10 s after its arrival time is destroyed here.
            if (now > _beacons[i].ArriveAt + 10f)
            {
                _beacons[i].Destroy();
                _beacons.RemoveAt(i);
                continue;
            }
            _beacons[i].Tick(now);
        }
    }

    /// <summary>
    /// Inventory is restored only while still in a level. A host change hands deliveries and claims
    /// to their HostChanged handlers instead of clearing them, and leaves GearPayload as it is.
    /// </summary>
    private void ClearPresentation(bool hostChange = false)
    {
        EndInput(restore: _session.InLevel);
        _thrown.Clear();
        foreach (var beacon in _beacons) beacon.Destroy();
        _beacons.Clear();
        if (hostChange)
        {
            Deliveries.HostChanged();
            OrdnanceClaims.HostChanged();
        }
        else
        {
            Deliveries.Clear();
            OrdnanceClaims.Clear();
            GearPayload.Clear();
        }
    }

    private void Notify(string text, bool denied = true)
    {
        // Every notice plays the denied sound unless the caller opts out.
        if (denied) OrdnanceCues.Local(OrdnanceSound.Denied);
        NoticePosted?.Invoke(text);
    }

    private enum Phase { Idle, Command, Holding, Restoring }
}
