/*
 * Shows one FrameUnit's mech in the world: its model, opening plates, sounds, lights, glow, name
 * marker and the pilot worn inside it. Create spawns the model from the unit's record, Tick runs
 * each frame for state changes, sounds and effects, LateTick places the plates and the worn pilot,
 * and Destroy tears it all down. Most sounds and effects fire on edges: the record is compared
 * with last-seen values such as _shown, _shownPilot, _seenArmor and _seenSiege, which are then
 * updated. Transition resets the per-state timers whenever the record's state or pilot changes,
 * and a replay back-dates them. Plate event tables are worked out once per model and part layout
 * and shared through the static PlateTables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ForgeAudio;
using ForgeCore;
using Player;
using SNetwork;
using Agents;            // Agent lives here.
using Il2CppInterop.Runtime;

namespace ForgeOrdnance.Frames;

/**<summary>
  The mech as everyone sees it: its model, its opening plates, its sounds,
  lights and glow, and the pilot worn inside it.
</summary>*/
internal sealed partial class FrameVisual
{
    /// <summary>
    /// Height above the ground at which the arrival's drop starts, passed in FallStyle.
    /// </summary>
    private const float FallHeight = 40f;
    /// <summary>
    /// Length of the drop given to OrdnanceArrival.Drop.
    /// </summary>
    internal const float FallSeconds = 2f;
    /// <summary>
    /// Full length of the Arriving state; it back-dates _arriveStart and a replayed arrival's
    /// start.
    /// </summary>
    internal const float ArriveSeconds = 3.5f;
    /// <summary>
    /// Range of the landing shake in both the falling and standing impacts.
    /// </summary>
    private const float ShakeRange = 40f;
    private const float LimbReach = 1f;
    // Above the helmet's top, so the name sits clear of it.
    internal const float NameGap = .2f;
    // The helmet's top over the head bone, measured once; until then this
    // figure stands in.
    private const float HelmetEstimate = .3f;
    /// <summary>
    /// Horizontal radius around the head bone inside which baked vertices count toward the helmet
    /// top.
    /// </summary>
    private const float HelmetRadius = .5f;
    /// <summary>
    /// Replaced by MeasureHelmet only when its reading falls between .05 and 1 m; otherwise the
    /// estimate stays.
    /// </summary>
    private float _helmetAboveHead = HelmetEstimate;
    private bool _helmetMeasured;
    /// <summary>
    /// Empty until the constructor builds or reuses the tables, so PlateSounds walks nothing on a
    /// model without both clips.
    /// </summary>
    private readonly PlateEvent[] _openEvents = System.Array.Empty<PlateEvent>();
    private readonly PlateEvent[] _closeEvents = System.Array.Empty<PlateEvent>();
    private readonly FrameUnit _unit;
    private readonly GameObject _root;
    private readonly Transform _transform;
    private readonly Animation _animation;
    private readonly SkinnedMeshRenderer[] _renderers;
    private readonly Transform _muzzle;
    private readonly Transform _chest;
    private readonly Transform _head;
    private readonly AnimationClip _open;
    private readonly AnimationClip _close;
    private readonly Transform[] _backParts;
    /// <summary>
    /// The opening parts marked as seams; VentSeam puffs steam at each of them.
    /// </summary>
    private readonly Transform[] _seamParts;
    /// <summary>
    /// Whether the plates were last sampled away from shut; a change flips every renderer's
    /// updateWhenOffscreen.
    /// </summary>
    private bool _plateOpen;
    // Which event list the plates are walking, and how far along it.
    private bool _eventsClosing;
    private int _eventStep;
    /// <summary>
    /// Starts as (GlowLook-style) sentinel 255 so the first Tick or LateTick sees a difference from
    /// the record and runs Transition.
    /// </summary>
    private FrameState _shown = (FrameState)255;
    /// <summary>
    /// Whether the suit's renderers are currently shadow-only, as for the local pilot looking out
    /// of it.
    /// </summary>
    private bool _ownHidden;
    /// <summary>
    /// The pilot lookup the last Transition saw; a change releases the bound pilot.
    /// </summary>
    private ulong _shownPilot;
    private Player.PlayerAgent _pilot;
    /// <summary>
    /// Non-null exactly while the pilot's own body is hidden; Conceal creates and releases it.
    /// </summary>
    private ForgeVisual.PersonHide _concealed;
    // At most two tracers per frame.
    private int _tracerFrame;
    private int _tracersThisFrame;
    private PilotBody _body;
    /// <summary>
    /// True when the bound pilot is the local player's own agent; it picks first-person sound and
    /// effect paths.
    /// </summary>
    private bool _pilotLocal;
    /// <summary>
    /// False from the start of an arrival until Touchdown; an Idle mech not yet landed is landed in
    /// place by Tick.
    /// </summary>
    private bool _landed;
    /// <summary>
    /// Whether the worn pilot was jumping or falling last frame, so Present sounds only the edges.
    /// </summary>
    private bool _airborne;
    private bool _silenced;
    private ForgeAudio.BodySoundClaim _bodySounds;
    private float _arriveStart;
    private float _stateStart;
    private OrdnanceDrop _drop;                  // The arrival's fall, until it lands.
    private float _yaw;
    private float _seenBoost;
    /// <summary>
    /// Earliest time Tick may look up a missing pilot again.
    /// </summary>
    private float _nextPilotTry;
    private bool _seenSiege;
    private readonly string _identity;
    /// <summary>
    /// Armour at the last Tick; any drop while piloted plays the hit sound.
    /// </summary>
    private float _seenArmor;
    /// <summary>
    /// Throttles shield-hit sounds and effects to one per .25 s.
    /// </summary>
    private float _nextShieldHitSound;
    /// <summary>
    /// Whether armour was at or below a quarter of the spec's maximum at the last Tick; the alarm
    /// sounds only on the crossing.
    /// </summary>
    private bool _armorAlarm;
    private ForgeAudio.AudioHandle _servo;
    private ForgeAudio.AudioHandle _boostLoop;
    private ForgeAudio.AudioHandle _siegeDeploy;
    private bool _seenDeploy;
    private readonly FrameRocketPod _rocketPod;      // Null where the model carries no rockets.
    private Light _light;
    /// <summary>
    /// Saved light settings RestoreLight writes back onto _light when the pilot is released.
    /// </summary>
    private float _lightRange;
    private float _lightAngle;
    private float _lightIntensity;
    private float _appliedRange;
    private float _appliedAngle;
    private float _appliedIntensity;
    private Color _lightColour;
    /// <summary>
    /// Handles into ForgeVisual.PointLights, held and released by Drive.
    /// </summary>
    private int _wreckLight;
    private int _lampLight;
    private ForgeVisual.GlowSpot _lamp;
    private const float LampSize = .09f;
    /// <summary>
    /// Set on the first TickGlow so the glow handles are gathered once.
    /// </summary>
    private bool _glowReady;
    private bool _overheated;
    private readonly List<ForgeVisual.GlowHandle> _glows = new();
    // The look the coat is in, with the fade behind it.
    private GlowLook _glowLook = (GlowLook)255;
    /// <summary>
    /// True while the glow is fading between looks; TickGlow stops recolouring once it ends.
    /// </summary>
    private bool _glowMoving;
    private GlowLook _glowFrom;
    private float _glowSince;
    internal const string EmissiveColor = "_EmissiveColor";
    /// <summary>
    /// Last colour written to the glow handles; black until the first fade step.
    /// </summary>
    internal Color GlowColour { get; private set; } = Color.black;
    /// <summary>
    /// Time.frameCount of the last Present that placed the suit on a pilot; -1 when unposed.
    /// </summary>
    private int _wornFrame = -1;
    private readonly ForgeVisual.PoseTarget _pose;   // Null if the model lacks the bones.
    private ForgeVisual.PoseCopy _copy;                  // Null until worn.
    /// <summary>
    /// Whether the pose target has been moved off its rest, so Unpose knows to put it back.
    /// </summary>
    private bool _posed;
    /// <summary>
    /// Native pointer of the pilot's SyncIK, or zero when unbound.
    /// </summary>
    private nint _syncIK;
    /// <summary>
    /// Seconds to lean fully into a charge and to straighten out again; ChargeLean moves _lean at
    /// 1/LeanIn and 1/LeanOut per second.
    /// </summary>
    private const float LeanIn = .25f;
    private const float LeanOut = .35f;
    /// <summary>
    /// Degrees the spine and chest tip forward at full lean.
    /// </summary>
    private const float LeanSpine = 9f;
    private const float LeanChest = 14f;
    /// <summary>
    /// A bash's jolt lasts BumpSeconds, pitching the chest up to BumpPitch degrees and turning it
    /// up to BumpTurn.
    /// </summary>
    private const float BumpSeconds = .4f;
    private const float BumpPitch = 8f;
    private const float BumpTurn = 32f;
    // How far into the charge he has leaned (0-1, eased).
    private float _lean;
    /// <summary>
    /// Indexes into _pose.Bone for the bones ChargeLean tips.
    /// </summary>
    private const int SpineLink = 1;
    private const int ChestLink = 2;
    /// <summary>
    /// The anchor the pilot's nav marker is pointed at, with the marker and its former tracking
    /// object kept for restoring.
    /// </summary>
    private GameObject _nameAnchor;
    private NavMarker _marker;
    private GameObject _markerOriginal;
    /// <summary>
    /// Clients check for the shield's push only when the local player is within this many metres.
    /// </summary>
    private const float PulseWatchRange = 60f;
    private float _nextPulseWatch;
    private float _nextPulse;
    /// <summary>
    /// Counts charge-effect ticks; dust is thrown on every second one.
    /// </summary>
    private int _chargeTicks;
    private ForgeVisual.Trail _chargeTrail;
    private ForgeVisual.TrailStyle _chargeStyle;
    /// <summary>
    /// Whether the arrival dust has been kicked for this drop.
    /// </summary>
    private bool _kicked;
    internal float StateStart => _stateStart;
    /// <summary>The suit's head, or where a head stands above its root when the model has none.</summary>
    private Vector3 HeadPosition => _head != null ? _head.position : _transform.position + Vec.Up * 1.9f;

    /// <summary>
    /// The name's place: head x and z, raised by the helmet height and the gap; a head at y 1.8
    /// with the .3 estimate gives 2.3.
    /// </summary>
    internal Vector3 NameAt
    {
        get
        {
            Vector3 eye = HeadPosition;
            return new Vector3(eye.x, eye.y + _helmetAboveHead + NameGap, eye.z);
        }
    }
    private float _bootAt = -1f;          // First power-up clip.
    private float _voiceAt = -1f;         // Roughly when the link is up.
    private readonly PilotHull _hull = new();
    private readonly FrameCarry _carry = new();
    /// <summary>
    /// Starts true so a mech whose barrier is up on creation plays no raise sound.
    /// </summary>
    private bool _seenShieldUp = true;
    /// <summary>
    /// Dimension each loop was started in; -1 means no loop is playing.
    /// </summary>
    private int _servoDimension = -1, _boostDimension = -1;
    /// <summary>
    /// Starts at infinity so the first shield reading never counts as a hit.
    /// </summary>
    private float _seenShield = float.PositiveInfinity;
    private float _backPlane = float.NaN;        // Where the back's armour reads its local Z.
    private float _ejectStart = -1f;      // The back plates' one-shot.
    /// <summary>
    /// When the plates began closing after an exit, or -1.
    /// </summary>
    private float _closeStart = -1f;
    // Each visual's own fire key, so the wreck's flames cap correctly.
    private readonly int _wreckKey = ForgeVisual.Fx.NewKey();

    /// <summary>
    /// Finds the bones, collects the spec's opening parts, builds or reuses the plate event tables,
    /// enlarges renderer bounds, reads the pose target and creates the rocket pod. The lists parts
    /// and seams stay index-aligned throughout.
    /// </summary>
    private FrameVisual(FrameUnit unit, GameObject root)
    {
        _unit = unit;
        _identity = FrameAudio.Identity(unit);
        _seenArmor = unit.Record.Armor;
        _root = root;
        _transform = root.transform;
        _renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        _animation = root.GetComponentInChildren<Animation>(true);
        if (_animation == null)
            Plugin.Logger.ErrorOnce("Exosuit model " + unit.Record.Spec.Model + " has no Animation; it does not visibly open.");
        // The right hand bone serves as the fallback muzzle.
        _muzzle = ForgeVisual.Models.Find(_transform, "hand.R");
        _chest = ForgeVisual.Models.Find(_transform, "chest");
        _head = ForgeVisual.Models.Find(_transform, "head");
        OpeningSpec opening = unit.Record.Spec.Opening;
        List<Transform> backParts = new();
        List<Transform> parts = new();
        List<bool> seams = new();
        if (opening != null)
        {
            foreach (OpeningPart part in opening.Parts)
            {
                Transform node = ForgeVisual.Models.Find(_transform, part.Node);
                // A missing node is skipped in both parts and seams, keeping them aligned.
                if (node == null)
                {
                    Plugin.Logger.ErrorOnce("Exosuit model " + unit.Record.Spec.Model + " has no node '" + part.Node
                        + "' (Opening); that part does not open.");
                    continue;
                }
                parts.Add(node);
                seams.Add(part.Seam);
                // Parts whose node name begins "plate.back." are the ones EjectFx blows out.
                if (part.Node.StartsWith("plate.back.", StringComparison.Ordinal)) backParts.Add(node);
            }
        }
        _backParts = backParts.ToArray();
        List<Transform> seamParts = new();
        for (int i = 0; i < parts.Count; i++)
            if (seams[i]) seamParts.Add(parts[i]);
        _seamParts = seamParts.ToArray();
        _open = _animation != null ? _animation.GetClip("open") : null;
        _close = _animation != null ? _animation.GetClip("close") : null;
        // The message names only the missing clips; with both missing it reads "'open' and
        // 'close'".
        if (opening != null && _animation != null && (_open == null || _close == null))
        {
            Plugin.Logger.ErrorOnce("Exosuit model " + unit.Record.Spec.Model + " lacks its "
                + (_open == null ? "'open'" : "") + (_open == null && _close == null ? " and " : "")
                + (_close == null ? "'close'" : "") + " clip; it does not visibly open.");
        }
        else if (_open != null && _close != null && _animation != null)
        {
            // The event tables are worked out once per model and part layout.
            string key = unit.Record.Spec.Model + "|"
                + string.Join(",", parts.Select((node, i) => node.name + (seams[i] ? "!" : "")));
            // The cache key is the model name plus each part's node name, with "!" after seams, so
            // the same model with another layout gets its own tables.
            if (!PlateTables.TryGetValue(key, out var table))
            {
                // Offsets samples the clip frame by frame; the open timeline also gets the seam
                // flags so it can place steam events.
                _openEvents = PlateTimeline.Opening(Offsets(_open, parts, out float[][] openDegrees, out float step),
                    openDegrees, seams.ToArray(), step);
                _closeEvents = PlateTimeline.Closing(Offsets(_close, parts, out float[][] closeDegrees, out step),
                    closeDegrees, step);
                // Shut is the close clip's last sampled time: at 30 fps and 1.0 s length there are
                // 31 frames, (31 - 1) / 30 = 1.0, capped by the clip's length.
                PlateTables[key] = (_openEvents, _closeEvents, Math.Min(_close.length, (closeDegrees.Length - 1) * step));
            }
            else
            {
                _openEvents = table.Opening;
                _closeEvents = table.Closing;
                // On a cache hit the close clip is sampled at its stored end, as the uncached
                // path's last Offsets sample left it.
                _close.SampleAnimation(_animation.gameObject, table.Shut);
            }
            // Both paths finish with the open clip at its start, the plates shut.
            _open.SampleAnimation(_animation.gameObject, 0f);
        }
        if (_head == null)
            Plugin.Logger.ErrorOnce("Exosuit model " + unit.Record.Spec.Model + " has no 'head' node; its name sits at a fixed height.");
        // Each bound grows 2 m per axis so plates swung out by the clips are not culled.
        foreach (SkinnedMeshRenderer renderer in _renderers)
        {
            Bounds bounds = renderer.localBounds;
            bounds.Expand(2f);
            renderer.localBounds = bounds;
        }
        ForgeVisual.ModelHandle model = ForgeVisual.Models.Get(unit.Record.Spec.Model);
        _pose = model != null ? ForgeVisual.Models.ReadPoseTarget(root, model, unit.Record.Spec.Model) : null;
        if (parts.Count == 0)
            Plugin.Logger.ErrorOnce("Exosuit model " + unit.Record.Spec.Model + " has no opening parts; it does not visibly open.");
        RocketsSpec rockets = unit.Record.Spec.Rockets;
        // A pod still cooling down is told when the cooldown began: ready at 110 with a 30 s
        // cooldown gives 80; otherwise negative infinity, ready now.
        if (rockets != null)
        {
            float now = Time.time;
            _rocketPod = FrameRocketPod.Create(_transform, rockets,
                unit.Record.RocketsReadyAt > now ? unit.Record.RocketsReadyAt - rockets.Cooldown : float.NegativeInfinity);
        }
    }

    // How far each part has moved and turned from the shut pose, frame by
    // frame through the clip.
    private float[][] Offsets(AnimationClip clip, List<Transform> nodes, out float[][] degrees, out float step)
    {
        GameObject target = _animation.gameObject;
        _open.SampleAnimation(target, 0f);
        Vector3[] restPositions = new Vector3[nodes.Count];
        Quaternion[] restRotations = new Quaternion[nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
        {
            restPositions[i] = nodes[i].localPosition;
            restRotations[i] = nodes[i].localRotation;
        }
        float rate = clip.frameRate > 0f ? clip.frameRate : 30f;
        int frames = Mathf.RoundToInt(clip.length * rate) + 1;
        step = 1f / rate;
        float[][] offsets = new float[frames][];
        degrees = new float[frames][];
        for (int frame = 0; frame < frames; frame++)
        {
            // The clamp keeps rounding from sampling past the clip's end.
            clip.SampleAnimation(target, Math.Min(clip.length, frame * step));
            offsets[frame] = new float[nodes.Count];
            degrees[frame] = new float[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                offsets[frame][i] = Vec.Length(nodes[i].localPosition - restPositions[i]);
                degrees[frame][i] = Quaternion.Angle(nodes[i].localRotation, restRotations[i]);
            }
        }
        return offsets;
    }

    /// <summary>
    /// Scales the glow down so its brightest channel is at most 1: (2, 1, .5) becomes (1, .5, .25);
    /// a glow already within 1 is unchanged.
    /// </summary>
    internal static Color NameColour(FrameSpec spec)
    {
        LightSpec light = spec.Light;
        float scale = Math.Max(1f, Math.Max(light.GlowR, Math.Max(light.GlowG, light.GlowB)));
        return new Color(light.GlowR / scale, light.GlowG / scale, light.GlowB / scale, 1f);
    }

    /// <summary>
    /// Spawns the model at the record's place and yaw; returns null when the asset cannot be
    /// spawned. The alarm flag is seeded so a suit already low on armour does not sound on its
    /// first Tick.
    /// </summary>
    internal static FrameVisual Create(FrameUnit unit, bool replayed = false)
    {
        FrameRecord record = unit.Record;
        GameObject root = FrameAssets.Spawn(record.Spec,
            new Vector3(record.X, record.Y, record.Z),
            Quaternion.Euler(0f, record.Yaw, 0f));
        if (root == null) return null;
        root.name = "ForgeOrdnance.Frames.Frame." + record.ThrowId;
        FrameVisual visual = new(unit, root)
        {
            _armorAlarm = record.Armor <= record.Spec.Armor * .25f
        };
        // A replay seeds the seen values so no edge sounds fire, transitions part-way into the
        // current state, and runs Tick and LateTick at once so the mech appears in place.
        if (replayed)
        {
            visual._seenBoost = record.BoostEndsAt;
            visual._seenSiege = record.Sieged;
            visual._seenShieldUp = FrameRules.BarrierUp(record);
            visual.Transition(record, Time.time, replayed: true);
            // Landed unless the arrival still has more than its last moments to go.
            visual._landed = record.State != FrameState.Arriving || record.StateEndsAt - 1.5f <= Time.time;
            visual.Tick(Time.time);
            visual.LateTick(Time.time);
        }
        return visual;
    }

    internal FrameRocketPod RocketPod => _rocketPod;

    /// <summary>
    /// Prefers the held gun's muzzle, then .4 m ahead of the right hand, then 1.5 m above the root.
    /// </summary>
    internal Vector3 Muzzle
    {
        get => HeldMuzzle(out Vector3 bone) ? bone
            : _muzzle != null ? _muzzle.position + _transform.forward * .4f : _transform.position + Vec.Up * 1.5f;
    }

    /// <summary>
    /// Runs each frame before LateTick: transitions, pilot lookup, marker, loops, edge sounds,
    /// per-state motion, then lights and glow.
    /// </summary>
    internal void Tick(float now)
    {
        FrameRecord record = _unit.Record;
        if (record.State != _shown || record.Pilot != _shownPilot) Transition(record, now);
        // A pilot not yet found is looked for again once a second.
        if (record.HasPilot && _pilot == null && now >= _nextPilotTry)
        {
            _nextPilotTry = now + 1f;
            TakePilot(record.Pilot);
        }
        MoveMarker();
        TickServo(record);
        // The boot sound plays only if the mech is still entering or piloted when its time comes.
        if (_bootAt >= 0f && now >= _bootAt)
        {
            _bootAt = -1f;
            if (record.State is FrameState.Entering or FrameState.Piloted)
                Sound(FrameSound.Boot);
        }
        // The ready voice is for everyone but the local pilot of this unit.
        if (_voiceAt >= 0f && now >= _voiceAt)
        {
            _voiceAt = -1f;
            if (record.State is FrameState.Entering or FrameState.Piloted
                && LocalPilot.Unit != _unit)
                Sound(FrameSound.VoiceReady);
        }
        // A spec of 400 armour alarms at 100 or less; the sound plays only on crossing into that
        // range while piloted.
        bool armorAlarm = record.Armor <= record.Spec.Armor * .25f;
        if (record.State == FrameState.Piloted && armorAlarm && !_armorAlarm)
            Sound(FrameSound.Alarm);
        _armorAlarm = armorAlarm;
        if (record.State == FrameState.Piloted && record.Armor < _seenArmor)
            Sound(FrameSound.ArmorHit);
        _seenArmor = record.Armor;
        if (record.BoostEndsAt != _seenBoost) _seenBoost = record.BoostEndsAt;
        TickBoost(record, now);
        // The deploy: start where the time added, stop where it ends.
        bool deploying = record.SiegeDeployEndsAt > 0f;
        if (deploying != _seenDeploy)
        {
            _seenDeploy = deploying;
            if (deploying)
                _siegeDeploy = FrameAudio.PlayAttached(FrameSound.SiegeDeploy,
                    _identity, _transform, Dimension, _pilotLocal);
            else if (_siegeDeploy != null && _siegeDeploy.State != ForgeAudio.PlaybackState.Stopped)
                _siegeDeploy.Stop(.12f);
        }
        // Siege changes play the matching sound; entering siege also plays its effect.
        if (record.Sieged != _seenSiege)
        {
            _seenSiege = record.Sieged;
            Sound(FrameSounds.Siege(record.Sieged));
            if (record.Sieged) SiegeFx();
        }
        if (record.Spec.Shield != null) TickBarrier(record, now);
        _rocketPod?.Tick(now);

        switch (record.State)
        {
            case FrameState.Idle:
                // An Idle mech never seen landing (a skipped arrival) lands in place with the
                // standing impact.
                if (!_landed) Land(new Vector3(record.X, record.Y, record.Z));
                // The helmet's height, measured once the pose has settled.
                else if (!_helmetMeasured && now - _stateStart > 1f) MeasureHelmet(record);
                break;
            case FrameState.Destroyed:
                // The wreck sinks by 2.5 m times WreckSink's value for its age.
                float age = now - _stateStart;
                _transform.position = new Vector3(record.X, record.Y, record.Z)
                    + Vec.Down * FrameEffectsPlan.WreckSink(age, FrameRules.WreckSeconds) * 2.5f;
                WreckFx(now, age);
                break;
        }

        TickFxLight(record, now);
        TickGlow(record, now);
    }

    // Measured from the baked meshes, once per mech: the highest point
    // near the head bone, and the rearmost point of the model.
    private void MeasureHelmet(FrameRecord r)
    {
        _helmetMeasured = true;
        if (_head == null) return;
        Vector3 eye = _head.position;
        float top = float.NegativeInfinity;
        float back = float.PositiveInfinity;
        // One mesh is reused for every bake and destroyed in the finally, on success or failure.
        Mesh baked = new();
        try
        {
            foreach (SkinnedMeshRenderer renderer in _renderers)
            {
                if (renderer == null || renderer.WasCollected) continue;
                renderer.BakeMesh(baked);
                var vertices = baked.vertices;
                Transform space = renderer.transform;
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 point = space.TransformPoint(vertices[i]);
                    back = Math.Min(back, _transform.InverseTransformPoint(point).z);
                    float dx = point.x - eye.x, dz = point.z - eye.z;
                    if (dx * dx + dz * dz <= HelmetRadius * HelmetRadius)
                        top = Math.Max(top, point.y);
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("Name plate of " + r.Spec.Model + ": the meshes could not be "
                + "read for the helmet top (" + ex + "); it sits " + HelmetEstimate.ToString("F2")
                + " m over the head bone.");
            return;
        }
        finally { UnityEngine.Object.Destroy(baked); }
        // The back plane is kept whenever any vertex was read, even if the top is then rejected.
        if (!float.IsPositiveInfinity(back))
            _backPlane = back;
        float above = top - eye.y;
        // A top more than 1 m or less than .05 m over the head bone, or none found, keeps the
        // estimate.
        if (float.IsNegativeInfinity(top) || above < .05f || above > 1f)
        {
            Plugin.Logger.ErrorOnce("Name plate of " + r.Spec.Model + ": the helmet top reads "
                + above.ToString("F2") + " m over the head bone; it sits "
                + HelmetEstimate.ToString("F2") + " m over it.");
            return;
        }
        _helmetAboveHead = above;
    }

    internal void LateTick(float now)
    {
        // A state that changed after this frame's Tick (a host deciding its own pilot's request)
        // is taken before it is shown, so the show never times the new state from the old start.
        FrameRecord record = _unit.Record;
        if (record.State != _shown || record.Pilot != _shownPilot) Transition(record, now);
        Present(now);
    }

    /// <summary>
    /// Entering and Exiting drive plates, concealment and shadowing from their sequences and
    /// return; other states settle the plates, then either drop the worn look or fit the suit to
    /// the pilot.
    /// </summary>
    private void Present(float now)
    {
        FrameRecord r = _unit.Record;
        if (_pilot != null && _pilot.WasCollected) _pilot = null;
        switch (r.State)
        {
            case FrameState.Entering:
                float part = now - _stateStart;
                Stand(r);
                PlatePose entering = FrameSequence.EnterPlates(part, OpenLength, CloseLength);
                Open(entering);
                PlateSounds(entering);
                // Conceal takes "hide", the opposite of the sequence's "pilot shown".
                Conceal(!FrameSequence.PilotShownEntering(part));
                _body?.Stop();
                // The suit goes shadow-only only for its own local pilot once LocalPilot reports
                // him inside.
                Own(_pilotLocal && LocalPilot.Inside);
                TickLight(false);
                _carry.Release();
                Unpose();
                return;
            case FrameState.Exiting:
                float walked = now - _stateStart;
                Stand(r);
                PlatePose closing = FrameSequence.ExitPlates(walked, OpenLength);
                Open(closing);
                PlateSounds(closing);
                Conceal(!FrameSequence.PilotShownExiting(walked));
                float pose = walked - FrameSequence.EjectStepAt;
                // The pilot's body is posed for EjectSeconds from EjectStepAt; outside that window
                // it stops.
                if (pose >= 0 && pose < EjectSeconds) PoseBody(r, pose);
                else _body?.Stop();
                Own(_pilotLocal && walked < FrameSequence.EjectStepAt);
                TickLight(false);
                _carry.Release();
                Unpose();
                return;
            default:
                IdlePlates(now);
                _body?.Stop();
                break;
        }
        // Without a bound, live pilot in a Piloted record, every worn effect is undone.
        if (_pilot == null || !r.HasPilot || r.State != FrameState.Piloted)
        {
            Own(false);
            TickLight(false);
            Unpose();
            Silence(false);
            _carry.Release();
            return;
        }
        Conceal(true);
        Silence(true);
        // The coat follows the pilot, turned by his facing only.
        PlayerCharacterController controller = _pilotLocal ? _pilot.PlayerCharacterController : null;
        Vector3 lower = controller != null ? controller.SmoothPosition : _pilot.Position;
        Vector3 ahead = _pilot.Rotation * Vec.Forward;
        ahead.y = 0f;
        // A near-vertical facing (squared flat length at most 1e-4) keeps the last yaw.
        if (Vec.SqrLength(ahead) > 1e-4f) _yaw = Quaternion.LookRotation(ahead).eulerAngles.y;
        Quaternion turn = Quaternion.Euler(0f, _yaw, 0f);
        // The suit's root sits HelmetEstimate behind the pilot's feet along his facing.
        _transform.SetPositionAndRotation(lower - turn * Vec.Forward * HelmetEstimate, turn);
        Own(_pilotLocal);
        TickLight(true);
        PlayerLocomotion locomotion = _pilot.Locomotion;
        var state = locomotion != null ? locomotion.m_currentStateEnum : default(PlayerLocomotion.PLOC_State);
        // Jump and Fall count as airborne; only entering Jump sounds, and landing plays at the
        // feet.
        bool airborne = state is PlayerLocomotion.PLOC_State.Jump or PlayerLocomotion.PLOC_State.Fall;
        if (airborne != _airborne)
        {
            _airborne = airborne;
            if (airborne) { if (state == PlayerLocomotion.PLOC_State.Jump) Sound(FrameSound.Jump); }
            else SoundAt(FrameSound.Land, lower);
        }
        _wornFrame = Time.frameCount;
        FollowPilot(now);
    }

    /// <summary>
    /// Moves the name anchor and, for remote pilots with a pose target, shows carried items; heavy
    /// carry needs the back plane, so the measurement runs early.
    /// </summary>
    private void FollowPilot(float now)
    {
        PoseFromPilot(now);
        if (_nameAnchor != null) _nameAnchor.transform.position = NameAt;
        if (_pilot == null || _pilotLocal || _pose == null) return;
        bool heavy = _unit.Record.Spec.CarryHeavy;
        if (heavy && !_helmetMeasured) MeasureHelmet(_unit.Record);
        // The crown is the midpoint of pose bones 6 and 9.
        Vector3 crown = (_pose.Bone(6).position + _pose.Bone(9).position) * .5f;
        _carry.Show(_pilot, _transform, heavy ? _backPlane : float.NaN, _chest, crown, heavy);
    }

    private void PoseBody(FrameRecord r, float time)
    {
        _body?.Pose(time, new Vector3(r.X, r.Y, r.Z), Quaternion.Euler(0f, r.Yaw, 0f));
    }

    internal PilotBody Body => _body;

    // The model upright at its recorded place.
    private void Stand(FrameRecord r)
    {
        _transform.SetPositionAndRotation(new Vector3(r.X, r.Y, r.Z),
            Quaternion.Euler(0f, r.Yaw, 0f));
    }

    // The opening/close clips' lengths (0 until the model has them).
    private float OpenLength => _open != null ? _open.length : 0f;
    internal float CloseLength => _close != null ? _close.length : 0f;

    // The plates at the sampled time; while shut, nothing is sampled.
    private void Open(PlatePose pose)
    {
        bool open = pose.Closing ? pose.Time < CloseLength : pose.Time > 0f;
        if (!open && !_plateOpen) return;
        if (open != _plateOpen)
        {
            foreach (SkinnedMeshRenderer renderer in _renderers)
                if (renderer != null && !renderer.WasCollected)
                    renderer.updateWhenOffscreen = open;
        }
        _plateOpen = open;
        AnimationClip clip = pose.Closing ? _close : _open;
        if (clip != null && _animation != null)
            clip.SampleAnimation(_animation.gameObject, pose.Time);
    }

    // The plate events the sampled time has passed since the last frame.
    private void PlateSounds(PlatePose pose)
    {
        // Starting the other move starts its own list.
        if (pose.Closing != _eventsClosing)
        {
            _eventsClosing = pose.Closing;
            _eventStep = 0;
        }
        PlateEvent[] events = pose.Closing ? _closeEvents : _openEvents;
        while (_eventStep < events.Length && events[_eventStep].At <= pose.Time)
        {
            PlateEvent passed = events[_eventStep++];
            if (passed.Steam) VentSeam();
            FrameSound? sound = passed.Sound;
            if (sound != null) Sound(sound.Value);
        }
    }

    // The events already behind the given time are passed silently.
    private void SkipPlateSounds(PlatePose pose)
    {
        _eventsClosing = pose.Closing;
        _eventStep = PlateTimeline.Passed(pose.Closing ? _closeEvents : _openEvents, pose.Time);
    }

    // The point moved onto the back plane, where one was measured.
    private Vector3 OnBack(Vector3 at)
    {
        if (float.IsNaN(_backPlane)) return at;
        Transform space = _transform;
        Vector3 local = space.InverseTransformPoint(at);
        local.z = _backPlane;
        return space.TransformPoint(local);
    }

    /// <summary>
    /// Each seam vents toward its own side (Mathf.Sign gives 1 at x 0), backward and slightly down.
    /// </summary>
    private void VentSeam()
    {
        Transform space = _transform;
        Vector3 right = space.right, behind = space.forward;
        foreach (var part in _seamParts)
        {
            if (part == null || part.WasCollected) continue;
            Vector3 at = part.position;
            float side = Mathf.Sign(space.InverseTransformPoint(at).x);
            FrameFx.Vent(OnBack(at),
                right * side * .5f - behind * .8f - Vec.Up * .25f);
        }
    }

    /// <summary>
    /// Applies only on change: the suit, rocket pod and held gun become shadow-only or normal
    /// together.
    /// </summary>
    private void Own(bool hidden)
    {
        if (hidden == _ownHidden) return;
        _ownHidden = hidden;
        foreach (SkinnedMeshRenderer r in _renderers)
            if (r != null && !r.WasCollected) ForgeVisual.SurfaceLook.SetShadowOnly(r, hidden);
        _rocketPod?.ShadowOnly(hidden);
        _copy?.Held?.ShadowOnly(hidden);
    }

    /// <summary>
    /// Resets per-state timers, rebinds the pilot on change, and starts the new state's one-shots;
    /// a replay skips the one-shots.
    /// </summary>
    private void Transition(FrameRecord r, float now, bool replayed = false)
    {
        FrameState previous = _shown;
        _shown = r.State;
        _stateStart = now;
        // The drop belongs to Arriving only; the eject and close timers to Idle only.
        if (r.State != FrameState.Arriving) { _drop?.Cancel(); _drop = null; }
        if (r.State != FrameState.Idle) _closeStart = _ejectStart = -1f;
        _voiceAt = _bootAt = -1f;
        // A replay starts as far into the state's sequence as it has run.
        if (replayed)
        {
            float length = r.State switch
            {
                FrameState.Arriving => ArriveSeconds,
                FrameState.Entering => FrameSequence.EnterSeconds,
                FrameState.Exiting => FrameSequence.ExitSeconds,
                FrameState.Destroyed => FrameRules.WreckSeconds,
                _ => 0f,
            };
            // Example: Entering lasting 4 s and ending 1 s from now starts 3 s in; the clamp keeps
            // it between 0 and the length.
            if (length > 0f)
                _stateStart -= Mathf.Clamp(length - (r.StateEndsAt - now), 0f, length);
        }
        bool pilotChanged = r.Pilot != _shownPilot;
        _shownPilot = r.Pilot;
        // A new or absent pilot releases the old one before the new lookup; a failed lookup is
        // retried by Tick each second.
        if (pilotChanged || !r.HasPilot) ReleasePilot();
        if (r.HasPilot && _pilot == null) TakePilot(r.Pilot);
        Vector3 ground = new(r.X, r.Y, r.Z);

        switch (r.State)
        {
            case FrameState.Arriving:
                // Back-dates the arrival: 3.5 s long ending 2 s from now started 1.5 s ago.
                _arriveStart = now - Math.Max(0f, ArriveSeconds - Math.Max(0f, r.StateEndsAt - now));
                _kicked = false;
                _landed = false;
                _drop?.Cancel();
                _drop = OrdnanceArrival.Drop(_transform, ground, FallSeconds, FallStyle(ground), now - _arriveStart, replayed);
                break;
            case FrameState.Idle:
                _transform.SetPositionAndRotation(ground, Quaternion.Euler(0f, r.Yaw, 0f));
                Unpose();
                // A live exit into Idle powers down and starts the plates closing.
                if (!replayed && previous == FrameState.Exiting)
                {
                    Sound(FrameSound.PowerDown);
                    _closeStart = now;
                }
                // A live drop from Piloted straight to Idle ejects the back plates.
                if (!replayed && previous == FrameState.Piloted) EjectFx(now);
                break;
            case FrameState.Entering:
                _landed = true;
                Stand(r);
                SkipPlateSounds(replayed ? FrameSequence.EnterPlates(now - _stateStart, OpenLength, CloseLength) : new PlatePose(false, -1f));
                // Boot sounds at the power-up time and the voice LinkSteady later, each only if
                // not already past.
                float power = _stateStart + FrameSequence.Black;
                if (power >= now) _bootAt = power;
                if (power + BootPlan.Default.LinkSteady >= now) _voiceAt = power + BootPlan.Default.LinkSteady;
                break;
            case FrameState.Piloted:
                // The feet start planted; Present watches for the first step up.
                _airborne = false;
                break;
            case FrameState.Exiting:
                Stand(r);
                SkipPlateSounds(replayed ? FrameSequence.ExitPlates(now - _stateStart, OpenLength) : new PlatePose(false, -1f));
                break;
            case FrameState.Destroyed:
                // A replayed wreck shows no explosion.
                if (!replayed)
                {
                    SoundAt(FrameSound.Destroyed, _transform.position);
                    ExplosionFx();
                }
                break;
        }
    }

    // The landing's shake and noise.
    private OrdnanceImpact _fallImpact;
    /// <summary>
    /// Length of the eject plate motion and of the body pose during an exit.
    /// </summary>
    private const float EjectSeconds = 1.6f;
    private float _nextChargeFx, _nextWreckFlame, _nextWreckSmoke;
    /// <summary>
    /// Admits footstep sounds for PlayBodySound.
    /// </summary>
    private StepGate _stepGate;
    /// <summary>
    /// The shake is shown only while the local player pilots no unit; the noise radius comes from
    /// the caller.
    /// </summary>
    private static OrdnanceImpact LandImpactOf(float noiseRadius) => new()
    {
        Strength = .2f,
        Range = ShakeRange,
        Seconds = .6f,
        Frequency = 25f,
        ShakeIf = () => LocalPilot.Unit == null,
        NoiseRadius = noiseRadius,
    };

    /// <summary>
    /// The falling impact is built once and reused for later arrivals.
    /// </summary>
    private OrdnanceDropStyle FallStyle(Vector3 ground) => new()
    {
        FallHeight = FallHeight,
        Impact = _fallImpact ??= LandImpactOf(Noise.LandingRadius()),
        OnFall = fall => ArrivalFx(fall, ground),
        OnLanded = () => Touchdown(ground),
    };

    private void Touchdown(Vector3 ground)
    {
        _landed = true;
        Sound(FrameSound.Landing);
        LandFx(ground);
    }

    /// <summary>
    /// Used when Idle is reached without a landing; the standing impact carries no noise radius.
    /// </summary>
    private void Land(Vector3 ground)
    {
        _transform.position = ground;
        OrdnanceArrival.Impact(_transform, ground, StandingImpact);
        Touchdown(ground);
    }

    /// <summary>
    /// Every shot gets the muzzle effect from the held gun's muzzle when there is one; tracers are
    /// capped by frame count.
    /// </summary>
    internal void Shot(Vector3 origin, Vector3 target)
    {
        if (HeldMuzzle(out Vector3 bone)) origin = bone;
        if (FramesFxSlots.GunMuzzle is {} muzzleFx)
            ForgeVisual.Fx.Play(muzzleFx, origin, target - origin);
        // A burst's three are two tracers.
        int frame = Time.frameCount;
        if (frame != _tracerFrame) { _tracerFrame = frame; _tracersThisFrame = 0; }
        if (_tracersThisFrame < 2)
        {
            _tracersThisFrame++;
            FrameFx.Tracer(origin, target);
        }
    }

    /// <summary>
    /// Clears _light first, then writes the saved range, angle, intensity and colour back if the
    /// light still exists.
    /// </summary>
    private void RestoreLight()
    {
        Light light = _light;
        _light = null;
        if (light == null || light.WasCollected) return;
        light.range = _lightRange;
        light.spotAngle = _lightAngle;
        light.intensity = _lightIntensity;
        light.color = _lightColour;
    }

    // The pilot's own lamp, shown at the given place or hidden.
    private void Glow(bool on, Vector3 at = default)
    {
        if (!on)
        {
            if (_lamp != null && _lamp.Shown) _lamp.Hide();
            return;
        }
        if (_lamp == null || !_lamp.Alive)
        {
            _lamp = ForgeVisual.GlowSpot.Create(_transform, Vec.Zero);
            if (_lamp == null) return;
        }
        if (!_lamp.Shown) _lamp.Show(LampColour, LampSize);
        _lamp.Place(at);
    }

    /// <summary>
    /// Does nothing when the lookup finds no agent. Local means locally owned with an owner whose
    /// lookup matches the local player.
    /// </summary>
    private void TakePilot(ulong lookup)
    {
        PlayerAgent agent = ForgeCore.Level.PlayerByLookup(lookup);
        if (agent == null) return;
        _pilot = agent;
        _pilotLocal = agent.IsLocallyOwned && agent.Owner != null && agent.Owner.Lookup == SNet.LocalPlayer.Lookup;
        _hull.Wear(agent, _unit.Record.Spec.EyeHeight);
        _body = PilotBody.Bind(agent, _pilotLocal);
        BindPose(agent);
        MoveMarker();
    }

    // The pilot's name marker follows an anchor over the helmet.
    private void MoveMarker()
    {
        if (_pilot == null || _marker != null) return;
        NavMarker marker = _pilot.NavMarker?.m_marker;
        if (marker == null || marker.WasCollected) return;
        _nameAnchor = new GameObject("ForgeOrdnance.Frames.Name");
        _nameAnchor.transform.position = NameAt;
        _markerOriginal = marker.m_trackingObj;
        marker.SetTrackingObject(_nameAnchor);
        _marker = marker;
    }

    /// <summary>
    /// Points the marker back at its former target when both still exist, then destroys the anchor.
    /// </summary>
    private void ReleaseMarker()
    {
        if (_marker != null && !_marker.WasCollected && _markerOriginal != null && !_markerOriginal.WasCollected)
            _marker.SetTrackingObject(_markerOriginal);
        if (_nameAnchor != null) UnityEngine.Object.Destroy(_nameAnchor);
        _nameAnchor = null;
        _marker = null;
        _markerOriginal = null;
    }

    // The pilot's own body sounds are taken over while he wears the mech.
    private void Silence(bool on)
    {
        if (on == _silenced) return;
        _silenced = on;
        if (on)
        {
            if (_pilot != null && !_pilot.WasCollected)
                _bodySounds = ForgeAudio.AudioKit.ClaimBodySounds("EvtaNix.ForgeOrdnance", _pilot.gameObject,
                    ForgeAudio.BodySound.Footstep | ForgeAudio.BodySound.Land, PlayBodySound, 0);
        }
        else
        {
            _bodySounds?.Dispose();
            _bodySounds = null;
        }
    }

    /// <summary>
    /// Undoes every pilot binding: carry, pose, body, marker, concealment, hull, light, lamp,
    /// shadowing and sound claim.
    /// </summary>
    private void ReleasePilot()
    {
        _carry.Release();
        Unpose();
        UnbindPose();
        _body?.Stop();
        _body = null;
        ReleaseMarker();
        Conceal(false);
        _hull.Remove();
        RestoreLight();
        Glow(false);
        Own(false);
        Silence(false);
        _pilot = null;
        _pilotLocal = false;
    }

    /// <summary>
    /// Applies only on change. A failed hide is logged and leaves _concealed null, so the next call
    /// tries again.
    /// </summary>
    private void Conceal(bool hide)
    {
        if (hide == (_concealed != null)) return;
        if (!hide)
        {
            _concealed.Release();
            _concealed = null;
            return;
        }
        if (_pilot == null) return;
        try
        {
            _concealed = ForgeVisual.Persons.Hide(_pilot, "exosuit pilot",
                new ForgeVisual.PersonHideOptions { Keep = _carry.Shows });
        }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce("Hiding the exosuit pilot failed: " + ex);
        }
    }

    /// <summary>
    /// A shield below its last reading is a hit. Up/down changes sound while piloted; hits sound
    /// and flash at most every .25 s.
    /// </summary>
    private void TickBarrier(FrameRecord r, float now)
    {
        bool hit = r.Shield < _seenShield;
        _seenShield = r.Shield;
        WatchPush(r, now);
        bool up = FrameRules.BarrierUp(r);
        if (up != _seenShieldUp)
        {
            _seenShieldUp = up;
            if (r.State == FrameState.Piloted) Sound(up ? FrameSound.ShieldUp : FrameSound.ShieldDown);
            // The collapse effect shows only when the record's ShieldUp flag is off too.
            if (!up && !r.ShieldUp) BarrierFx(false);
        }
        else if (hit && up && now >= _nextShieldHitSound)
        {
            _nextShieldHitSound = now + .25f;
            Sound(FrameSound.ShieldHit);
            BarrierFx(true);
        }
    }

    /// <summary>
    /// The nested finally blocks make the root, effect lights, glow handles and lamp go even if
    /// releasing the pilot throws.
    /// </summary>
    internal void Destroy()
    {
        try
        {
            StopServo();
            StopBoost();
            ReleasePilot();
        }
        finally
        {
            try
            {
                if (_root != null) UnityEngine.Object.Destroy(_root);
            }
            finally
            {
                DestroyFx();
                DestroyGlow();
                _lamp?.Destroy();
            }
        }
    }

    /// <summary>
    /// The pilot's dimension while bound, otherwise the one at the mech's position.
    /// </summary>
    private int Dimension => _pilot != null && !_pilot.WasCollected
        ? (int)_pilot.DimensionIndex
        : ForgeAudio.AudioKit.DimensionAt(_transform.position, true);

    internal void Sound(FrameSound sound)
    {
        FrameAudio.PlayAttached(sound, _identity, _transform, Dimension, _pilotLocal);
    }

    /// <summary>
    /// Footsteps that pass the gate play the suit's step at that place; land events play nothing
    /// here, as Present sounds landings. Returns true for every kind.
    /// </summary>
    private bool PlayBodySound(ForgeAudio.BodySound kind, Vector3 position)
    {
        if (kind == ForgeAudio.BodySound.Footstep && _stepGate.Admit(Time.time))
            SoundAt(FrameSound.Footstep, position);
        return true;
    }

    private void SoundAt(FrameSound sound, Vector3 position)
    {
        FrameAudio.PlayAt(sound, _identity, position, Dimension, _pilotLocal);
    }

    // The servo hum, for as long as a pilot is in or near the mech.
    private void TickServo(FrameRecord record)
    {
        if (!record.HasPilot || record.State is FrameState.Arriving or FrameState.Idle or FrameState.Destroyed)
        {
            StopServo();
            return;
        }
        int dimension = Dimension;
        if (_servo != null && _servo.State != ForgeAudio.PlaybackState.Stopped && dimension == _servoDimension) return;
        StopServo();
        _servoDimension = dimension;
        _servo = FrameAudio.PlayAttached(FrameSound.Servo, _identity, _transform, dimension, _pilotLocal);
    }

    /// <summary>
    /// While boosting the charge effects run every tick, and the loop restarts like the servo on
    /// stop or dimension change.
    /// </summary>
    private void TickBoost(FrameRecord record, float now)
    {
        if (!record.Boosting(now) || record.State == FrameState.Destroyed)
        {
            StopBoost();
            return;
        }
        ChargeFx(now);
        int dimension = Dimension;
        if (_boostLoop != null && _boostLoop.State != ForgeAudio.PlaybackState.Stopped && dimension == _boostDimension) return;
        StopBoost();
        _boostDimension = dimension;
        _boostLoop = FrameAudio.PlayAttached(FrameSound.Boost, _identity, _transform, dimension, _pilotLocal);
    }

    private void StopBoost()
    {
        FrameFx.TrailEnd(ref _chargeTrail);
        if (_boostLoop != null && _boostLoop.State != ForgeAudio.PlaybackState.Stopped) _boostLoop.Stop(.2f);
        _boostLoop = null;
        _boostDimension = -1;
    }

    private void StopServo()
    {
        if (_servo != null && _servo.State != ForgeAudio.PlaybackState.Stopped) _servo.Stop(.15f);
        _servo = null;
        _servoDimension = -1;
    }

    /// <summary>
    /// The spec's raw glow, unlike NameColour not scaled into 0–1.
    /// </summary>
    internal Color SuitGlow
    {
        get
        {
            LightSpec light = _unit.Record.Spec.Light;
            return new Color(light.GlowR, light.GlowG, light.GlowB);
        }
    }

    // The dust kicked up once, just before the fall ends.
    private void ArrivalFx(float fall, Vector3 ground)
    {
        if (_kicked || fall < .92f) return;
        _kicked = true;
        FrameFx.Kick(ground, SuitGlow);
    }

    private void LandFx(Vector3 ground)
    {
        FrameFx.Landing(ground, SuitGlow);
    }

    private void SiegeFx()
    {
        FrameFx.Siege(_transform.position, SuitGlow);
    }

    /// <summary>
    /// The trail follows a point .45 m behind the chest; dust falls on every second .06 s tick,
    /// about every .12 s. The style is built once from SuitGlow.
    /// </summary>
    private void ChargeFx(float now)
    {
        Transform space = _transform;
        Vector3 chest = _chest != null ? _chest.position : space.position + Vec.Up * 1.5f;
        FrameFx.ChargeTrail(ref _chargeTrail, _chargeStyle ??= FrameFx.ChargeStyle(SuitGlow),
            chest - space.forward * .45f, _pilotLocal);
        if (now < _nextChargeFx) return;
        _nextChargeFx = now + .06f;
        if (_chargeTicks++ % 2 == 0) FrameFx.ChargeDust(space.position);
    }

    // Clients show the shield's push when the local player stands inside it.
    private void WatchPush(FrameRecord r, float now)
    {
        // Only clients, only while the barrier is up, checked at most every .25 s and within 60 m.
        if (ForgeCore.Session.IsHost || !FrameRules.BarrierUp(r) || now < _nextPulseWatch) return;
        _nextPulseWatch = now + .25f;
        PlayerAgent local = ForgeCore.Players.Local;
        if (local == null || local.WasCollected) return;
        Vector3 at = _transform.position;
        if (Vec.SqrLength(local.Position - at) > PulseWatchRange * PulseWatchRange) return;
        if (now >= _nextPulse && FrameRepel.AnyInside(r, at)) Pulse(now);
    }

    /// <summary>
    /// At most one push effect per .75 s.
    /// </summary>
    internal void Pulse(float now)
    {
        if (now < _nextPulse) return;
        _nextPulse = now + .75f;
        FrameFx.Pulse(_transform.position, _unit.Record.Spec.Shield.Radius, SuitGlow);
    }

    /// <summary>
    /// The local pilot sees no barrier effect on his own suit.
    /// </summary>
    private void BarrierFx(bool hit)
    {
        if (_pilotLocal) return;
        FrameFx.Barrier(hit, _chest != null ? _chest.position : _transform.position + Vec.Up * 1.4f, SuitGlow);
    }

    private void ExplosionFx()
    {
        FrameFx.Explosion(_transform.position);
    }

    // The back plates blown out when the pilot is ejected.
    private void EjectFx(float now)
    {
        _ejectStart = now;
        Vector3 centre = _transform.position;
        Vector3 push = -_transform.forward * .8f + Vec.Up * .3f;
        foreach (Transform part in _backParts)
        {
            if (part == null || part.WasCollected) continue;
            Vector3 at = part.position;
            Vector3 outward = at - centre;
            outward.y = 0f;
            FrameFx.Eject(OnBack(at), push + outward.normalized * .5f);
        }
    }

    /// <summary>
    /// The eject motion plays first, then a pending close with its sounds; otherwise the plates are
    /// shut. Eject part runs 0 to 1 over EjectSeconds.
    /// </summary>
    private void IdlePlates(float now)
    {
        if (_ejectStart >= 0f)
        {
            float part = (now - _ejectStart) / EjectSeconds;
            if (part < 1f)
            {
                Open(FrameSequence.EjectPlates(part, EjectSeconds, OpenLength, CloseLength));
                return;
            }
            _ejectStart = -1f;
        }
        if (_closeStart >= 0f)
        {
            if (FrameSequence.ClosePlates(now - _closeStart, OpenLength, CloseLength) is PlatePose closing)
            {
                Open(closing);
                PlateSounds(closing);
                return;
            }
            _closeStart = -1f;
        }
        Open(default);
    }

    /// <summary>
    /// Flames come every .16 / max(.25, fire) s: fire 1 gives .16 s, fire .1 gives .64 s; smoke
    /// every .14 s while WreckSmoking holds.
    /// </summary>
    private void WreckFx(float now, float age)
    {
        float life = FrameRules.WreckSeconds;
        float fire = FrameEffectsPlan.WreckFire(age, life);
        bool flame = fire > .02f && now >= _nextWreckFlame;
        if (flame) _nextWreckFlame = now + .16f / Math.Max(.25f, fire);
        bool smoke = FrameEffectsPlan.WreckSmoking(age, life) && now >= _nextWreckSmoke;
        if (smoke) _nextWreckSmoke = now + .14f;
        if (flame || smoke) FrameFx.Wreck(_wreckKey, _transform.position, flame, smoke);
    }

    /// <summary>
    /// Heat puffs appear only when overheating starts, .15 m above pose bones 7 and 4.
    /// </summary>
    internal void Overheat(bool overheated)
    {
        bool started = overheated && !_overheated;
        _overheated = overheated;
        if (!started || _pose == null) return;
        FrameFx.Heat(_pose.Bone(7).position + Vec.Up * .15f);
        FrameFx.Heat(_pose.Bone(4).position + Vec.Up * .15f);
    }

    /// <summary>
    /// The wreck light follows the fire; the siege lamp shows for remote piloted mechs, above and
    /// right of the chest. Each state gives the other strength 0, releasing it.
    /// </summary>
    private void TickFxLight(FrameRecord r, float now)
    {
        float wreck = 0f;
        float lamp = 0f;
        Vector3 at = default;
        if (r.State == FrameState.Destroyed)
        {
            wreck = FrameEffectsPlan.WreckFire(now - _stateStart, FrameRules.WreckSeconds);
            at = _transform.position + Vec.Up * 1.4f;
        }
        else if (r.Sieged && r.State == FrameState.Piloted && !_pilotLocal)
        {
            Transform space = _transform;
            lamp = 1f;
            at = (_chest != null ? _chest.position : space.position + Vec.Up * 1.6f) + space.up * .5f + space.right * .4f;
        }
        Drive(ref _wreckLight, wreck, at, in WreckLight, now);
        Drive(ref _lampLight, lamp, at, in LampLight, now);
    }

    /// <summary>
    /// The light is held while strength times intensity exceeds .01, and released otherwise.
    /// </summary>
    private static void Drive(ref int handle, float strength, Vector3 at, in ForgeVisual.PointLightSpec spec, float now)
    {
        if (strength * spec.Intensity > .01f)
        {
            ForgeVisual.PointLights.Hold(ref handle, at, in spec, now, strength);
            return;
        }
        ForgeVisual.PointLights.Release(ref handle);
    }

    private void DestroyFx()
    {
        ForgeVisual.PointLights.Release(ref _wreckLight);
        ForgeVisual.PointLights.Release(ref _lampLight);
    }

    // The emissive strips follow the look, easing from the previous one.
    private void TickGlow(FrameRecord r, float now)
    {
        if (!_glowReady) PrepareGlow();
        GlowLook look = FrameGlow.Look(r, _pilotLocal && _overheated);
        if (look != _glowLook)
        {
            _glowFrom = _glowLook == (GlowLook)255 ? look : _glowLook;
            _glowLook = look;
            _glowSince = now;
            _glowMoving = true;
        }
        if (!_glowMoving) return;
        float since = now - _glowSince;
        _glowMoving = FrameGlow.Moving(look, _glowFrom, since);
        (float red, float green, float blue) = FrameGlow.Colour(r.Spec.Light, look, _glowFrom,
            _glowMoving ? since : float.MaxValue, now);
        GlowColour = new Color(red, green, blue, 1f);
        foreach (var handle in _glows) handle.Set(GlowColour);
        if (_pilotLocal) LocalPilot.Glow(_unit, GlowColour);
    }

    /// <summary>
    /// Gathers an emissive handle from every live renderer; with none the strips stay dark.
    /// </summary>
    private void PrepareGlow()
    {
        _glowReady = true;
        foreach (SkinnedMeshRenderer r in _renderers)
        {
            if (r == null || r.WasCollected) continue;
            ForgeVisual.GlowHandle handle = ForgeVisual.Glow.For(r, ForgeVisual.GlowMode.Emissive);
            if (handle != null) _glows.Add(handle);
        }
        // No lit material at all: the strips stay dark.
        if (_glows.Count == 0)
            Plugin.Logger.ErrorOnce("Exosuit model " + _unit.Record.Spec.Model
                + " has no lit material; its light strips stay dark.");
    }

    private void DestroyGlow()
    {
        foreach (var handle in _glows) handle.Dispose();
        _glows.Clear();
    }

    private string PoseLabel => _unit.Record.Spec.Model;

    /// <summary>
    /// A pose copy exists only when the model has a pose target and the agent an animator body; the
    /// held gun starts matching the suit's shadowing.
    /// </summary>
    private void BindPose(PlayerAgent agent)
    {
        _copy = _pose != null && agent.AnimatorBody != null
            ? ForgeVisual.Models.CopyPose(agent.AnimatorBody, _pose, PoseLabel) : null;
        _copy?.Held?.ShadowOnly(_ownHidden);
        _syncIK = agent.SyncIK != null ? agent.SyncIK.Pointer : System.IntPtr.Zero;
        PoseAfterIK.Ensure();
    }

    /// <summary>
    /// A failed copy unposes the suit; a leaned pose re-places the held gun after the bones move.
    /// </summary>
    private void PoseFromPilot(float now)
    {
        if (_copy == null || _pose == null) return;
        if (!_copy.Apply()) { Unpose(); return; }
        _posed = true;
        if (ChargeLean(now)) _copy.PlaceHeld();
    }

    // The lean into a charge, and the brief jolt of a bash.
    private bool ChargeLean(float now)
    {
        FrameRecord r = _unit.Record;
        bool charging = r.State == FrameState.Piloted && r.Boosting(now);
        _lean = Mathf.MoveTowards(_lean, charging ? 1f : 0f,
            Time.deltaTime / (charging ? LeanIn : LeanOut));
        float bump = now - _bumpAt;
        float hit = bump >= 0 && bump < BumpSeconds ? Mathf.Sin(bump / BumpSeconds * Mathf.PI) : 0f;
        if (_lean <= 0 && hit <= 0) return false;
        Transform spine = _pose.Bone(SpineLink), chest = _pose.Bone(ChestLink);
        if (spine == null || chest == null) return false;
        Vector3 side = _transform.right;
        spine.rotation = Quaternion.AngleAxis(LeanSpine * _lean, side) * spine.rotation;
        chest.rotation = Quaternion.AngleAxis(LeanChest * _lean + BumpPitch * hit, side)
            * Quaternion.AngleAxis(-BumpTurn * hit, _transform.up) * chest.rotation;
        return true;
    }

    /// <summary>
    /// Starts far in the past so no bump shows at first.
    /// </summary>
    private float _bumpAt = -99f;
    internal void Bash(Vector3 point, Vector3 forward, float now)
    {
        _bumpAt = now;
        FrameFx.Bash(point, forward, SuitGlow);
    }

    /// <summary>
    /// Hides the held gun each call; puts the pose target to rest only if it was posed.
    /// </summary>
    private void Unpose()
    {
        _wornFrame = -1;
        _copy?.Held?.Hide();
        if (!_posed) return;
        _posed = false;
        _pose?.Rest();
    }

    private void UnbindPose()
    {
        _copy?.Release();
        _copy = null;
        _syncIK = System.IntPtr.Zero;
    }

    // The muzzle on the held gun, where one is mirrored.
    private bool HeldMuzzle(out Vector3 muzzle)
    {
        muzzle = default;
        return _copy?.Held is {} held && held.TryMuzzle(ref muzzle);
    }

    private static readonly Color LampColour = new(1f, .85f, .6f, .85f);
    /// <summary>
    /// Shared by every visual; keyed as in the constructor, holding open events, close events and
    /// the close clip's shut time.
    /// </summary>
    private static readonly Dictionary<string, (PlateEvent[] Opening, PlateEvent[] Closing, float Shut)> PlateTables
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Built once with zero noise radius for Land.
    /// </summary>
    private static readonly OrdnanceImpact StandingImpact = LandImpactOf(0f);
    private static readonly ForgeVisual.PointLightSpec WreckLight = new(new Color(1f, .52f, .2f), 5.5f, 1.1f, 0f, .25f);
    private static readonly ForgeVisual.PointLightSpec LampLight = new(new Color(1f, .12f, .08f), 2.5f, 1.1f, 0f, 0f);
}
