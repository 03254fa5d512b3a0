using UnityEngine;

namespace ForgeOrdnance;

/// <summary>A relayed spawn site: its item, who owns it, its position and replicator. Owner 0
/// means no owner was set.</summary>
internal readonly record struct BeaconSpawn(Item Item, ulong Owner, Vector3 Position, ushort Replicator) {
    /// <summary>
    /// The Owner != 0 test keeps an unowned site from counting as local when the local id is also
    /// 0.
    /// </summary>
    internal bool Local => Owner != 0 && Owner == OrdnanceSession.Local;
}
