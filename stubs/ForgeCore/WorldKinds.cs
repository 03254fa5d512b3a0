// Stand-in for ForgeCore (support library), world side: the small kinds its game calls name.
namespace ForgeCore
{
    /// <summary>How far an enemy is roused: asleep, has seen someone, or is fighting.</summary>
    public enum EnemyAlert { Calm, Sighted, Combat }

    /// <summary>What a blast needs between its centre and a body to reach it: only the world's walls, or also
    /// standing on the same floor (no drop between).</summary>
    public enum BlastLine { World, Grounded }

    /// <summary>Why Items.Spawn gave nothing back.</summary>
    public enum ItemSpawnRefusal { None, ItemReplicationNotReady, UnknownItem, NoCourseNode }

    /// <summary>How a warp shows: at once, or as a teleport in.</summary>
    public enum WarpMode { Instant, TeleportIn }

    /// <summary>Whether a gear's parts can be built here.</summary>
    public enum GearAssetStatus { Loadable, Missing, Invalid }

    /// <summary>What a peer's channel state is, as the host sees it (or as a client sees the host).</summary>
    public enum PeerState { Unknown, Compatible, Incompatible, HostIncompatible }

    /// <summary>A step in a sentry gun's life.</summary>
    public enum SentryStep { Spawn, AssembledLocal, Despawn }
}
