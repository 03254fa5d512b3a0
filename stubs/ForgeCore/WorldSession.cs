// Stand-in for ForgeCore (support library), world side: the session (who hosts, who we are) and the game's
// level-wide events, which the host program raises.
using System;
using SNetwork;

namespace ForgeCore
{
    public static class Session
    {
        /// <summary>This peer is the session's master.</summary>
        public static bool IsHost => SNet.IsMaster;

        /// <summary>The local player's lookup, 0 when there is no local player.</summary>
        public static ulong LocalLookup => SNet.LocalPlayer != null ? SNet.LocalPlayer.Lookup : 0UL;
    }

    /// <summary>The game's level-wide events. The host program raises them where the game would.</summary>
    public static class GameEvents
    {
        public static event Action? LevelEnded;
        public static event Action? CheckpointReached;
        public static event Action? CheckpointReloaded;
        /// <summary>The session's master changed (a new host was picked).</summary>
        public static event Action? MasterChanged;
        /// <summary>The new master finished taking the session over.</summary>
        public static event Action? MasterMigrated;
        /// <summary>An expedition was picked in the lobby: its level key, tier and index.</summary>
        public static event Action<string, int, int>? ExpeditionSelected;

        /// <summary>The master's lookup, 0 with no master.</summary>
        public static ulong Master => SNet.Master != null ? SNet.Master.Lookup : 0UL;

        public static void RaiseLevelEnded()
        {
            Console.WriteLine("[world] the level ended");
            LevelEnded?.Invoke();
        }

        public static void RaiseCheckpointReached()
        {
            Console.WriteLine("[world] checkpoint reached");
            Gear.SpecialSlot.Checkpointed();
            CheckpointReached?.Invoke();
        }

        /// <summary>The level goes back to the last checkpoint; Checkpoint.Settled is false until RaiseSettled.</summary>
        public static void RaiseCheckpointReloaded()
        {
            Console.WriteLine("[world] checkpoint reloaded");
            Checkpoint.Settled = false;
            CheckpointReloaded?.Invoke();
        }

        public static void RaiseMasterChanged()
        {
            Console.WriteLine("[world] the session's master is now " + Master);
            MasterChanged?.Invoke();
        }

        public static void RaiseMasterMigrated() => MasterMigrated?.Invoke();

        public static void RaiseExpeditionSelected(string levelKey, int tier, int index)
        {
            StandIn.World.LevelKey = levelKey ?? "";
            Console.WriteLine("[world] expedition " + levelKey + " selected");
            ExpeditionSelected?.Invoke(levelKey, tier, index);
        }
    }

    public static class Checkpoint
    {
        /// <summary>False from a checkpoint reload until the restored level has settled.</summary>
        public static bool Settled { get; internal set; } = true;

        /// <summary>Host: the reloaded level has settled.</summary>
        public static void RaiseSettled() => Settled = true;
    }
}
