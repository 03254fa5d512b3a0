// Stand-in for ForgeCore (support library): a mod's network channel, in-process. This peer is the host unless the
// game says otherwise; nothing leaves the process, so what is sent to other peers is kept in Net.Sent for the host.
using System;
using System.Collections.Generic;

namespace ForgeCore
{
    public enum NetDelivery { Reliable, Unreliable, InOrder }

    /// <summary>One message this peer sent to other peers (To 0: everyone).</summary>
    public sealed record NetSent(string Channel, string Name, ulong To, byte[] Body);

    public static class Net
    {
        static readonly Dictionary<string, NetChannel> Channels = new(StringComparer.Ordinal);

        /// <summary>Opens the mod's channel; opening an id again replaces the old channel.</summary>
        public static NetChannel Open(string id) => Channels[id] = new NetChannel(id);

        /// <summary>Host: the channel open under an id, if any.</summary>
        public static bool TryGet(string id, out NetChannel channel) => Channels.TryGetValue(id, out channel!);

        /// <summary>Host: every message sent to other peers, oldest first.</summary>
        public static readonly List<NetSent> Sent = new();

        internal static void Send(NetChannel channel, string name, ulong to, ReadOnlySpan<byte> body)
            => Sent.Add(new NetSent(channel.Id, name, to, body.ToArray()));
    }

    /// <summary>
    /// A mod's channel: its requests, events, byte streams, synced tables, checkpoint copy and
    /// lobby values. Peers whose Content differs refuse each other.
    /// </summary>
    public sealed class NetChannel
    {
        readonly Dictionary<ulong, PeerState> _peers = new();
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

        public PeerState State(ulong peer)
        {
            if (peer == 0) return PeerState.Unknown;
            if (peer == NetPeers.Local) return _ready ? PeerState.Compatible : PeerState.Unknown;
            return _peers.TryGetValue(peer, out var state) ? state : PeerState.Unknown;
        }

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

        /// <summary>
        /// Host: another peer's channel reports its content. A match makes it Compatible (and, on
        /// the host, synced); a mismatch is refused.
        /// </summary>
        public void PeerJoined(ulong peer, string content)
        {
            if (content == Content)
            {
                _peers[peer] = PeerState.Compatible;
                if (NetPeers.IsHost) PeerSynced?.Invoke(peer);
                return;
            }
            _peers[peer] = peer == NetPeers.Master ? PeerState.HostIncompatible : PeerState.Incompatible;
            Refused?.Invoke(peer, "content '" + content + "' is not '" + Content + "'");
        }

        /// <summary>Host: a peer never said it was ready.</summary>
        public void PeerTimedOut(ulong peer) => PeerSilent?.Invoke(peer);

        /// <summary>Host: a peer left.</summary>
        public void PeerLeft(ulong peer) => _peers.Remove(peer);

        public NetRequest Request(string name, int version, Action<NetAsk> serve, int maxBytes)
            => new(this, name, version, serve, maxBytes);

        public NetEvent<T> Event<T>(string name, Action<ulong, T> handler, NetDelivery delivery = NetDelivery.Reliable)
            where T : unmanaged
            => new(this, name, handler, delivery);

        public NetBytes Bytes(string name, int version, Action<ulong, byte[]> handler, NetDelivery delivery, int maxBytes)
            => new(this, name, version, handler, delivery, maxBytes);

        public NetTable<K, V> Table<K, V>(string name) where K : unmanaged where V : unmanaged
            => new(name);

        public NetByteTable<K> Table<K>(string name, int version, int maxBytes) where K : unmanaged
            => new(name, version, maxBytes);

        public NetCheckpointCopy CheckpointCopy(string name, int version, int maxBytes)
            => new(name, version, maxBytes);

        /// <summary>A value each lobby member publishes under this name (one object per name).</summary>
        public NetLobbyValue Lobby(string name)
        {
            if (!_lobby.TryGetValue(name, out var value)) _lobby[name] = value = new NetLobbyValue(name);
            return value;
        }
    }
}
