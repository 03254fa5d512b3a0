using System;

namespace ForgeOrdnance;

internal sealed partial class OrdnanceController
{
    /// <summary>
    /// A ball has spawned. Only the local player's ball of the throw just captured counts: it gets
    /// the next throw id and is tracked until it settles and its landing is reported.
    /// </summary>
    private void BallSpawned(BeaconSpawn spawn)
    {
        if (!spawn.Local || _awaiting == null || _matchedBall == null || _matchedBall.WasCollected
            || spawn.Item == null || spawn.Item.Pointer != _matchedBall.Pointer) return;
        // Above the host's floor, so an id the host has already accepted is never reused.
        _throwCounter = Math.Max(_throwCounter, _session.ThrowFloor) + 1;
        var origin = spawn.Position;
        _thrown.Add(new ThrownBeacon(_throwCounter, _awaiting.Key, new Vec3(origin.x, origin.y, origin.z),
            spawn.Item, spawn.Replicator));
        _awaiting = null;
        _matchedBall = null;
    }
}
