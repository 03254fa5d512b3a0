// Stand-in for ForgeCore (support library): a mod's network channel, in-process. This peer is the host unless the
// game says otherwise; nothing leaves the process, so what is sent to other peers goes nowhere.
using System;
using System.Collections.Generic;

namespace ForgeCore
{
    public enum NetDelivery { Reliable, Unreliable, InOrder }

    public static class Net
    {
        /// <summary>Opens the mod's channel.</summary>
        public static NetChannel Open(string id) => new NetChannel(id);
    }

    /// <summary>
    /// A mod's channel: its requests, events, byte streams, synced tables, checkpoint copy and
    /// lobby values. No other peer's channel reports in, so none is ever synced, silent or refused.
    /// </summary>
    public sealed class NetChannel
    {
        readonly Dictionary<string, NetLobbyValue> _lobby = new(StringComparer.Ordinal);
        bool _ready;

        internal NetChannel(string id) { Id = id; }

        public string Id { get; }

        /// <summary>What this peer's content is (a hash text); peers must match the host's.</summary>
        public string Content { get; set; } = "";

        /// <summary>This peer is ready to take part (in a level).</summary>
        public bool Ready
        {
            get => _ready;
            set => _ready = value;
        }

        public bool IsHost => NetPeers.IsHost;

        /// <summary>The host's channel is ready and matches this one.</summary>
        public bool HostReady => NetPeers.IsHost ? _ready : State(NetPeers.Master) == PeerState.Compatible;

        /// <summary>Host: that peer's channel is ready and matches this one.</summary>
        public bool PeerReady(ulong peer) => peer == NetPeers.Local ? _ready : State(peer) == PeerState.Compatible;

        /// <summary>Compatible for this peer once it is ready; every other peer is Unknown.</summary>
        public PeerState State(ulong peer)
            => peer != 0 && peer == NetPeers.Local && _ready ? PeerState.Compatible : PeerState.Unknown;

        /// <summary>A human player in this session (not a bot, not an unknown id).</summary>
        public bool IsPlayer(ulong sender) => NetPeers.IsPlayer(sender);

        /// <summary>True when sender is the host and this peer is not.</summary>
        public bool FromHost(ulong sender) => !NetPeers.IsHost && sender != 0 && sender == NetPeers.Master;

        /// <summary>A peer's channel did not match this one (player, reason).</summary>
        public event Action<ulong, string>? Refused;
        /// <summary>Host: a peer's matching channel became ready.</summary>
        public event Action<ulong>? PeerSynced;
        /// <summary>A peer (the host, for a client) never said it was ready.</summary>
        public event Action<ulong>? PeerSilent;

        public NetRequest Request(string name, int version, Action<NetAsk> serve, int maxBytes)
            => new(this, name, serve, maxBytes);

        public NetEvent<T> Event<T>(string name, Action<ulong, T> handler, NetDelivery delivery = NetDelivery.Reliable)
            where T : unmanaged
            => new(this, handler);

        public NetBytes Bytes(string name, int version, Action<ulong, byte[]> handler, NetDelivery delivery, int maxBytes)
            => new(name, maxBytes);

        public NetTable<K, V> Table<K, V>(string name) where K : unmanaged where V : unmanaged
            => new();

        public NetByteTable<K> Table<K>(string name, int version, int maxBytes) where K : unmanaged
            => new(name, maxBytes);

        public NetCheckpointCopy CheckpointCopy(string name, int version, int maxBytes)
            => new(name, maxBytes);

        /// <summary>A value each lobby member publishes under this name (one object per name).</summary>
        public NetLobbyValue Lobby(string name)
        {
            if (!_lobby.TryGetValue(name, out var value)) _lobby[name] = value = new NetLobbyValue();
            return value;
        }
    }
}
