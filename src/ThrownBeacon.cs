using ForgeCore;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// One thrown beacon, from throw to spawn: where it is, whether it fell, and
/// whether it has come to rest.
/// </summary>
internal sealed class ThrownBeacon
{
    // Rest after a flight: slow enough, for long enough.
    private const float RestSpeedSquared = 0.04f;
    /// <summary>
    /// Rest needs speed at most 0.2 m/s (0.04 squared) held for 0.6 seconds without a wake.
    /// </summary>
    private const float RestSeconds = 0.6f;

    // Down this far below where it was thrown counts as a fall into the depths.
    private const float FallLimit = 150f;

    private readonly Item? _item;
    private readonly Rigidbody? _body;
    private readonly float _bornAt;
    // Last reading of where the item was, kept for when it can no longer be read.
    private Vector3 _last;
    /// <summary>
    /// Negative means no still period has started.
    /// </summary>
    private float _stillSince = -1f;

    internal ThrownBeacon(uint throwId, uint key, Vec3 origin, Item item, ushort replicator)
    {
        ThrowId = throwId;
        Key = key;
        Origin = origin;
        _item = item;
        Replicator = replicator;
        _body = item.GetComponentInChildren<Rigidbody>();
        _bornAt = Time.time;
        // Seeded at the throw so Position has a value even if the item is gone before the first
        // reading.
        _last = item.transform.position;
    }

    internal uint ThrowId { get; }

    internal uint Key { get; }

    internal ushort Replicator { get; }

    internal Vec3 Origin { get; }

    internal bool Reported { get; set; }

    internal bool Gone => _item == null || _item.WasCollected;

    /// <summary>
    /// Where the beacon is now, or where it was the last time anything could
    /// be read.
    /// </summary>
    internal Vector3 Position => Gone ? _last : _item.transform.position;

    internal float Age(float now) => now - _bornAt;

    /// <summary>
    /// With the 150 limit, a beacon thrown at height 10 counts as fallen below -140.
    /// </summary>
    internal bool Fell => Position.y < Origin.Y - FallLimit;

    /// <summary>
    /// True once the beacon has stopped moving and stayed still. Individual wakes
    /// along the way simply reset the count.
    /// </summary>
    internal bool Settled(float now)
    {
        if (Gone)
        {
            // A gone beacon never settles, so the caller must also check Gone or Fell.
            return false;
        }

        Vector3 position = _item.transform.position;
        // Without a usable body, a move of at most two centimetres since the last
        // reading counts as rest.
        bool atRest = _body != null && !_body.WasCollected
            ? _body.IsSleeping() || Vec.SqrLength(_body.velocity) <= RestSpeedSquared
            : Vec.SqrLength(position - _last) <= 0.0004f;
        // Updated every call, so the fallback distance check compares consecutive readings, not
        // the start point.
        _last = position;

        if (!atRest)
        {
            _stillSince = -1f;
            return false;
        }
        if (_stillSince < 0f)
        {
            _stillSince = now;
        }

        // With a 0.6 second window, still from 2.0 onward means settled at 2.6 or later.
        return now - _stillSince >= RestSeconds;
    }
}
