/*
 * Builds a drop pod model high above its landing point from the payload's appearance, or the
 * default one, and finds its door hinges and bay anchors by part path. Each Tick moves it through
 * the shared fall and impact, an unlatch cue, the door opening and, once Emptied has been called,
 * a linger and then a sink out of sight. Tick returns false when the sink ends, so the owning list
 * retires it and Finished raises OnLeft. While Quiet, which is the replayed state until caught up,
 * cues, effects and handler events are all skipped.
 */
using System;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>The drop pod: falls to its landing point, opens its doors on
/// their own hinges, and sinks away once its contents are gone.</summary>
internal sealed class DropPod : Delivery
{
    /// <summary>How far past its own height the pod sinks when it leaves.</summary>
    private const float LeaveMargin = 0.3f;
    private readonly OrdnancePodAppearance _appearance;
    private readonly Delivery.Hinge[] _doors = Array.Empty<Delivery.Hinge>();
    private readonly Transform[] _hinges = Array.Empty<Transform>();
    private readonly Transform[] _weaponAnchors = Array.Empty<Transform>();
    /// <summary>
    /// Always four slots. Slots past the appearance's pickup bay count stay null, and Anchor then
    /// returns null for them.
    /// </summary>
    private readonly Transform[] _anchors = new Transform[4];
    private readonly Vector3 _size;
    private bool _impacted;
    private bool _opened;
    private bool _unlatched;
    private bool _leaving;
    /// <summary>
    /// A negative value means not emptied yet. Emptied sets it only once.
    /// </summary>
    private float _emptiedAt = -1f;

    internal OrdnancePod Handle { get; }
    internal uint DefinitionKey { get; }

    internal int WeaponBayCount => _appearance?.WeaponBayCount ?? 0;

    /// <summary>True once its doors have started opening.</summary>
    internal bool IsOpen => _opened;

    /// <summary>True once the pod has touched down at its landing point.</summary>
    internal bool HasLanded => _impacted;

    /// <summary>The anchor of one pickup bay; null once the pod is gone.</summary>
    internal Transform Anchor(int index)
        => index < 0 || index >= _anchors.Length || Root == null ? null : _anchors[index];

    /// <summary>The anchor of the first weapon bay.</summary>
    internal Transform WeaponAnchor => WeaponAnchorAt(0);

    internal Transform WeaponAnchorAt(int index)
        => Root == null || index < 0 || index >= _weaponAnchors.Length ? null : _weaponAnchors[index];

    internal OrdnancePodBay? Bay(int index, bool weapon)
    {
        // Root is null whenever the constructor stopped early without an appearance, so this check
        // also keeps _appearance from being read as null below.
        if (Root == null || index < 0) return null;
        var sockets = weapon ? _appearance.WeaponBays : _appearance.PickupBays;
        if (index >= sockets.Length) return null;
        var socket = sockets[index];
        var anchor = weapon ? _weaponAnchors[index] : _anchors[index];
        // The bay's rotation combines the anchor's world rotation with the socket's own offset.
        return new OrdnancePodBay(
            anchor.position,
            anchor.rotation * socket.Rotation,
            socket.Size,
            anchor);
    }

    internal DropPod(ulong thrower, uint throwId, Vector3 landing, float yaw,
                     float elapsed, bool replayed, OrdnanceDefinition definition)
        : base(thrower, throwId, landing, yaw, elapsed, replayed)
    {
        // The handle exists even if no model is built. In that case Root stays null and
        // Deliveries.Add refuses the pod.
        Handle = new OrdnancePod(this);
        DefinitionKey = definition.Key;
        OrdnanceAssets.Load();
        var appearance = OrdnanceApi.TryGetPayload(definition.PayloadType, out var payload)
            ? payload.GetPodAppearance(definition)
            : null;
        // If neither the payload nor the default supplies an appearance, the constructor returns
        // here with Root null.
        _appearance = appearance ?? OrdnanceAssets.PodAppearance;
        if (_appearance is null) return;
        _doors = new Delivery.Hinge[_appearance.Doors.Length];
        _hinges = new Transform[_doors.Length];
        _weaponAnchors = new Transform[_appearance.WeaponBays.Length];
        var model = _appearance.Model;
        var rotation = DeliveryTiming.PodRotation(yaw);
        // The spawn height matches where Fall places the pod at t = 0, so the first Tick causes no
        // jump.
        Root = model.Spawn(landing + ForgeCore.Vec.Up * (DeliveryTiming.FallHeight + DeliveryTiming.SinkDepth),
                           rotation)
               ?? throw new InvalidOperationException("The drop pod model could not be spawned (ForgeVisual has logged why).");
        Root.name = "ForgeOrdnance.DropPod";
        // The world bounds size drives the effect scale, the open effect's height and the depth of
        // the final sink.
        _size = ForgeVisual.Models.WorldBounds(Root).size;
        FxSize = _size;
        for (int i = 0; i < _doors.Length; i++)
        {
            var door = _appearance.Doors[i];
            _doors[i] = new Delivery.Hinge(Delivery.Child(Root, door.Path), door.Axis, door.Degrees);
            _hinges[i] = _doors[i].Part;
        }
        for (int i = 0; i < _appearance.PickupBays.Length; i++)
            _anchors[i] = Delivery.Child(Root, _appearance.PickupBays[i].Path);
        for (int i = 0; i < _weaponAnchors.Length; i++)
            _weaponAnchors[i] = Delivery.Child(Root, _appearance.WeaponBays[i].Path);

        // Pods whose payload type is not "Item" have their shelf parts hidden.
        if (definition.PayloadType != "Item")
            foreach (var shelf in OrdnanceAssets.ShelfPrefabs)
                Root.transform.Find(shelf)?.gameObject.SetActive(false);

        if (!Quiet)
            OrdnanceCues.Attach("drop.incoming", Root, AudioDimension,
                                DeliveryTiming.IncomingStart);
    }

    /// <summary>Starts this pod's departure clock once; a catch-up row passes
    /// how long ago the host emptied it.</summary>
    internal void Emptied(float secondsAgo = 0f)
    {
        // Example: with secondsAgo = 4, the linger starts 4 s in, leaving 11 s before the pod
        // departs.
        if (_emptiedAt < 0f) _emptiedAt = UnityEngine.Time.time - secondsAgo;
    }

    /// <summary>Elapsed time since this pod was emptied, or a negative value
    /// while its contents are still out.</summary>
    internal float SinceEmptied(float now) => _emptiedAt >= 0f ? now - _emptiedAt : -1f;

    private static readonly OrdnanceImpact Impact = new()
    {
        Parts = OrdnanceImpactParts.Thud | OrdnanceImpactParts.Shake,
        Strength = 0.35f,
    };

    internal override bool Tick(float now)
    {
        float t = now - Start;
        if (!Fall(t, ref _impacted, Impact)) return true;
        // Example: open = t - 1.1 - 3.4, so the unlatch fires at t = 3.3 and the doors begin
        // opening at t = 4.5.
        float open = t - DeliveryTiming.FallSeconds - DeliveryTiming.PodOpenAfterImpact;
        if (!_unlatched && open >= -DeliveryTiming.UnlatchLead)
        {
            _unlatched = true;
            if (!Quiet) OrdnanceCues.World(OrdnanceSound.DropUnlatch, Root, AudioDimension);
        }
        if (open >= 0f)
        {
            if (!_opened)
            {
                _opened = true;
                if (!Quiet)
                {
                    OrdnanceCues.Attach("drop.open", Root, AudioDimension, 0f);
                    OrdnanceFx.PodOpened(Landing + ForgeCore.Vec.Up * (_size.y * 0.4f), _hinges, _size);
                }
                Raise(Handle.OnOpened, "pod opened");
            }
            // EaseOut clamps its input, so after DoorSeconds the doors hold at full angle while
            // being reapplied every tick.
            float progress = Delivery.EaseOut(open / DeliveryTiming.DoorSeconds);
            foreach (var hinge in _doors)
                hinge.Set(progress);
        }
        // Until the pod is emptied, it stays open for as long as it exists.
        if (_emptiedAt < 0f) return true;

        // Example: emptied at 10 and now 26 gives leaving = 1, which is within the 2.5 s leave.
        float leaving = now - _emptiedAt - DeliveryTiming.PodLingerAfterEmpty;
        if (leaving < 0f) return true;
        if (!_leaving)
        {
            _leaving = true;
            if (!Quiet)
            {
                OrdnanceCues.World(OrdnanceSound.DropLeave, Root, AudioDimension);
                OrdnanceFx.PodLeaving(Landing, _size);
            }
        }
        // Returning false makes Deliveries call Finished, then Destroy, and on the host remove the
        // pod's row.
        if (leaving >= DeliveryTiming.LeaveSeconds) return false;
        // Example: at leaving = 1.25, EaseIn(0.5) = 0.25, so the pod has sunk a quarter of its
        // height plus the margin.
        Root.transform.position = Landing - ForgeCore.Vec.Up
            * ((_size.y + LeaveMargin) * Delivery.EaseIn(leaving / DeliveryTiming.LeaveSeconds));
        return true;
    }

    /// <summary>Dust and debris at the moment of impact.</summary>
    protected override void Landed()
    {
        if (!Quiet)
        {
            OrdnanceFx.PodLanded(Landing, _size);
            OrdnanceCues.World(OrdnanceSound.DropDebris, Root, AudioDimension);
        }
        // Raise does nothing while Quiet, so a replayed pod that lands during its catch-up fires
        // no OnLanded.
        Raise(Handle.OnLanded, "pod landed");
    }

    internal override void Finished()
        => Raise(Handle.OnLeft, "pod left");
}
