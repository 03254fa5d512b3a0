using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;
using UnityEngine;
using Node = AIGraph.AIG_CourseNode;
using Object = UnityEngine.Object;

namespace ForgeOrdnance;

/// <summary>
/// A call in flight on the host: the beacon on the ground and the countdown
/// everyone watching has, and the system that does what it asks when the
/// countdown runs out.
/// </summary>
internal sealed class OrdnanceBeacon
{
    private const float MarkRadius = 1.1f;
    /// <summary>
    /// The marker reaches a little past its radius: 1.32 against 1.1.
    /// </summary>
    private const float MarkReach = 1.32f;
    private const int TickSeconds = 3;
    private const float PillarReach = 20f;

    private readonly GameObject _object;
    private ForgeAudio.AudioSustain? _waitingSound;
    private ForgeVisual.GroundMarker? _mark;
    private readonly bool _fresh;
    private readonly Color _colour;
    private readonly Color _hot;
    private readonly float _born;
    private readonly float _total;
    private ForgeUI.NavMarkerHandle? _marker;
    private readonly OrdnanceDefinition _definition;
    private readonly int _pillarKey = ForgeVisual.Fx.NewKey();
    /// <summary>
    /// Starts above any second so the first second in range ticks; each tick only fires for a lower
    /// second than the last.
    /// </summary>
    private int _tickedSecond = int.MaxValue;

    /// <summary>
    /// The top of the column over the beacon: the roof when one is within
    /// reach, the full reach otherwise. Sampled once.
    /// </summary>
    private Vector3 _pillarTop;

    /// <summary>Whether the top just found is a roof.</summary>
    private bool _pillarCeiling;

    /// <param name="delay">
    /// How many seconds of hanging are still owed. The described delay on a
    /// fresh call; after a host migration the remainder.
    /// </param>
    internal OrdnanceBeacon(ulong thrower, uint throwId, OrdnanceDefinition definition,
        Vector3 position, float delay)
    {
        Thrower = thrower;
        ThrowId = throwId;
        _definition = definition;
        Position = position;
        // Arrival counts from now with the owed delay, so a resumed call keeps its remaining time.
        ArriveAt = Time.time + delay;

        _born = Time.time;
        // Full length of the described delay, floored at 0.1 so the countdown fraction never
        // divides by zero.
        _total = Math.Max(0.1f, (float)definition.CallInDelay);

        // The definition's colour, and a hotter one washed toward white.
        _colour = Colours.FromRgb(definition.BeamRgb);
        _hot = Color.Lerp(_colour, Color.white, 0.65f);

        _object = new GameObject("ForgeOrdnance.Beacon");
        _object.transform.position = position;

        // A call is fresh only when the owed delay equals the described one exactly; any remainder
        // after a migration differs.
        _fresh = delay == (float)definition.CallInDelay;
        try
        {
            Build(definition, position);
        }
        catch
        {
            // Whatever Build created so far is torn down before the error goes on, so no
            // half-built beacon stays in the scene.
            Destroy();
            throw;
        }
    }

    private void Build(OrdnanceDefinition definition, Vector3 position)
    {
        if (_fresh)
        {
            // Landing cues only on a fresh call, not on a resumed one.
            OrdnanceCues.Attach("beacon.activate", _object);
            OrdnanceCues.World(OrdnanceSound.BeaconLand, _object);
            OrdnanceFx.BeaconImpact(position, _hot);
        }

        // Whether a roof is within reach straight up; decided once, here.
        float lift = ForgeCore.Level.LiftUnderRoof(position, PillarReach, 1f);
        // Lift equals the full reach when no roof was found.
        _pillarCeiling = lift < PillarReach;
        _pillarTop = position + Vec.Up * lift;

        // The waiting loop plays on the beacon's own object.
        _waitingSound = PartSounds.Carrier?.Sustain("beacon.loop", _object);

        _mark = ForgeVisual.GroundMarker.Place(position, MarkRadius, _colour,
            ForgeVisual.GroundMarkerStyle.DoubleRingPulse, MarkReach);
        Show(Time.time);

        // Arrival time is handed over once; the marker counts down on its own and is only
        // refreshed.
        _marker = ForgeUI.UIKit.Mod("EvtaNix.ForgeOrdnance").AddCountdownMarker(position,
            ForgeUI.UIText.Plain(Name), ArriveAt, _colour);
    }

    /// <summary>
    /// Updates the column and the ground mark for how far the countdown has run.
    /// </summary>
    private void Show(float now)
    {
        BeaconFrame frame = BeaconShow.At(now - _born, Remaining(now), _total);

        // The column is redrawn in place; its top was sampled once.
        if (OrdnanceFxSlots.Pillar is { } pillar)
        {
            ForgeVisual.Fx.Line(pillar, _pillarKey, Position, _pillarTop, _pillarCeiling, _colour);
        }

        if (_mark != null)
        {
            _mark.Hot = Color.Lerp(_colour, Color.Lerp(_hot, Color.white, frame.HotToWhite), 0.5f);
            _mark.Opacity = frame.MarkOpacity;
            _mark.Urgency = frame.Urgency;
            _mark.Remaining = frame.MarkRemaining;
            _mark.PingRate = frame.PingRate;
        }
    }

    /// <summary>
    /// Called periodically: the last seconds get a tick so the countdown is
    /// audible, and the map marker is refreshed.
    /// </summary>
    internal void Tick(float now)
    {
        if (_object == null || _object.WasCollected)
        {
            return;
        }

        float remaining = Remaining(now);
        // Ceiling makes 2.3 seconds left read as second 3, so ticks fall on 3, 2 and 1 and none at
        // zero.
        int second = (int)Math.Ceiling(remaining);
        if (second >= 1 && second <= TickSeconds && second < _tickedSecond)
        {
            _tickedSecond = second;
            _mark?.Blink();
            OrdnanceCues.World(OrdnanceSound.BeaconTick, _object);
        }
        if (remaining <= 0f)
        {
            // The waiting loop ends when the countdown does.
            _waitingSound?.Stop(0.15f);
        }

        Show(now);
        _marker?.Update();
    }

    internal ulong Thrower { get; }

    internal uint ThrowId { get; }

    internal string Name => OrdnanceContent.Name(_definition);

    internal Vector3 Position { get; }

    internal float ArriveAt { get; }

    private float Remaining(float now) => Math.Max(0f, ArriveAt - now);

    internal void Destroy()
    {
        // Each part may never have been built when Build threw, hence the null checks.
        _waitingSound?.Stop(0.15f);
        _marker?.Remove();
        _marker = null;
        _mark?.Remove();
        if (_object != null)
        {
            Object.Destroy(_object);
        }
    }
}
