// Stand-in for the game's assemblies (host game): the network session (players, master, replicator keys). This peer
// is the master and the only player unless the host adds more.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace SNetwork
{
    public class SNet_Player : Il2CppObjectBase
    {
        public ulong Lookup;
        public string NickName = "";
        public bool IsLocal;
        public bool IsBot;
        internal int SlotIndex;
        public int PlayerSlotIndex() => SlotIndex;
        /// <summary>The player's body in the level, if it has one.</summary>
        public Agents.Agent PlayerAgent { get; internal set; }
        public override string ToString() => NickName + " (" + Lookup + ")";
    }

    public class SNet_SessionHub : Il2CppObjectBase
    {
        public Il2CppSystem.Collections.Generic.List<SNet_Player> PlayersInSession { get; } = new();
    }

    public static class SNet
    {
        public static SNet_Player LocalPlayer { get; internal set; }
        public static SNet_Player Master { get; internal set; }
        public static bool IsMaster => LocalPlayer != null && LocalPlayer == Master;
        public static Il2CppSystem.Collections.Generic.List<SNet_Player> LobbyPlayers { get; } = new();
        public static SNet_SessionHub SessionHub { get; } = new();

        public static bool TryGetPlayer(ulong lookup, out SNet_Player player)
        {
            foreach (var p in LobbyPlayers)
                if (p.Lookup == lookup) { player = p; return true; }
            player = null!;
            return false;
        }

        /// <summary>World side: a player joins the session (the first one added is the local one and master).</summary>
        internal static SNet_Player Join(ulong lookup, string nickName, bool local, bool bot)
        {
            var player = new SNet_Player { Lookup = lookup, NickName = nickName, IsLocal = local, IsBot = bot, SlotIndex = LobbyPlayers.Count };
            LobbyPlayers.Add(player);
            SessionHub.PlayersInSession.Add(player);
            if (local) LocalPlayer = player;
            if (Master == null) Master = player;
            return player;
        }

        internal static void SetMaster(SNet_Player player) => Master = player;

        internal static void Reset()
        {
            LobbyPlayers.Clear();
            SessionHub.PlayersInSession.Clear();
            LocalPlayer = null!;
            Master = null!;
        }
    }

    /// <summary>Something replicated between peers (an item in the level, a sentry); it has a key.</summary>
    public interface IReplicator
    {
        ushort Key { get; }
        T? TryCast<T>() where T : class;
        bool WasCollected { get; }
    }

    /// <summary>The live replicators by key.</summary>
    public static class SNet_Replication
    {
        static readonly Dictionary<ushort, IReplicator> Live = new();
        static ushort _next;

        internal static ushort NextKey()
        {
            do { _next++; if (_next == ushort.MaxValue) _next = 1; } while (Live.ContainsKey(_next));
            return _next;
        }
        internal static void Add(IReplicator replicator) => Live[replicator.Key] = replicator;
        internal static void Remove(IReplicator replicator) { if (Live.TryGetValue(replicator.Key, out var r) && r == replicator) Live.Remove(replicator.Key); }
        public static bool TryGet(ushort key, out IReplicator replicator) => Live.TryGetValue(key, out replicator!);
        internal static void Reset() { Live.Clear(); _next = 0; }
    }

    public static class SNetStructs
    {
        /// <summary>A replicator as sent over the network: its key plus one (0 means none).</summary>
        public struct pReplicator
        {
            public ushort keyPlusOne;

            public void SetID(IReplicator replicator) => keyPlusOne = replicator == null ? (ushort)0 : (ushort)(replicator.Key + 1);

            public bool TryGetID(out IReplicator replicator)
            {
                replicator = null!;
                if (keyPlusOne == 0) return false;
                return SNet_Replication.TryGet((ushort)(keyPlusOne - 1), out replicator) && replicator != null && !replicator.WasCollected;
            }
        }

        /// <summary>A player as sent over the network.</summary>
        public struct pPlayer
        {
            public ulong lookup;
            public void SetPlayer(SNet_Player player) => lookup = player == null ? 0UL : player.Lookup;
            public bool TryGetPlayer(out SNet_Player player) => SNet.TryGetPlayer(lookup, out player);
        }
    }
}
