/*
 * Runs the local player's side of piloting an exosuit frame, driven each frame by Tick and then
 * LateTick. Tick looks up the frame whose record names the local player as pilot. Without one, it
 * runs the boarding offer and builds first-person shells ahead of time. With one, it follows the
 * record's host-set state through Entering, Piloted and Exiting, and releases control the moment
 * the record stops naming this player. Actions are sent to FrameWorld as requests rather than
 * written into the record, and host answers come back through Refused, Ejected, Hit and
 * RocketsLaunched. All state sits in static fields, which Release and LevelCleanup reset. LateTick
 * must run after the game has placed the player, so the camera lease gets the last word on the
 * view.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Enemies;
using ForgeCore;
using ForgeUI;
using ForgeVisual;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnance.Frames
{
    /// <summary>
    /// Everything a player experiences of the exosuit. Holds the seat, drives controls and the
    /// cockpit, and reports what it did to the host.
    /// </summary>
    internal static class LocalPilot
    {
        /// <summary>
        /// Seconds the Use button must be held on a frame before the enter request goes out; the
        /// prompt's progress bar shows the held time divided by this, so 0.5 s held shows half.
        /// </summary>
        const float BoardHoldSeconds = 1f;
        /// <summary>
        /// Horizontal reach in metres of the boarding search; it seeds the running best distance,
        /// so only frames nearer than this can become the target.
        /// </summary>
        const float HintDistance = 3f;
        /// <summary>
        /// Seconds the exit key must be held in Ride before the exit request is sent.
        /// </summary>
        internal const float ExitHoldSeconds = 0.8f;
        /// <summary>
        /// Minimum spacing in seconds between routine ammo reports to the host; the report sent on
        /// exit ignores it.
        /// </summary>
        const float AmmoReportInterval = 0.5f;
        /// <summary>
        /// Seconds between boost sweeps; TickSkillInput also reuses it as the stick dead zone for
        /// telling a standstill charge.
        /// </summary>
        const float BreachInterval = 0.1f;
        /// <summary>
        /// Seconds a damaged weak door is left alone before the same charge may damage it again.
        /// </summary>
        const float BreachRehit = 0.4f;

        /// <summary>
        /// Keyed by a door's native pointer and holding the clock value until which that door is
        /// skipped; cleared whenever a new charge starts.
        /// </summary>
        static readonly Dictionary<nint, float> DoorHitAt = new();

        /// <summary>
        /// Both movement axes, blocked while climbing in or out and while a boost charges from a
        /// standstill.
        /// </summary>
        static readonly InputAction[] Walking = { InputAction.MoveHorizontal, InputAction.MoveVertical };
        static readonly InputAction[] Jumping = { InputAction.Jump };

        // Input leases this suit holds against the game's own actions.
        static InputLease _input;   // walking locked while climbing in or out
        static InputLease _chargeInput;                     // the charge lock, noted below
        static InputLease _plantInput;                      // held upright on a planted siege mount

        static void HoldWalking()
        {
            // A new lease is taken only when none is held, so Entering and Exiting both calling
            // this reuse one lease instead of stacking them.
            if (_input == null || !_input.IsHeld) _input = InputLease.Take("EvtaNix.ForgeOrdnance");
            _input.Block(Walking);
        }

        /// <summary>
        /// Disposing and nulling lets later checks see no lease; a second call finds null and does
        /// nothing more.
        /// </summary>
        static void ReleaseInput() { _input?.Dispose(); _input = null; }

        /// <summary>Input locks while the boost charges from a standstill and while a siege mount is planted.</summary>
        static void TickSkillInput(FrameRecord r, float now)
        {
            // A standstill charge means the boost is active and both stick axes are under 0.1 in
            // magnitude: an axis reading of 0.05 counts as still, 0.2 does not.
            var charging = r.Boosting(now)
                && Math.Abs(InputLease.Axis(InputAction.MoveHorizontal)) < BreachInterval
                && Math.Abs(InputLease.Axis(InputAction.MoveVertical)) < BreachInterval;
            // The charge lease is taken once when charging starts and kept until the condition
            // fails, so it is not retaken every frame.
            if (charging)
            {
                if (_chargeInput == null || !_chargeInput.IsHeld)
                {
                    _chargeInput = InputLease.Take("EvtaNix.ForgeOrdnance");
                    _chargeInput.Block(Walking);       // also the left stick, so it stays still
                    _chargeInput.Steer(0f, 1f);
                }
            }
            else if (_chargeInput != null) ReleaseCharge();

            // The planted lock uses its own lease, so it can end independently of the charge lock;
            // it blocks only jumping.
            var planted = FrameRules.Planted(r);
            if (planted)
            {
                if (_plantInput == null || !_plantInput.IsHeld)
                {
                    _plantInput = InputLease.Take("EvtaNix.ForgeOrdnance");
                    _plantInput.Block(Jumping);
                }
            }
            else if (_plantInput != null) ReleasePlant();
        }

        static void ReleaseCharge() { _chargeInput?.Dispose(); _chargeInput = null; }
        static void ReleasePlant() { _plantInput?.Dispose(); _plantInput = null; }

        /// <summary>This mod's own drawing.</summary>
        internal static void RegisterHud()
        {
            Hud.Register();
            // The picked list is only flagged here; BuildShellsInElevator re-reads it on its next
            // run.
            OrdnanceApi.PickedParametersChanged += () => _pickedStale = true;
        }

        internal static FrameWords Words => Hud.Words;

        internal static FrameUnit Unit => _unit;
        /// <summary>
        /// Reports true only while a suit is held and the climb-in has put the player in the seat.
        /// </summary>
        internal static bool Inside => _unit != null && _inside;
        internal static bool CarriesHeavy => _unit != null && _unit.Record.Spec.CarryHeavy;
        /// <summary>
        /// True only in the Piloted phase, not during the climb in or out.
        /// </summary>
        internal static bool Piloting => _unit != null && _phase == FrameState.Piloted;

        /// <summary>The ride's speed, applied to the local player's movement while piloting.</summary>
        internal static Vector3 Velocity(Player.PlayerAgent owner, Vector3 velocity)
        {
            // Returns the game's velocity untouched unless the local pilot is in the Piloted
            // phase.
            var unit = _unit;
            if (unit == null || _phase != FrameState.Piloted) return velocity;
            var r = unit.Record;
            var m = r.Spec.Movement;
            // The frame's own multiplier is cut further during a bump hitch: a multiplier of 1.0
            // inside the 0.12 s window becomes 0.35.
            var multiplier = FrameRules.SpeedMultiplier(r, Time.time);
            if (Time.time < _hitchUntil) multiplier *= HitchSpeed;
            if (_sprinting)
            {
                // Sprinting belongs to the boost alone: without heat the game's run speed is
                // brought back down to the walk rate.
                if (_sprintBonus) multiplier *= m.Sprint;
                else
                {
                    var data = owner.PlayerData;
                    // Without the boost bonus, running is scaled back to walking: walk 2 and run 4
                    // give a factor of 0.5. The runMoveSpeed check keeps the division away from
                    // zero.
                    if (data != null && data.runMoveSpeed > 0f) multiplier *= data.walkMoveSpeed / data.runMoveSpeed;
                }
            }
            return velocity * multiplier;
        }

        /// <summary>
        /// The jump factor for as long as the local player pilots; the square root of the
        /// frame's jump multiplier, and 1 otherwise.
        /// </summary>
        internal static float JumpSpeed(Player.PlayerAgent owner)
        {
            var unit = _unit;
            if (unit == null || _phase != FrameState.Piloted || owner == null || !owner.IsLocallyOwned) return 1f;
            // Jump height grows with the square of take-off speed, so a Jump multiplier of 4 gives
            // a speed factor of 2 and four times the height.
            return MathF.Sqrt(unit.Record.Spec.Movement.Jump);
        }

        /// <summary>
        /// Whether stamina drain is skipped: true for the local player while a suit is held.
        /// </summary>
        internal static bool NoStamina(Player.PlayerAgent owner) => _unit != null
            && owner != null && !owner.WasCollected && owner.IsLocallyOwned;

        /// <summary>Stamina is held at the top while aboard.</summary>
        static void HoldStamina(PlayerAgent agent)
        {
            var stamina = agent.Stamina;
            if (stamina == null || stamina.WasCollected) return;
            // Stamina is only ever raised to the maximum here, never lowered.
            var max = PlayerStamina.MaxStamina;
            if (stamina.m_currentStamina < max) stamina.m_currentStamina = max;
        }

        // ----------------------------------------------------------------- Tick

        // True when there is nothing this mod can do until the scene changes: no frame in the
        // world and no boarding preparation left.
        static bool Quiet
        {
            // Any frame in the world keeps the mod busy. With no specs at all nothing can happen.
            // Otherwise the mod is quiet only after prewarm is done and outside an elevator ride,
            // when shells are built.
            get
            {
                if (FrameWorld.All.Count != 0) return false;
                if (!FrameWorld.HasSpecs) return true;
                return FramePrewarm.Done && !ElevatorRide.ElevatorRideInProgress;
            }
        }

        internal static void Tick(float now)
        {
            // After a tick has settled, everything is skipped until a frame appears, a hand-back
            // or carry starts, or the gun wakes. The flag is cleared here and set again only at
            // the end of the no-suit path.
            if (_settled && _unit == null && !_handing && !CarrySlot.Pending && Quiet && MechGun.Idle) return;
            _settled = false;

            var agent = Players.Local;
            var player = SNet.LocalPlayer;
            // Without a local agent or network player nothing can be driven, so a held suit is
            // released.
            if (agent == null || agent.WasCollected || player == null)
            {
                if (_unit != null) Release("local player gone");
                return;
            }
            MechGun.Tick(now);
            CarrySlot.Settle(now);
            // The network player's lookup key is what records store as their pilot.
            var key = player.Lookup;
            Hud.WorldMarkers();

            if (_unit == null)
            {
                // When a record names us pilot, Begin sets _phase to its marker value, so the same
                // tick falls through to Phase and the state switch below.
                var mine = FrameWorld.PilotUnit(key);
                if (mine != null) Begin(mine, agent, now);
                else
                {
                    Hud.Sync(CockpitPhase.Off, now);
                    TickBoarding(agent, now);
                    // Settled is recomputed after the boarding work, because that work may start a
                    // hand-back or carry.
                    _settled = !_handing && !CarrySlot.Pending && Quiet && MechGun.Idle;
                    return;
                }
            }

            var unit = _unit;
            var r = unit.Record;
            HoldStamina(agent);

            // Control is withdrawn the moment the host says otherwise, in any state.
            if (!r.HasPilot || r.Pilot != key || !Contains(unit))
            {
                // A suit already left during the exit, with the player still beside it, is
                // landed before the release so the player is placed at the exit spot.
                if (_phase == FrameState.Exiting && _out && !_placed && r.State == FrameState.Idle
                    && !r.HasPilot && !FrameWorld.IsDown(agent) && !FrameWorld.IsSeized(agent)
                    && Vec.SqrLength(agent.Position - new Vector3(r.X, r.Y, r.Z)) <= 9f) Land(unit, agent, now);
                // keepView follows _handing, so a hand-back glide that Land just started keeps its
                // camera lease. HandBack then ends the view once the glide completes, since _unit
                // is null by then. The landing check above uses 9, the square of 3 m.
                Release($"the host released the suit ({r.State})", keepView: _handing);
                return;
            }

            // Phase runs once per state change; it resets the phase clock, hold counters and input
            // leases before the switch reads elapsed time.
            if (r.State != _phase) Phase(unit, agent, now);
            var elapsed = now - _phaseStart;
            // Computed once per tick and shared by the entering and exiting branches.
            var taken = Taken(r, agent);

            switch (_phase)
            {
                case FrameState.Entering:
                    // Inside once the climb has settled.
                    if (!_inside && !taken && elapsed >= FrameSequence.Black) GetInside(unit, agent, now);
                    // Once inside, PowerOn runs every tick; its boot clock counts from the moment
                    // of getting inside, not from this call.
                    if (_poweredOn || _inside) PowerOn(unit, agent, now);
                    else Hud.Entering(FrameSequence.EnterFade(elapsed));
                    // Controls come back only once the mounting sequence has ended.
                    if (_input != null && FrameSequence.ControlsOpen(elapsed)) ReleaseInput();
                    break;
                case FrameState.Exiting:
                    // Exit time is copied into _down for the HUD's power-down display and the dark
                    // threshold.
                    _down = elapsed;
                    Hud.Leaving(_down, now);
                    // Darkness is set once at the threshold, and the HUD is synced at once, so the
                    // cockpit scope changes within this tick.
                    if (!_dark && _down >= FrameBootScreen.DownDark) { _dark = true; SyncHud(agent, now); }
                    // An interrupted exit never reaches Leave, so no step-out or landing happens;
                    // LateTick hands the camera back instead.
                    if (!taken) Leave(unit, agent, elapsed, now);
                    break;
                case FrameState.Piloted:
                    Ride(unit, agent, now);
                    PowerOn(unit, agent, now);
                    break;
            }
            // Runs after every branch, so the HUD always reflects this tick's phase and flags.
            SyncHud(agent, now);
        }

        static void SyncHud(PlayerAgent agent, float now)
        {
            // Counts as alive only while the game is in the level state.
            var alive = !agent.WasCollected && agent.Alive && GameStateManager.CurrentStateName == eGameStateName.InLevel;
            Hud.Sync(CockpitScope.For(_unit != null, _phase, _inside, _dark, alive), now);
        }

        // ---------------------------------------------------------------- Systems

        /// <summary>
        /// The cockpit comes up once the boarding has put us inside, and the first-person
        /// shell is put on at the same moment.
        /// </summary>
        static void PowerOn(FrameUnit unit, PlayerAgent agent, float now)
        {
            var r = unit.Record;
            if (!_poweredOn)
            {
                _poweredOn = true;
                // While entering, the boot clock starts at the moment of getting inside. For a
                // phase started at 10 s with Black at 0.5 s, a first call at 10.7 s gives a boot
                // of 0.2 s.
                _bootStart = _phase == FrameState.Entering ? _phaseStart + FrameSequence.Black : now;
                // Starting at tone 0 lets BootSounds play every section tone again in order.
                _bootTone = 0;           // replays from the lowest tone
                _voiced = false;
                Dress(unit, agent);
            }
            // The start-up clock stops just past the settled point.
            _boot = Math.Min(now - _bootStart, Plan.Settled + 1f);
            BootSounds(unit, _boot);
            // The rockets gauge uses the later of the local request debounce and the host's ready
            // time.
            Hud.Update(r, MechGun.Reading(now), Heat.Value, Heat.Overheated, now, _lastScan,
                Math.Max(_rocketsReadyAt, r.RocketsReadyAt), _boot);
        }

        /// <summary>
        /// Both boot sounds, as the boot plan says: the voice line once the link is steady,
        /// and the HUD section tones low to high while the start-up runs.
        /// </summary>
        static void BootSounds(FrameUnit unit, float boot)
        {
            // The voice line plays once per power-on; PowerOn clears _voiced, and a mid-ride
            // takeover presets it to true.
            if (!_voiced && boot >= Plan.LinkSteady)
            {
                _voiced = true;
                unit.Visual?.Sound(FrameSound.VoiceReady);
            }
            // Once the assembled point is passed, any unplayed tones are skipped rather than
            // played in a burst.
            if (boot >= Plan.Assembled) { _bootTone = FrameBootScreen.Groups; return; }
            // Every tone whose time has come plays in this call, lowest first, so a long frame can
            // play several at once; the post-increment advances to the next section.
            while (_bootTone < FrameBootScreen.Groups && boot >= Plan.ToneAt(_bootTone))
                FrameAudio.Local(FrameSound.HudSection, FrameAudio.Section(_bootTone++));
        }

        /// <summary>
        /// Cached shells keyed by spec. A null value records a failed build, so the build is not
        /// retried until DropShell clears the cache.
        /// </summary>
        static readonly Dictionary<ulong, FirstPersonWear> Shells = new();

        static FirstPersonWear EnsureShell(FrameSpec spec, PlayerAgent agent)
        {
            // With no asset bundle nothing is cached, so a later call may still build once the
            // bundle is loaded.
            if (FrameAssets.Bundle == null) return null;
            var key = FrameSpecKey.Of(spec);
            // A live shell or a remembered failure is returned as is; only an entry whose shell is
            // no longer alive falls through to a rebuild.
            if (Shells.TryGetValue(key, out var built))
            {
                // a remembered failure stays a failure; only a destroyed shell is rebuilt
                if (built == null || built.Alive) return built;
            }
            // On a cache miss built is null here, so Destroy runs only for a dead cached shell.
            built?.Destroy();
            built = BuildShell(spec, agent);
            Shells[key] = built;
            return built;
        }

        static FirstPersonWear BuildShell(FrameSpec spec, PlayerAgent agent)
        {
            // A spec with no shell parts, or whose assets fail to prepare, yields null, and
            // EnsureShell caches that as a failure.
            if (spec.Shell.Length == 0 || !FrameAssets.Prepare(spec)) return null;
            var model = Models.Get(spec.Model);
            if (model == null)
            {
                // Logged once; the game's body stays in view because no shell is worn.
                Plugin.Logger.ErrorOnce($"Exosuit first-person shell: ForgeVisual has no model {spec.Model}; the game's own body stays.");
                return null;
            }
            // Bones and hinged follow-parents come from the spec's shell and opening lists through
            // the body rig helpers.
            return Models.WearFirstPerson(agent, model, new FirstPersonWearOptions
            {
                Bones = FrameBodyRig.ShellBones(spec.Shell),
                FollowParent = FrameBodyRig.HingedParts(spec.Opening),
                Label = spec.Model,
            });
        }

        static void UseShell(FrameUnit unit, PlayerAgent agent)
        {
            _shell = EnsureShell(unit.Record.Spec, agent);
            // The glow colour is copied from the frame's visual when the shell is taken into use;
            // later changes reach it through Glow.
            if (unit.Visual != null) _shell?.SetColor("_EmissiveColor", unit.Visual.GlowColour);
            // _shellFor ties the shell to this unit, so Glow calls for other frames leave it
            // untouched.
            _shellFor = unit;
        }

        /// <summary>
        /// Shells for every suit picked in the lobby, built during the elevator ride, one per
        /// frame, so no single frame carries the cost of all of them.
        /// </summary>
        static void BuildShellsInElevator(PlayerAgent agent)
        {
            // Runs only during the elevator ride and only with the asset bundle loaded.
            if (!ElevatorRide.ElevatorRideInProgress || FrameAssets.Bundle == null) return;
            // The copy is refreshed when it changes, not once per frame.
            if (_pickedStale)
            {
                _pickedStale = false;
                // The lobby's picks under this key are loaded into Picked again only when the
                // picked parameters have changed since the last read.
                LobbySync.PickedParameters("frames.Exosuit", Picked);
            }
            for (var i = 0; i < Picked.Count; i++)
            {
                // Entries that are not specs, have no shell parts, or already have a cache entry
                // are passed over. At most one shell is built per call.
                if (Picked[i] is not FrameSpec spec || spec.Shell.Length == 0 || Built(spec)) continue;
                BuildAhead(spec, agent);
                return;
            }
        }

        /// <summary>
        /// Shells for the suits lying around the level, so boarding one does not pay the
        /// build cost.
        /// </summary>
        static void BuildShellsOfPlacedSuits(PlayerAgent agent)
        {
            if (FrameAssets.Bundle == null) return;
            foreach (var unit in FrameWorld.All)
            {
                var spec = unit.Record.Spec;
                // At most one shell is built per call, spreading the cost of several placed suits
                // over successive frames.
                if (spec.Shell.Length == 0 || Built(spec)) continue;
                BuildAhead(spec, agent);
                return;   // one per frame
            }
        }

        static bool Built(FrameSpec spec)
        {
            var key = FrameSpecKey.Of(spec);
            // A failed build counts as built, so neither prebuild loop keeps retrying it each
            // frame.
            return Shells.TryGetValue(key, out var wear) && (wear == null || wear.Alive);
        }

        static void BuildAhead(FrameSpec spec, PlayerAgent agent)
        {
            // The shell is built against the first-person arms; without them it waits.
            var holder = agent.FPItemHolder;
            // Without live first-person arms the build is put off; the loops retry it on a later
            // frame.
            var arms = holder == null ? null : holder.FPSArms;
            if (arms == null || arms.WasCollected) return;
            EnsureShell(spec, agent);
        }

        /// <summary>
        /// A suit is about to be offered; its shell is built ahead of any boarding.
        /// </summary>
        internal static void Called(FrameSpec spec)
        {
            // Specs with no shell or an existing cache entry need nothing.
            if (spec.Shell.Length == 0 || Built(spec)) return;
            var agent = Players.Local;
            if (agent != null && !agent.WasCollected) BuildAhead(spec, agent);
        }

        internal static void Glow(FrameUnit unit, Color colour)
        {
            // Compared by reference, so only the shell bound to this unit is recoloured.
            if (_shellFor == unit) _shell?.SetColor("_EmissiveColor", colour);
        }

        static void Dress(FrameUnit unit, PlayerAgent agent)
        {
            UseShell(unit, agent);
            // Activation comes after UseShell, so the worn shell already carries the frame's glow
            // colour.
            _shell?.Activate();
            _dressed = true;
        }
        /// <summary>
        /// The shell is only deactivated and stays cached, so boarding again reuses it.
        /// </summary>
        static void Undress() { _dressed = false; _shell?.Deactivate(); }

        /// <summary>
        /// Destroys every cached shell, failures included, so the next level builds afresh.
        /// </summary>
        static void DropShell()
        {
            _dressed = false;
            foreach (var wear in Shells.Values) wear?.Destroy();
            Shells.Clear();
            _shell = null;
            _shellFor = null;
        }

        // ----------------------------------------------------------- LateTick

        /// <summary>The camera is pulled last, after the game has placed the player.</summary>
        internal static void LateTick(float now)
        {
            // With no suit held, only a hand-back glide can still be running.
            if (_unit == null) { HandBack(now); return; }

            var agent = Players.Local;
            if (agent == null || agent.WasCollected) return;
            var camera = agent.FPSCamera;
            // Without a camera lease from Begin there is nothing to steer, and the game's view is
            // left alone.
            if (_view == null || camera == null || camera.WasCollected) return;

            var unit = _unit;
            var r = unit.Record;
            var body = unit.Visual?.Body;

            // An interrupted climb turns off the body's first-person mode, restores the near clip
            // and drops the lift, handing the camera back to the game.
            if ((_phase is FrameState.Entering or FrameState.Exiting) && Taken(r, agent))
            {
                // The sequence was interrupted; let the game have its camera back.
                body?.FirstPerson(false, null);
                _view.NearClip(null);
                _view.Lift(0f);
                return;
            }

            // The pilot stays where the host set them until the cockpit is effectively ours.
            if (_phase == FrameState.Entering && !_inside) { _view.Lift(0f); return; }

            // Between stepping out and landing, the view rides the body's eye. The pose is saved
            // each frame so the hand-back glide starts from the last eye position.
            if (_phase == FrameState.Exiting && _out && !_handedBack)
            {
                // Stepped out, but not yet handed back: the view follows the body's eye
                // until the player is placed outside.
                _view.Lift(0f);
                if (body != null)
                {
                    // The frame body is rendered as seen from the player's camera while the view
                    // follows its eye.
                    body.FirstPerson(true, camera.m_camera);
                    if (body.HasEye)
                    {
                        _view.NearClip(FrameSequence.NearClip);
                        _view.Look(body.Eye, body.EyeRotation);
                        _handFrom = body.Eye;
                        _handFromLook = body.EyeRotation;
                    }
                }
                return;
            }

            // Once landed, the view eases from the saved eye pose to the game camera.
            if (_phase == FrameState.Exiting && _handedBack) { _view.Lift(0f); HandBack(now); return; }

            // The lift raises the camera from the player's eye to the cockpit's. With EyeHeight
            // 2.4 and the camera 1.6 above the feet, Begin stores 0.8.
            var lift = _phase is FrameState.Piloted or FrameState.Entering or FrameState.Exiting ? _cockpitLift : 0f;
            _view.Lift(lift);
        }

        // -------------------------------------------------------------- Actions

        static void GetInside(FrameUnit unit, PlayerAgent agent, float now)
        {
            // Set before the HUD sync, so the cockpit scope already counts the player as inside.
            _inside = true;
            var r = unit.Record;
            Hud.Entering(1f);
            SyncHud(agent, now);
            // The player is moved into the seat, facing the way the frame faces.
            FrameSequence.Ahead(r.X, r.Z, r.Yaw, 0.3f, out var fx, out var fz);
            // The seat point is 0.3 along the frame's yaw from its origin, at the frame's height,
            // facing the frame's yaw.
            Players.Warp(agent, agent.DimensionIndex, new Vector3(fx, r.Y, fz),
                Quaternion.Euler(0f, r.Yaw, 0f) * Vec.Forward, WarpMode.TeleportIn);
        }

        static void Leave(FrameUnit unit, PlayerAgent agent, float elapsed, float now)
        {
            var r = unit.Record;
            // The step-out happens once, at the eject step time: the shell comes off and a
            // standing spot is searched near the seat.
            if (!_out && elapsed >= FrameSequence.EjectStepAt)
            {
                _out = true;
                if (_dressed) Undress();
                var seat = new Vector3(r.X, r.Y, r.Z);
                // When no spot with ground is found, _exitFound stays false and Land turns the
                // view without moving the player.
                _exitFound = Level.FindStandSpot(seat, r.Yaw, 1f, requireGround: true, out _exitSpot, out _);
            }
            // Landing waits until 0.2 s after the exit cloud finishes.
            if (_out && !_placed && elapsed >= FrameSequence.Cloud.Total + 0.2f) Land(unit, agent, now);
        }

        static void Land(FrameUnit unit, PlayerAgent agent, float now)
        {
            // Set first, so neither this path nor the release path in Tick lands the player a
            // second time.
            _placed = true;
            var look = Quaternion.Euler(0f, unit.Record.Yaw, 0f) * Vec.Forward;
            // Either way the player ends up facing the frame's yaw.
            if (_exitFound) Players.Warp(agent, agent.DimensionIndex, _exitSpot, look, WarpMode.TeleportIn);
            else
            {
                var cam = agent.FPSCamera;
                if (cam != null && !cam.WasCollected) cam.SetLookDirection(look);
            }
            ReleaseInput();                       // back under our own hands, not the suit's
            // _handedBack stops LateTick's eye-following, and _handing starts the glide that
            // HandBack drives from _handBackAt.
            _handedBack = _handing = true;
            _handBackAt = now;
            unit.Visual?.Body?.FirstPerson(false, null);
            _view?.NearClip(null);
        }

        static void HandBack(float now)
        {
            if (!_handing) return;
            // The eased blend factor grows from 0 at landing to 1 after HandBackSeconds.
            var a = Ease.Smoothstep((now - _handBackAt) / FrameSequence.HandBackSeconds);
            var agent = Players.Local;
            var camera = agent == null || agent.WasCollected ? null : agent.FPSCamera;
            // The glide ends when complete or when the camera is gone. The lease is closed here
            // only if the suit has already been released, as in Tick's release with keepView.
            if (a >= 1f || camera == null || camera.WasCollected) { _handing = false; if (_unit == null) EndView(); return; }
            var t = camera.transform;
            // Position and rotation blend from the saved eye pose toward wherever the game's
            // camera now is.
            _view?.Look(Vector3.Lerp(_handFrom, t.position, a), Quaternion.Slerp(_handFromLook, t.rotation, a));
        }

        // ----------------------------------------------------------- Boarding

        /// <summary>
        /// Whether the climb in or out has been interrupted for this player.
        /// </summary>
        static bool Taken(FrameRecord r, PlayerAgent agent)
        {
            var pos = agent.Position;
            // The record decides interruption from whether the player is seized and where they
            // stand.
            return FrameRules.Interrupted(r, FrameWorld.IsSeized(agent), pos.x, pos.y, pos.z);
        }

        /// <summary>
        /// The boarding offer on the nearest free frame in reach, held to climb in from behind.
        /// Anywhere else in reach the prompt only points to the boarding spot.
        /// </summary>
        static void TickBoarding(PlayerAgent agent, float now)
        {
            Prepare(agent, now);

            FrameUnit target = null;
            var ahead = true;
            // A player who is not in first-person focus, or who is down or seized, gets no target,
            // so the prompt is cleared below.
            if (FocusStateManager.CurrentState == eFocusState.FPS && !FrameWorld.IsDown(agent) && !FrameWorld.IsSeized(agent))
            {
                var camera = agent.FPSCamera;
                var feet = agent.Position;
                // Falls back to the body's rotation without a camera; the vertical part is dropped
                // so looking up or down does not matter.
                var facing = camera != null ? camera.transform.forward : agent.Rotation * Vec.Forward;
                facing.y = 0f;
                var best = HintDistance;

                foreach (var unit in FrameWorld.All)
                {
                    var f = unit.Record;
                    if (f.State != FrameState.Idle || unit.Visual == null) continue;
                    var d = new Vector3(f.X - feet.x, 0f, f.Z - feet.z);
                    var n = Vec.Length(d);
                    // Frames beyond the current best distance or more than 1.5 m above or below
                    // the feet are skipped.
                    if (n > best || System.Math.Abs(f.Y - feet.y) > 1.5f) continue;
                    // Only a frame the player is looking toward.
                    if (n > 0.5f && Vec.Dot(d / n, facing.normalized) < 0.3f) continue;
                    // Narrowing best to this distance makes the loop end on the nearest frame that
                    // passes every test.
                    best = n;
                    target = unit;
                    var bodyForward = Quaternion.Euler(0f, f.Yaw, 0f) * Vec.Forward;
                    // The player is in boarding position when between 0.3 and 1.2 m away and
                    // behind the frame. A player 1 m straight behind gives a dot of -1 and
                    // qualifies; one to the side gives 0 and does not.
                    ahead = n >= 0.3f && n <= 1.2f && Vec.Dot(bodyForward, -d / n) < -0.5f;
                }
            }

            // A change of target discards any partial hold and re-arms sending for the new frame.
            if (!ReferenceEquals(target, _boardTarget))
            {
                ResetBoardHold();
                _boardSent = false;
                _boardTarget = target;
            }

            if (target == null) { ClearPrompt(); return; }

            var words = Hud.Words;
            var targetRecord = target.Record;
            if (!ahead)
            {
                // From the wrong side the prompt points to the boarding spot and shows no progress
                // bar.
                BoardPrompt?.Show(words.BoardHeader, words.BoardBehind);
                BoardPrompt?.Progress(-1f);
                // The boarding spot behind the frame is marked.
                FrameSequence.Ahead(targetRecord.X, targetRecord.Z, targetRecord.Yaw, -0.85f, out var mx, out var mz);
                // The marked spot is 0.85 behind the frame along its yaw.
                Hud.Around(new Vector3(mx, targetRecord.Y, mz));
                ResetBoardHold();
                return;
            }

            Hud.Around(null);

            // Built only when one of them changes, never every frame.
            var key = UIKitKeys.Binding(InputAction.Use, "E");
            // Armor as a whole percentage clamped to 0–100: 45 of 60 gives 75. The max of 1 keeps
            // a zero spec from dividing by zero.
            var armor = (int)System.Math.Round(100f * System.Math.Clamp(
                targetRecord.Armor / System.Math.Max(1f, targetRecord.Spec.Armor), 0f, 1f));
            // Magazine and reserve together against the spec's totals: 10 plus 20 out of 30 plus
            // 60 rounds to 33.
            var ammo = (int)System.Math.Round(100f * System.Math.Clamp(
                (float)(targetRecord.Magazine + targetRecord.Reserve) / System.Math.Max(1, targetRecord.Spec.Weapon.Magazine + targetRecord.Spec.Weapon.Reserve), 0f, 1f));
            // The prompt string is rebuilt only when the key binding, a percentage or the word set
            // changes.
            if (key != _promptKey || armor != _promptArmor || ammo != _promptAmmo || words != _promptWords)
            {
                _promptKey = key;
                _promptArmor = armor;
                _promptAmmo = ammo;
                _promptWords = words;
                _promptLine = $"{FrameWords.Format(words.BoardHold, key)}   {FrameWords.Format(words.BoardArmor, armor)}   {FrameWords.Format(words.BoardAmmo, ammo)}";
            }
            BoardPrompt?.Show(words.BoardHeader, _promptLine);

            var getButton = InputMapper.GetButton;
            if (getButton != null && getButton.Invoke(InputAction.Use, eFocusState.FPS))
            {
                // The hold counts frame time while Use stays down in first-person focus.
                _boardHeld += Time.deltaTime;
                BoardPrompt?.Progress(_boardHeld / BoardHoldSeconds);
                // _boardSent keeps a long hold from sending repeated requests; it clears on
                // release, on a target change or when the host refuses.
                if (_boardHeld >= BoardHoldSeconds && !_boardSent)
                {
                    _boardSent = true;            // exactly once, until the press lets go
                    FrameAudio.Local(FrameSound.HoldComplete);
                    FrameWorld.Request(target, FrameRequestKind.Enter);
                }
            }
            else
            {
                // Letting go resets the hold and plays the cancel sound if a partial hold had not
                // been sent.
                ResetBoardHold();
                _boardSent = false;
                BoardPrompt?.Progress(-1f);
            }
        }

        /// <summary>
        /// The boarding work done ahead of time: shells for picked and placed suits, and the
        /// cockpit prewarm until it is done.
        /// </summary>
        static void Prepare(PlayerAgent agent, float now)
        {
            BuildShellsInElevator(agent);
            BuildShellsOfPlacedSuits(agent);
            if (FramePrewarm.Done) return;
            var spec = FrameWorld.AnySpec;
            if (spec == null) return;
            // The prewarm sample is rebuilt only when the spec it was made from changes.
            if (_prewarmSample == null || !ReferenceEquals(_prewarmSample.Spec, spec))
                _prewarmSample = new FrameRecord(0, 0, spec);
            FramePrewarm.Tick(Hud, _prewarmSample, now);
        }

        static void ResetBoardHold()
        {
            // The cancel sound plays only for a partial hold that never sent its request.
            if (_boardHeld > 0f && !_boardSent) FrameAudio.Local(FrameSound.HoldCancel);
            _boardHeld = 0f;
        }

        static FrameWords _promptWords;
        static void ClearPrompt()
        {
            BoardPrompt?.Hide();
            Hud.Around(null);
        }

        // -------------------------------------------------------------- Piloting

        static void Begin(FrameUnit unit, PlayerAgent agent, float now)
        {
            // Resets everything per ride. Setting _phase to the marker value makes the first Tick
            // after Begin run Phase for the record's real state.
            PilotLazyHooks.Hooks.Ensure();
            ClearPrompt();
            _unit = unit;
            _phase = (FrameState)255;
            var spec = unit.Record.Spec;
            _reportedMagazine = unit.Record.Magazine;
            _reportedReserve = unit.Record.Reserve;
            _wasBoosting = unit.Record.Boosting(now);
            _rocketsReadyAt = 0f;
            // The first scan waits one second after boarding; -99 makes the HUD treat the last
            // scan as long past.
            _nextScan = now + 1f;
            _lastScan = -99f;
            _exitHeld = 0f;
            _poweredOn = false;
            _boot = _bootStart = _down = 0f;
            _dark = false;
            // Parking the tone index at the end keeps BootSounds silent until PowerOn resets it.
            _bootTone = FrameBootScreen.Groups;
            _wasSprintBonus = false;
            Heat.Reset();
            Hud.Board(unit.Record, Plan);
            var camera = agent.FPSCamera;
            if (camera != null && !camera.WasCollected)
            {
                var eyeOffset = camera.transform.position.y - agent.Position.y;
                // The lift is the gap between the spec's eye height and the player's current eye
                // offset, never negative.
                _cockpitLift = Math.Max(0f, spec.EyeHeight - eyeOffset);
                // Any earlier lease is disposed before a new one is taken, so only one camera
                // lease is held.
                _view?.Dispose();
                _view = CameraLease.Take("EvtaNix.ForgeOrdnance");
            }
            else Plugin.Logger.ErrorOnce("Exosuit boarding: the local camera is not available; the view stays at player height.");
            // All boarding flags start false; Phase and the tick switch move them forward.
            _inside = _out = _placed = _handedBack = _handing = false;
        }

        static void Phase(FrameUnit unit, PlayerAgent agent, float now)
        {
            var r = unit.Record;
            _phase = r.State;
            // The phase clock follows the visual's own state start when there is one, so sequence
            // timings match what is drawn.
            _phaseStart = unit.Visual?.StateStart ?? now;
            _exitHeld = 0f;
            _exitSent = false;
            // Skill input locks are dropped at every state change; Ride takes them again if they
            // still apply.
            ReleaseCharge();
            ReleasePlant();
            switch (r.State)
            {
                case FrameState.Entering:
                    // Walking is locked for the climb. The shell is made ready but only worn once
                    // PowerOn calls Dress.
                    HoldWalking();
                    UseShell(unit, agent);
                    break;
                case FrameState.Piloted:
                    ReleaseInput();
                    _inside = true;
                    if (!_poweredOn)
                    {
                        // Taken over mid-ride: the start-up counts as already played.
                        _poweredOn = true;
                        // A suit entered already piloted counts its start-up as played: the boot
                        // clock sits at the settled point, tones are finished and the voice is
                        // marked done.
                        _bootStart = now - Plan.Settled;
                        _boot = Plan.Settled;
                        _bootTone = FrameBootScreen.Groups;
                        _voiced = true;
                        Dress(unit, agent);
                    }
                    // The mounted gun starts only in the Piloted phase and is ended on exit or
                    // release.
                    MechGun.Begin(unit, now);
                    break;
                case FrameState.Exiting:
                    HoldWalking();
                    // The gun stops and power-down begins. Step-out flags are cleared so Leave and
                    // Land run fresh for this exit.
                    MechGun.End(now, true);
                    _poweredOn = false;
                    _down = 0f;
                    _dark = false;
                    _out = _placed = _handedBack = _exitFound = false;
                    _view?.NearClip(null);
                    break;
            }
            SyncHud(agent, now);
        }

        static void Ride(FrameUnit unit, PlayerAgent agent, float now)
        {
            var r = unit.Record;
            var spec = r.Spec;
            var dt = Time.deltaTime;
            TickSkillInput(r, now);

            var locomotion = agent.Locomotion;
            // Running is read from the game's locomotion state; moving needs a horizontal move
            // above 0.001 in length.
            var running = locomotion != null && locomotion.m_currentStateEnum == PlayerLocomotion.PLOC_State.Run;
            var controller = agent.PlayerCharacterController;
            var moving = false;
            if (controller != null)
            {
                var move = controller.LastMove;
                moving = Vec.SqrLength(new Vector3(move.x, 0f, move.z)) > 1e-06f;
            }
            _sprinting = running;
            // The heat model grants the sprint bonus only while running with real movement;
            // Velocity reads both flags.
            _sprintBonus = Heat.Step(spec.Movement, running && moving, dt);
            unit.Visual?.Overheat(Heat.Overheated);
            // The boost-end sound plays only on the frame the bonus is lost, not while it stays
            // off.
            if (_sprintBonus != _wasSprintBonus)
            {
                _wasSprintBonus = _sprintBonus;
                if (!_sprintBonus) unit.Visual?.Sound(FrameSound.BoostEnd);
            }

            // The gun's counts are reported when they differ from the last report, and at most
            // once per AmmoReportInterval.
            if (MechGun.Active && (MechGun.Clip != _reportedMagazine || MechGun.Reserve != _reportedReserve)
                && now >= _ammoReportAt) ReportAmmo(MechGun.Clip, MechGun.Reserve, now);

            // Outside first-person focus the rocket mark is hidden and no keys are read; an exit
            // hold in progress is neither advanced nor reset.
            if (FocusStateManager.CurrentState != eFocusState.FPS)
            {
                Hud.RocketMark(null, false);
                return;
            }
            // A seized pilot loses the rocket mark and any partial exit hold, with the cancel
            // sound if the hold had not been sent.
            if (FrameWorld.IsSeized(agent))
            {
                Hud.RocketMark(null, false);
                if (_exitHeld > 0f && !_exitSent) FrameAudio.Local(FrameSound.HoldCancel);
                _exitHeld = 0f;
                _exitSent = false;
                Hud.ExitHold(false, dt);
                return;
            }

            if (spec.CarryHeavy)
            {
                CarrySlot.Track(agent);
                Hud.CarryHint(CarrySlot.InHands);
            }

            // Rockets are ready once both the local debounce and the host's ready time have
            // passed.
            var rocketsReady = spec.Rockets != null && now >= Math.Max(_rocketsReadyAt, r.RocketsReadyAt);
            if (rocketsReady) RocketMark(agent, spec.Rockets);
            else Hud.RocketMark(null, false);
            if (rocketsReady && FrameKeys.Rockets.Pressed) Rockets(unit, agent, spec.Rockets, now);

            var getButtonDown = InputMapper.GetButtonDown;
            if (getButtonDown != null && getButtonDown.Invoke(InputAction.Flashlight, eFocusState.FPS)) Hud.LampUsed();

            // Special acts by what the spec has, in priority order: boost, then siege, then carry.
            // A siege request carries 1 to plant when not planted and 0 to lift.
            if (FrameKeys.Special.Pressed)
            {
                if (spec.Boost != null) FrameWorld.Request(unit, FrameRequestKind.Boost);
                else if (spec.Siege != null) FrameWorld.Request(unit, FrameRequestKind.Siege, 0, 0, (byte)(FrameRules.Planted(r) ? 0 : 1));
                else if (spec.CarryHeavy) CarrySlot.Toggle(agent, now);
            }

            var boosting = r.Boosting(now);
            // At the start of each charge the enemy and door memories are cleared, and the sweep
            // widening starts from zero.
            if (boosting && !_wasBoosting)
            {
                // a new charge may hit everything again
                Breached.Clear();
                DoorHitAt.Clear();
                _lastBreachAt = 0f;
            }
            _wasBoosting = boosting;
            // Sweeps run at most every 0.1 s while boosting.
            if (spec.Boost != null && boosting && now >= _nextBreach)
            {
                _nextBreach = now + BreachInterval;
                Breach(agent, spec.Boost, now);
            }

            // A scan runs every spec interval; _lastScan lets the HUD show when it happened.
            if (spec.Scan != null && now >= _nextScan)
            {
                _nextScan = now + spec.Scan.Interval;
                _lastScan = now;
                Scan(agent, spec.Scan);
            }

            var exitHeld = FrameKeys.Exit.Held;
            Hud.ExitHold(exitHeld, dt);
            if (exitHeld)
            {
                _exitHeld += dt;
                // The exit request goes out once per hold, and the current ammo is reported first
                // so the host has the latest counts.
                if (_exitHeld >= ExitHoldSeconds && !_exitSent)
                {
                    _exitSent = true;            // exactly once, until the press lets go
                    FrameAudio.Local(FrameSound.HoldComplete);
                    if (MechGun.Active) ReportAmmo(MechGun.Clip, MechGun.Reserve, now);
                    FrameWorld.Request(unit, FrameRequestKind.Exit);
                }
            }
            else
            {
                if (_exitHeld > 0f && !_exitSent) FrameAudio.Local(FrameSound.HoldCancel);
                _exitHeld = 0f;
                _exitSent = false;
            }
        }

        internal static void ReportAmmo(int clip, int reserve, float now)
        {
            if (_unit == null) return;
            // Every report pushes back the next routine one by the interval and updates the
            // last-sent counts that Ride compares with.
            _ammoReportAt = now + AmmoReportInterval;
            _reportedMagazine = clip;
            _reportedReserve = reserve;
            FrameWorld.Request(_unit, FrameRequestKind.Ammo, clip, reserve);
        }

        /// <summary>A shot of the mounted gun, shown to everyone at most once per frame.</summary>
        internal static void Shot(Vector3 hitPoint)
        {
            var unit = _unit;
            if (unit == null || _phase != FrameState.Piloted || unit.Visual == null) return;
            var frame = Time.frameCount;
            // Only the first shot in a rendered frame is broadcast; later ones in that frame are
            // dropped.
            if (frame == _shotFrame) return;
            _shotFrame = frame;
            var muzzle = unit.Visual.Muzzle;
            FrameNetwork.Fire.Broadcast(new FrameFireMessage
            {
                OriginX = muzzle.x,
                OriginY = muzzle.y,
                OriginZ = muzzle.z,
                TargetX = hitPoint.x,
                TargetY = hitPoint.y,
                TargetZ = hitPoint.z,
            });
        }

        static void Rockets(FrameUnit unit, PlayerAgent agent, RocketsSpec rockets, float now)
        {
            var camera = agent.FPSCamera;
            if (camera == null || camera.WasCollected) return;
            var t = camera.transform;
            var origin = t.position;
            var forward = t.forward;
            // The ray is cast from the camera out to the rocket range.
            var hit = Combat.ShooterRay(agent, origin, forward, rockets.Range, out var ray);
            // A hit nearer than the rockets allow is refused locally with the too-close message.
            if (hit && !FrameRules.RocketsClear(rockets, ray.distance))
            {
                Hud.Refused(FrameRequestKind.Rockets, Hud.Words.TooClose);
                return;
            }
            // A miss aims at the point at full range along the view.
            var target = hit ? ray.point : origin + forward * rockets.Range;
            // The short debounce stops the same press from sending again until RocketsLaunched
            // sets the real cooldown.
            _rocketsReadyAt = now + RequestDebounce;
            FrameWorld.RequestRockets(unit, target);
        }

        static void RocketMark(PlayerAgent agent, RocketsSpec rockets)
        {
            var camera = agent.FPSCamera;
            if (camera == null || camera.WasCollected)
            {
                Hud.RocketMark(null, false);
                return;
            }
            var t = camera.transform;
            // The mark is searched out to 1.5 times the range. It shows as valid only within range
            // and clear of the too-close limit.
            if (Combat.ShooterRay(agent, t.position, t.forward, rockets.Range * 1.5f, out var hit))
            {
                var distance = hit.distance;
                Hud.RocketMark(hit.point, distance <= rockets.Range && FrameRules.RocketsClear(rockets, distance));
                return;
            }
            Hud.RocketMark(null, false);
        }

        internal static void Hit(FrameUnit unit, FrameHitMessage m)
        {
            // Hits on any frame but the one being piloted are ignored.
            if (!ReferenceEquals(_unit, unit)) return;
            Hud.Hit(m.SourceX, m.SourceZ, m.Damage, m.Shielded != 0);
        }

        internal static void RocketsLaunched(FrameUnit unit, float now)
        {
            // The host's launch confirmation replaces the short debounce with the spec's full
            // cooldown.
            if (ReferenceEquals(_unit, unit) && unit.Record.Spec.Rockets != null)
                _rocketsReadyAt = now + unit.Record.Spec.Rockets.Cooldown;
        }

        /// <summary>The boost's sweep ahead of the suit: weak doors take damage, enemies are shoved.</summary>
        static void Breach(PlayerAgent agent, BoostSpec boost, float now)
        {
            // The agent's forward is flattened to the ground plane, so the sweep stays level when
            // looking up or down.
            var forward = agent.Rotation * Vec.Forward;
            forward.y = 0f;
            forward.Normalize();
            var pos = agent.Position;
            // Ground covered since the last sweep widens this one, so a fast charge leaves no gap.
            var travelled = _lastBreachAt > 0f && now - _lastBreachAt < 0.5f
                ? Mathf.Min(Vector3.Distance(pos, _lastBreachPos), 3f) : 0f;
            // Ground covered since the last sweep stretches this one backward: moving 2 m puts the
            // centre 0.2 m ahead with radius 2.3. Travel is capped at 3 m and ignored after a gap
            // over 0.5 s.
            _lastBreachPos = pos;
            _lastBreachAt = now;
            var centre = pos + Vec.Up * 1.1f + forward * (1.2f - travelled * 0.5f);
            // Trigger colliders are included in the overlap query.
            var count = Hits.Sphere(centre, 1.3f + travelled * 0.5f, -1, QueryTriggerInteraction.Collide);
            for (var i = 0; i < count; i++)
            {
                var collider = Hits[i];
                if (collider == null) continue;
                if (boost.BreachDoors)
                {
                    var door = collider.GetComponentInParent<LG_WeakDoor>();
                    if (door != null)
                    {
                        // Open, opening or destroyed doors are skipped, as is any door still
                        // inside its rehit window.
                        var passable = door.LastStatus is eDoorStatus.Open or eDoorStatus.Opening or eDoorStatus.Destroyed;
                        if (passable || DoorHitAt.TryGetValue(door.Pointer, out var until) && now < until) continue;
                        // The rehit window starts before the damage call.
                        DoorHitAt[door.Pointer] = now + BreachRehit;
                        door.AttemptDamage(eDoorDamageType.EnemyHeavy, centre, agent);
                        _unit?.Visual?.Sound(FrameSound.BreachHit);
                        // A door collider is not also tested as an enemy.
                        Bump(collider.bounds.ClosestPoint(centre), forward, now);
                        continue;
                    }
                }
                if (boost.Shove > 0f)
                {
                    var enemy = collider.GetComponentInParent<EnemyAgent>();
                    // Each enemy is shoved at most once per charge, since Breached remembers its
                    // pointer until the next charge begins.
                    if (enemy != null && enemy.Alive && Breached.Add(enemy.Pointer))
                    {
                        Combat.Melee(enemy.Damage, boost.Shove, agent, enemy.Position, forward, 10f);
                        _unit?.Visual?.Sound(FrameSound.ShoveHit);
                        Bump(collider.bounds.ClosestPoint(centre), forward, now);
                    }
                }
            }
        }

        static void Bump(Vector3 point, Vector3 forward, float now)
        {
            var unit = _unit;
            // Bumps are spaced by BumpGap; each one also starts the short speed hitch that
            // Velocity applies.
            if ((unit != null ? unit.Visual : null) == null || now < _nextBump) return;
            _nextBump = now + BumpGap;
            _hitchUntil = now + HitchSeconds;
            unit.Visual.Bash(point, forward, now);
            // The bump is broadcast tagged with the frame's thrower and throw id, plus the contact
            // point and flat direction.
            FrameNetwork.Bump.Broadcast(new FrameBumpMessage
            {
                Thrower = unit.Record.Thrower,
                ThrowId = unit.Record.ThrowId,
                X = point.x,
                Y = point.y,
                Z = point.z,
                DirX = forward.x,
                DirZ = forward.z,
            });
        }

        static void Scan(PlayerAgent agent, ScanSpec scan)
        {
            var tagged = false;
            // Only enemies whose alert state passes the scan rule are tagged.
            var near = ForgeCore.Enemies.Near(agent.Position, scan.Radius);
            for (var i = 0; i < near.Length; i++)
            {
                var enemy = near[i];
                if (!FrameRules.ScanTags(ForgeCore.Enemies.Alert(enemy))) continue;
                ToolSyncManager.WantToTagEnemy(enemy);
                tagged = true;
            }
            // One confirmation tone plays if anything was tagged, not one per enemy.
            if (tagged) FrameAudio.Local(FrameSound.HudSection, FrameAudio.Section(0));
        }

        // ------------------------------------------------------------- Release

        /// <summary>One step of a release; a failure is logged and the rest still runs.</summary>
        static void Step(string what, Action action)
        {
            // Each failure is logged once per message, and the caller carries on with its next
            // step.
            try { action(); }
            catch (Exception e) { Plugin.Logger.ErrorOnce($"Exosuit release step '{what}' failed: {e}"); }
        }

        static void EndView()
        {
            // The field is cleared before disposing, so a failing Dispose still leaves no lease
            // behind.
            if (_view == null) return;
            var view = _view;
            _view = null;
            Step("camera", view.Dispose);
        }

        internal static void Release(string reason, bool keepView = false)
        {
            // Runs even with no suit held, so the charge query, board target and prompt are always
            // reset.
            Step("charge query", Hits.Clear);
            _boardTarget = null;
            _wasSprintBonus = false;
            Step("prompt", ClearPrompt);
            if (_unit == null)
            {
                // With no suit, the view is closed unless a hand-back is to keep it.
                if (!keepView) { _handing = false; EndView(); }
                return;
            }

            var unit = _unit;
            // The body, gun and carried object are let go while _unit still points at the suit.
            Step("first-person body", () => unit.Visual?.Body?.FirstPerson(false, null));
            Step("special weapon", () => MechGun.End(Time.time, false));
            if (unit.Record.Spec.CarryHeavy)
            {
                Step("carried object", CarrySlot.GiveBack);
                Step("carry hint", () => Hud.CarryHint(null));
            }
            // Cleared before the input leases are released and the shell taken off, so the suit
            // counts as gone for any code those steps reach.
            _unit = null;
            _phase = (FrameState)255;
            Step("input", ReleaseInput);
            Step("charge input", ReleaseCharge);
            Step("planted input", ReleasePlant);
            _hitchUntil = 0f;
            _poweredOn = false;
            if (_dressed) Step("shell", Undress);
            _dressed = false;
            // With keepView the camera lease outlives the suit, and HandBack closes it when the
            // glide ends.
            if (!keepView) { _handing = false; EndView(); }
            _inside = _out = _placed = _handedBack = false;
            _cockpitLift = 0f;
            _sprinting = _sprintBonus = false;
            Step("cockpit phase", () => Hud.Sync(CockpitPhase.Off, Time.time));
            Step("cockpit", Hud.Hide);
        }

        internal static void Ejected(FrameEjection reason)
        {
            var words = Hud.Words;
            // Only destruction and a downed pilot show a banner, each for 2.2 s; other reasons
            // stay silent.
            if (reason == FrameEjection.Destroyed) Hud.Banner(words.Destroyed, FrameAlertTone.Alert, 2.2f);
            else if (reason == FrameEjection.PilotDown) Hud.Banner(words.ForcedOut, FrameAlertTone.Alert, 2.2f);
        }

        internal static void Notice(string text) => Hud.Notice(text);

        internal static void Refused(FrameRequestKind kind, FrameRejection reason)
        {
            // Any refusal clears the boarding hold, so the player can hold again to retry.
            _boardSent = false;
            _boardHeld = 0f;
            var words = Hud.Words;
            // TooFar reads as a range message for rockets and as a distance message otherwise;
            // unlisted reasons fall back to a generic message.
            var text = reason switch
            {
                FrameRejection.TooFar => kind == FrameRequestKind.Rockets ? words.RocketRange : words.TooFar,
                FrameRejection.NotIdle => words.NotFree,
                FrameRejection.AlreadyPiloting => words.AlreadyIn,
                FrameRejection.Cooling => words.NotReady,
                FrameRejection.Planted => words.Planted,
                FrameRejection.Charging => words.Charging,
                FrameRejection.PilotDown => words.PilotDown,
                _ => words.NotNow,
            };
            Hud.Refused(kind, text);
        }

        internal static void LevelCleanup()
        {
            // Releases first, then clears the gun, shells and prewarm. Flagging the picks stale
            // makes the next elevator ride re-read them.
            Step("release", () => Release("level cleanup"));
            _settled = false;
            _pickedStale = true;
            Step("special weapon", MechGun.Clear);
            Step("shell", DropShell);
            Step("prewarm", FramePrewarm.LevelEnded);
        }

        static bool Contains(FrameUnit unit)
        {
            // Compared by reference, since FrameWorld may hold a different unit for a record that
            // looks the same.
            var all = FrameWorld.All;
            for (var i = 0; i < all.Count; i++)
                if (ReferenceEquals(all[i], unit)) return true;
            return false;
        }

        static readonly BootPlan Plan = BootPlan.Default;
        static readonly SprintHeat Heat = new();
        static FrameUnit _unit;
        static FrameUnit _boardTarget;
        /// <summary>
        /// Starts at the end, so no boot tones play before the first power-on.
        /// </summary>
        static int _bootTone = FrameBootScreen.Groups;
        static string _promptKey = "";
        static string _promptLine = "";
        /// <summary>
        /// -1 never equals a real 0–100 percentage, so the first boarding tick always builds the
        /// prompt line.
        /// </summary>
        static int _promptArmor = -1;
        static int _promptAmmo = -1;

        static FrameRecord _prewarmSample;

        static CameraLease _view;

        static float _cockpitLift;
        static bool _inside, _out, _placed, _handedBack;
        static bool _exitFound;
        static bool _settled;
        static Vector3 _exitSpot;
        /// <summary>
        /// A state the record is compared against; Begin and Release set it, so the first tick with
        /// a suit runs Phase.
        /// </summary>
        static FrameState _phase = (FrameState)255;

        static bool _handing;
        static Vector3 _handFrom;
        static Quaternion _handFromLook = Vec.Identity;
        static float _handBackAt;

        // Two time gates with deliberately different lengths. A request is debounced because
        // a press is read every frame until something acts on it. A bump is spaced out so the
        // view and the motion react once per bump, not once per thing the charge touched.
        const float RequestDebounce = 0.5f;
        const float BumpGap = 0.6f;
        /// <summary>
        /// Length and speed factor of the slowdown after a bump: 12 hundredths of a second at 35
        /// percent speed.
        /// </summary>
        const float HitchSeconds = 0.12f;
        const float HitchSpeed = 0.35f;
        static float _nextBump;
        static float _hitchUntil;

        /// <summary>
        /// Native pointers of enemies already shoved in the current charge.
        /// </summary>
        static readonly HashSet<nint> Breached = new();
        /// <summary>
        /// Reused overlap buffer for the boost sweep; Release clears it.
        /// </summary>
        static readonly ColliderQuery Hits = new(64, checkTriggers: true);

        /// <summary>
        /// Lobby picks read during the elevator ride; only FrameSpec entries are used.
        /// </summary>
        static readonly List<object> Picked = new(8);
        static bool _pickedStale = true;

        // The first-person shell, built once per suit from ForgeVisual's model catalogue.
        // Only the wearer's own camera draws it.
        static FirstPersonWear _shell;
        static FrameUnit _shellFor;

        static readonly FrameHud Hud = new FrameHud();
        /// <summary>
        /// -1 until Begin copies the record's counts, so ammo compares start from the suit's own
        /// state.
        /// </summary>
        static int _reportedMagazine = -1;
        static int _reportedReserve = -1;
        /// <summary>
        /// Frame number of the last broadcast shot; -1 lets the first shot through.
        /// </summary>
        static int _shotFrame = -1;
        static float _rocketsReadyAt;
        static float _lastScan = -99f;
        static float _ammoReportAt;
        /// <summary>
        /// A single boarding prompt shared by every frame; TickBoarding shows, updates and hides
        /// it.
        /// </summary>
        static readonly InteractPrompt BoardPrompt = UIKit.Mod("EvtaNix.ForgeOrdnance").AddInteractPrompt("Board");

        static float _exitHeld;                       // seconds the exit key has been held
        static float _boardHeld;                      // seconds the boarding key has been held
        static float _boot;                           // seconds of start-up shown this ride
        static float _bootStart;                      // clock value when it began
        static float _down;                           // seconds since the ejection began
        static bool _poweredOn, _dressed, _voiced, _dark;
        static float _phaseStart;
        static float _nextScan;
        static float _nextBreach;
        static float _lastBreachAt;
        static Vector3 _lastBreachPos;
        static bool _wasBoosting;
        static bool _exitSent;
        static bool _boardSent;
        static bool _sprinting, _sprintBonus, _wasSprintBonus;
    }
}
