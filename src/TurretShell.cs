using System;
using System.Collections.Generic;
using Gear;
using UnityEngine;
using ForgeCore;
using ForgeVisual;

namespace ForgeOrdnance;

/// <summary>A turret delivery's shell. It drops onto the landing point, throws its lids off, raises
/// the turret head out of the hull and turns it to the arrival's heading. When its time is up or it
/// is recalled, the head is stowed and the shell sinks back into the ground.</summary>
internal sealed class TurretShell : Delivery
{
    /// <summary>Seconds after the throw when the lids are blown off.</summary>
    private readonly float _lidAt;

    /// <summary>Seconds after the throw when the head starts to rise.</summary>
    private readonly float _riseAt;
    /// <summary>
    /// Absolute stow time in seconds after the throw; infinite when the look has no lifetime, and a
    /// recall can only bring it earlier.
    /// </summary>
    private float _stowAt;

    /// <summary>
    /// Seconds after the head is fully up during which it stays shown while the turret's own look
    /// has not appeared yet.
    /// </summary>
    private const float HandoverGrace = 2.5f;
    /// <summary>
    /// How far the gun overshoots while settling; the sine term is zero at level 0 and 1, so only
    /// the middle of the motion bulges.
    /// </summary>
    private const float GunSettle = 0.6f;
    private const float PlainSeconds = 8f;

    private static readonly string[] LidNames = { "lid_a", "lid_b" };
    private static readonly Vector3 LidDust = new(0.7f, 0.5f, 0.7f);

    private static readonly OrdnanceShellAppearance Plain =
        new(new BurrowSpec { RiseHeight = 0.1f, RiseSeconds = 0f }, PlainSeconds);

    // The rim rests this far above the ground; when leaving, the shell sinks this much further.
    private const float RimAboveGround = 0.01f;
    /// <summary>
    /// Extra sink below the resting point when leaving, eased in over LeaveSeconds.
    /// </summary>
    private const float LeaveDepth = 0.1f;

    private static OrdnanceImpact Impact { get; } = new()
    {
        Parts = OrdnanceImpactParts.Thud | OrdnanceImpactParts.Shake,
        Strength = 0.3f,
    };

    private readonly OrdnanceShellAppearance _look;
    private readonly BurrowSpec _burrow;
    private readonly Vector3 _rest;
    private readonly float _depth;
    private readonly float _toTop;

    /// <summary>When the shell was recalled, -1 until then.</summary>
    private float _recalledAt = -1f;

    private GameObject? _head;
    private Transform? _gun;
    /// <summary>
    /// The gun's rotation when level, and its pitch about _right, both taken by Face and shifted by
    /// BeginStow.
    /// </summary>
    private Quaternion _gunLevel;
    private Vector3 _right;
    private float _gunUp;
    private bool _impacted;
    private bool _opened;
    private bool _online;
    private bool _stowing;
    private bool _stowShown;
    private bool _lidsThrown;
    private bool _lidsGone;
    private Thrown[] _thrown = Array.Empty<Thrown>();
    private readonly List<Transform> _lids = new();

    internal OrdnanceShell Handle { get; }

    /// <summary>The key of the definition this shell was made from.</summary>
    internal uint DefinitionKey { get; }

    internal bool IsOpen => _opened;
    internal bool HasLanded => _impacted;
    internal GameObject? HeadObject => _head;

    /// <summary>How far the barrel has been wound out so far, 1 once it is fully up.</summary>
    internal float Rise { get; private set; }

    internal TurretShell(
        ulong thrower, uint throwId, Vector3 landing, float yaw, float elapsed, bool replayed,
        OrdnanceDefinition definition)
        : base(thrower, throwId, landing, yaw, elapsed, replayed)
    {
        Handle = new OrdnanceShell(this);
        DefinitionKey = definition.Key;
        OrdnanceAssets.Load();

        // The payload kind may bring its own look; without one the plain shell is used.
        var look = OrdnanceApi.TryGetPayload(definition.PayloadType, out var payload)
            ? payload.GetShellAppearance(definition)
            : null;
        _look = look ?? Plain;
        _burrow = _look.Burrow;

        _lidAt = DeliveryTiming.LidDelay(_burrow);
        _riseAt = DeliveryTiming.HeadRiseDelay(_burrow);
        // Stow time counts from the throw: rise delay, then the head's rise, then the look's
        // lifetime; for example 1.5 + 0.8 + 30 gives 32.3 seconds.
        _stowAt = _look.Lifetime > 0f
            ? _riseAt + _burrow.HeadSeconds + _look.Lifetime
            : float.PositiveInfinity;

        var model = OrdnanceAssets.Shell;
        if (model == null) return;
        // Spawned high above the landing point; Fall moves it down to _rest.
        Root = model.Spawn(landing + Vec.Up * 40f, Quaternion.Euler(0f, yaw, 0f))
               ?? throw new InvalidOperationException(
                   "The turret shell model could not be spawned (ForgeVisual has logged why).");
        Root.name = "ForgeOrdnance.TurretShell";
        Root.transform.localScale = Vector3.one * _burrow.BaseScale;
        var bounds = Models.WorldBounds(Root);
        FxSize = bounds.size;

        // The rim rests just above the ground: remember how far the top and the bottom are from
        // the model's root.
        var anchor = Root.transform.position.y;
        var bottom = anchor - bounds.min.y;
        var body = Root.transform.Find("body");
        var rim = body != null ? body.GetComponent<Renderer>() : null;
        // The rim is the "body" part's top when it has a renderer, otherwise the top of the whole
        // model.
        var top = rim != null ? rim.bounds.max.y : bounds.max.y;
        _toTop = top - anchor;
        // Fall depth is at least RimAboveGround, so a model with no height still has a positive
        // depth.
        _depth = Math.Max(RimAboveGround, bottom + _toTop);
        // The root is placed so that the rim sits RimAboveGround above the landing point.
        _rest = landing + Vec.Up * (RimAboveGround - _toTop);

        // The lids are found by name on the spawned model.
        foreach (var lid in LidNames)
        {
            var part = Root.transform.Find(lid);
            if (part != null)
                _lids.Add(part);
        }

        // The head stays hidden in the hull until the lids are off.
        if (_look.Head != null)
        {
            // A head that cannot spawn throws instead of leaving a turret with no head.
            _head = _look.Head.Spawn(landing + Vec.Up * 40f, Vec.Identity) ??
                    throw new InvalidOperationException(
                        $"The upper part model {_look.Head.Name} could not be spawned (its bundle is not loaded).");
            _head.name = "ForgeOrdnance.ShellHead";
            _head.transform.localScale = Vector3.one * _look.HeadScale;
            _gun = _look.Gun != null
                ? _head.transform.Find(_look.Gun) ??
                  throw new InvalidOperationException(
                      $"The upper part model has no gun part '{_look.Gun}'.")
                : null;

            // Already pointing along the arrival's heading.
            Face(Quaternion.Euler(0f, yaw, 0f) * Vec.Forward);
            _head.SetActive(false);
        }

        if (!Quiet)
            OrdnanceCues.Attach("drop.incoming", Root, AudioDimension, 0.66999996f);
    }

    protected override void Landed()
    {
        if (!Quiet)
        {
            var unfold = OrdnanceFxSlots.ShellUnfold;
            if (unfold != null)
                Fx.Play(unfold, Landing, Vec.Up, OrdnanceFx.ScaleOf(FxSize), Color.white);
        }
        Raise(Handle.OnLanded, "shell landed");
    }

    internal override void Finished() => Raise(Handle.OnLeft, "shell left");

    /// <summary>Seconds since the shell was recalled, or -1 when it never was.</summary>
    internal float SinceRecalled(float now) => _recalledAt < 0f ? -1f : now - _recalledAt;

    /// <summary>Stows the turret early, as if the recall happened <paramref name="secondsAgo"/>
    /// seconds ago; only the first call counts.</summary>
    internal void Recall(float secondsAgo = 0f)
    {
        // Only the first recall counts; _recalledAt stays -1 until then.
        if (_recalledAt >= 0f) return;
        _recalledAt = Time.time - secondsAgo;
        // Never moves the stow later; a recall during the fall makes the stow time earlier than
        // the rise.
        _stowAt = Math.Min(_stowAt, _recalledAt - Start);
        // Before opening, PoseHead starts the stow once the head has risen.
        if (_opened) BeginStow();
    }

    internal override void Destroy()
    {
        foreach (var lid in _lids)
        {
            // Lids were unparented in FlyLids, so destroying Root does not take them with it.
            if (lid != null && !lid.WasCollected)
                UnityEngine.Object.Destroy(lid.gameObject);
        }
        _lids.Clear();
        if (_head != null && !_head.WasCollected) UnityEngine.Object.Destroy(_head);
        _head = null;
        base.Destroy();
    }

    internal override bool Tick(float now)
    {
        var elapsed = now - Start;
        var fell = Fall(elapsed, ref _impacted, Impact, _rest, _depth, _burrow.BurrowSeconds);
        // Seconds relative to the start of the rise; negative until then.
        var sinceRise = elapsed - _riseAt;

        // The burrow timeline gives the head's lift and gun level before and after the stow.
        var stowAt = _stowAt - _riseAt;
        // Before touchdown the pose is default, so Rise stays 0.
        var pose = fell ? BurrowTimeline.Pose(_burrow, sinceRise, stowAt) : default;
        Rise = pose.Lift;

        if (fell)
        {
            if (elapsed >= _lidAt)
                FlyLids(elapsed - _lidAt);

            if (sinceRise >= 0f && !_opened)
            {
                _opened = true;
                if (!Quiet)
                {
                    var rise = OrdnanceFxSlots.TurretRise;
                    if (rise != null)
                        Fx.Play(rise, Landing, Vec.Up, OrdnanceFx.ScaleOf(FxSize), Color.white);
                    OrdnanceTurrets.RaiseDeployed(_look.LookId, Root.transform);
                }
                Raise(Handle.OnOpened, "shell opened");
            }

            // Online once the head is fully up.
            if (!_online && sinceRise >= _burrow.HeadSeconds)
            {
                _online = true;
                if (!Quiet) OrdnanceFx.SentryOnline(Landing + Vec.Up * 0.3f);
            }
        }

        // After the stow the shell sinks away and is done.
        var leave = sinceRise - stowAt - _burrow.HeadSeconds;
        if (fell && leave >= 0f)
        {
            // Returning false ends the shell once the sink has finished.
            if (leave >= _burrow.LeaveSeconds) return false;
            Root.transform.position = _rest - Vec.Up * (LeaveDepth * EaseIn(leave / _burrow.LeaveSeconds));
        }

        // An optional dip of the head, only once it is fully up and before the stow.
        var dive = _look.Dive != null && fell && sinceRise >= _burrow.HeadSeconds && sinceRise < stowAt
            ? Mathf.Clamp01(_look.Dive(sinceRise - _burrow.HeadSeconds))
            : 0f;

        if (_head != null)
            PoseHead(fell && elapsed >= _lidAt && leave < 0f, sinceRise, stowAt, pose, dive);

        return true;
    }

    /// <summary>Seconds since the lids were blown off: they fly on their arcs, then are hidden once
    /// they have landed and rested.</summary>
    private void FlyLids(float seconds)
    {
        // Runs until every lid has rested once; with no lids found there is nothing to throw.
        if (_lids.Count == 0 || _lidsGone) return;
        if (!_lidsThrown)
        {
            _lidsThrown = true;
            _thrown = new Thrown[_lids.Count];
            var sideways = Quaternion.Euler(0f, Yaw, 0f) * Vector3.right;
            var center = Root!.transform.position;
            for (var i = 0; i < _lids.Count; i++)
            {
                var lid = _lids[i];
                var position = lid.position;
                var outward = Vector3.ProjectOnPlane(position - center, Vec.Up);
                // A lid right above the centre has no outward direction, so lids alternate to
                // either side of the heading.
                if (outward.sqrMagnitude < 0.0001f) outward = i % 2 == 0 ? sideways : -sideways;
                outward.Normalize();
                _thrown[i] = new Thrown(
                    position,
                    lid.rotation,
                    outward * _burrow.LidSpeed + Vec.Up * _burrow.LidLift,
                    Vector3.Cross(Vec.Up, outward),
                    _burrow.LidSpin,
                    position.y,
                    9.81f);
                // Unparented, keeping its world pose, so its arc does not follow the shell as it
                // sinks.
                lid.SetParent(null, true);
            }
            if (!Quiet)
            {
                OrdnanceCues.World(OrdnanceSound.LidBlast, Root!, AudioDimension);
                PodImpactEffects.Play(Landing, LidDust);
            }
        }

        var alive = false;
        var lidPosition = default(Vector3);
        var lidRotation = default(Quaternion);
        for (var i = 0; i < _lids.Count; i++)
        {
            // Each lid stays posed through its flight and then its rest time.
            if (seconds <= _thrown[i].FlightSeconds + _burrow.LidRestSeconds)
            {
                alive = true;
                _thrown[i].Pose(seconds, ref lidPosition, ref lidRotation);
                _lids[i].SetPositionAndRotation(lidPosition, lidRotation);
            }
        }
        if (alive) return;

        _lidsGone = true;
        // Lids are hidden, not destroyed; Destroy removes them later.
        foreach (var lid in _lids) lid.gameObject.SetActive(false);
    }

    /// <summary>Places the head above the hull by the timeline's lift and dip, and tilts the gun
    /// by its level; starts the stow once its time has come.</summary>
    private void PoseHead(bool open, float sinceRise, float stowAt, BurrowPose pose, float dive)
    {
        if (open && sinceRise >= stowAt)
            BeginStow();

        // Shown while it rises, then only until the turret's own look takes over, and after the
        // stow only when the stow keeps it.
        var show = open && (_gun == null ||
            sinceRise < _burrow.HeadSeconds ||
            (sinceRise < stowAt
                ? sinceRise < _burrow.HeadSeconds + HandoverGrace &&
                  !TurretLooks.HasLookOf(Thrower, ThrowId)
                : _stowShown));
        if (_head!.activeSelf != show) _head.SetActive(show);
        if (!show) return;

        _head.transform.position = Root!.transform.position
                                   + Vec.Up * (_toTop -
                                               _burrow.RiseHeight * Mathf.Clamp01(1f - pose.Lift + dive));
        var level = sinceRise < stowAt
            ? pose.Level + GunSettle * Mathf.Sin(Mathf.PI * pose.Level) * pose.Level * pose.Level
            : pose.Level;
        if (_gun != null)
            _gun.rotation = Quaternion.AngleAxis(_gunUp * (1f - level), _right) * _gunLevel;
    }

    /// <summary>Starts stowing the head once: takes the turret's last facing back from its look,
    /// if it had one, so the head is pulled in from there.</summary>
    private void BeginStow()
    {
        // Starts only once, and only for a head that has a gun.
        if (_gun == null || _head == null || _stowing) return;
        _stowing = true;

        // The head stays visible while stowing when the look was retired here, when quiet, or
        // when recalled.
        var retired = TurretLooks.Retire(Thrower, ThrowId, out var facing, out var pitch);

        _stowShown = retired || Quiet || _recalledAt >= 0f;
        if (!retired) return;

        // Faced where the turret last pointed, with the gun already turned by its last pitch.
        Face(facing);
        _gunLevel = Quaternion.AngleAxis(pitch, _right) * _gunLevel;
        // The gun already stands `pitch` degrees along its pitch, so that much less is left to turn
        // up.
        _gunUp -= pitch;
    }

    /// <summary>Turns the head to face <paramref name="facing"/> and snapshots the gun's level
    /// rotation and its pitch about the sideways axis.</summary>
    private void Face(Vector3 facing)
    {
        _head!.transform.rotation =
            Quaternion.LookRotation(facing, Vec.Up) * _look.HeadFront;
        if (_gun == null) return;
        _right = Vector3.Cross(Vec.Up, facing).normalized;
        // Angle from the facing to straight up, about the sideways axis; about 90 for a flat
        // facing.
        _gunUp = Vector3.SignedAngle(facing, Vec.Up, _right);
        _gunLevel = _gun.rotation;
    }
}
