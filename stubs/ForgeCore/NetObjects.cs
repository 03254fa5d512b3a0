// Stand-in for ForgeCore (support library): the channel's requests, events, byte streams, tables, checkpoint copy and
// lobby values, in-process. What goes to other peers goes nowhere, and nothing comes from them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ForgeCore
{
    /// <summary>A struct carried as its raw bytes.</summary>
    public static class NetBody
    {
        public static byte[] Of<T>(ref T value) where T : unmanaged
            => MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1)).ToArray();

        /// <summary>False unless body is exactly one T's bytes.</summary>
        public static bool TryRead<T>(ReadOnlySpan<byte> body, out T value) where T : unmanaged
        {
            value = default;
            if (body.Length != Unsafe.SizeOf<T>()) return false;
            value = MemoryMarshal.Read<T>(body);
            return true;
        }
    }

    // Answered and Accepted are one status: the host's handler answered (its verdict is in Body).
    public enum NetAnswerStatus { Answered, NoAnswer, NoHost, TimedOut, Refused, Accepted = Answered }

    public readonly struct NetAnswer
    {
        public NetAnswer(NetAnswerStatus status, byte[] body) { Status = status; Body = body; }
        public NetAnswerStatus Status { get; }
        /// <summary>The handler's answer; empty unless Answered.</summary>
        public byte[] Body { get; }
    }

    /// <summary>A request as the host's handler sees it; Answer sends the reply (the first one counts).</summary>
    public sealed class NetAsk
    {
        readonly Action<NetAnswer>? _reply;

        internal NetAsk(ulong from, byte[] body, Action<NetAnswer>? reply)
        {
            From = from;
            Body = body;
            _reply = reply;
        }

        public ulong From { get; }
        public byte[] Body { get; }
        public bool Answered { get; private set; }

        public void Answer(byte[] body)
        {
            if (Answered) return;
            Answered = true;
            _reply?.Invoke(new NetAnswer(NetAnswerStatus.Answered, (byte[])body.Clone()));
        }
    }

    /// <summary>A request lane to the host: AskHost sends a body, the host's handler answers it once.</summary>
    public sealed class NetRequest
    {
        readonly NetChannel _channel;
        readonly Action<NetAsk> _serve;
        readonly List<(Action<NetAnswer> Answered, float Deadline)> _waiting = new();

        internal NetRequest(NetChannel channel, string name, Action<NetAsk> serve, int maxBytes)
        {
            _channel = channel;
            Name = name;
            _serve = serve;
            MaxBytes = maxBytes;
            Frame.BeforeUpdate += Expire;
        }

        public string Name { get; }
        public int MaxBytes { get; }

        /// <summary>
        /// Asks the host; answered is called once: with the host's answer, NoHost when there is
        /// none, TimedOut when no answer came in time.
        /// </summary>
        public void AskHost(byte[] body, Action<NetAnswer> answered, double timeoutSeconds)
        {
            if (body.Length > MaxBytes)
                throw new ArgumentException($"request '{Name}' body is {body.Length} bytes; the limit is {MaxBytes}.", nameof(body));
            var master = NetPeers.Master;
            if (master == 0) { answered(new NetAnswer(NetAnswerStatus.NoHost, Array.Empty<byte>())); return; }
            var entry = (Answered: answered, Deadline: Frame.UnscaledTime + (float)timeoutSeconds);
            _waiting.Add(entry);
            // The host is another peer: no answer comes, so the request times out.
            if (!NetPeers.IsHost) return;
            Action<NetAnswer> reply = answer =>
            {
                if (_waiting.Remove(entry)) entry.Answered(answer);
            };
            // This peer is the host: its own handler serves the request.
            var ask = new NetAsk(NetPeers.Local, (byte[])body.Clone(), reply);
            try { _serve(ask); }
            catch (Exception e)
            {
                Log.For(_channel.Id).Error($"request '{Name}' handler failed: {e}");
                reply(new NetAnswer(NetAnswerStatus.NoAnswer, Array.Empty<byte>()));
            }
        }

        void Expire()
        {
            var now = Frame.UnscaledTime;
            for (int i = _waiting.Count - 1; i >= 0; i--)
            {
                var (answered, deadline) = _waiting[i];
                if (now < deadline) continue;
                _waiting.RemoveAt(i);
                answered(new NetAnswer(NetAnswerStatus.TimedOut, Array.Empty<byte>()));
            }
        }
    }

    /// <summary>A typed message: Broadcast to the other peers, ToHost, or To one player. The sender handles its own copy itself.</summary>
    public sealed class NetEvent<T> where T : unmanaged
    {
        readonly NetChannel _channel;
        readonly Action<ulong, T> _handler;

        internal NetEvent(NetChannel channel, Action<ulong, T> handler)
        {
            _channel = channel;
            _handler = handler;
        }

        /// <summary>Sends to every other peer.</summary>
        public void Broadcast(T message) { }

        /// <summary>Sends to the host (this peer's own handler when it is the host); false with no matching host.</summary>
        public bool ToHost(T message)
        {
            var master = NetPeers.Master;
            if (master == 0) return false;
            if (NetPeers.IsHost) { Receive(NetPeers.Local, message); return true; }
            return _channel.HostReady;
        }

        /// <summary>Sends to one player (this peer's own handler when it is that player); false for a peer not ready.</summary>
        public bool To(ulong player, T message)
        {
            if (player == NetPeers.Local) { Receive(player, message); return true; }
            return _channel.PeerReady(player);
        }

        /// <summary>Host: a message from a peer reaches this peer's handler (as its bytes, like the wire).</summary>
        public void Receive(ulong sender, T message)
        {
            var bytes = NetBody.Of(ref message);
            if (NetBody.TryRead(bytes, out T read)) _handler(sender, read);
        }
    }

    /// <summary>A raw byte message to every other peer.</summary>
    public sealed class NetBytes
    {
        internal NetBytes(string name, int maxBytes)
        {
            Name = name;
            MaxBytes = maxBytes;
        }

        public string Name { get; }
        public int MaxBytes { get; }

        public void Broadcast(byte[] body)
        {
            if (body.Length > MaxBytes)
                throw new ArgumentException($"'{Name}' body is {body.Length} bytes; the limit is {MaxBytes}.", nameof(body));
        }
    }

    /// <summary>Host-owned rows every peer sees; Changed(key, row, present) on each write or removal.</summary>
    public sealed class NetTable<K, V> where K : unmanaged where V : unmanaged
    {
        readonly Dictionary<K, V> _rows = new();

        public IReadOnlyDictionary<K, V> Rows => _rows;
        public event Action<K, V, bool>? Changed;

        public bool TryGet(K key, out V row) => _rows.TryGetValue(key, out row);

        public void Set(K key, V row)
        {
            _rows[key] = row;
            Changed?.Invoke(key, row, true);
        }

        /// <summary>Rewrites a row that exists without announcing a change; false when there is no such row.</summary>
        public bool Refresh(K key, V row)
        {
            if (!_rows.ContainsKey(key)) return false;
            _rows[key] = row;
            return true;
        }

        public bool Remove(K key)
        {
            if (!_rows.Remove(key, out var old)) return false;
            Changed?.Invoke(key, old, false);
            return true;
        }

        public void Clear()
        {
            var old = new List<KeyValuePair<K, V>>(_rows);
            _rows.Clear();
            foreach (var row in old) Changed?.Invoke(row.Key, row.Value, false);
        }
    }

    /// <summary>Host-owned byte rows; Changed(key, bytes) on each write, with null bytes for a removal.</summary>
    public sealed class NetByteTable<K> where K : unmanaged
    {
        readonly Dictionary<K, byte[]> _rows = new();

        internal NetByteTable(string name, int maxBytes)
        {
            Name = name;
            MaxBytes = maxBytes;
        }

        public string Name { get; }
        public int MaxBytes { get; }
        public IReadOnlyDictionary<K, byte[]> Rows => _rows;
        public event Action<K, byte[]?>? Changed;

        public bool TryGet(K key, out byte[] bytes) => _rows.TryGetValue(key, out bytes!);

        public void Set(K key, byte[] bytes)
        {
            Check(bytes);
            _rows[key] = (byte[])bytes.Clone();
            Changed?.Invoke(key, (byte[])bytes.Clone());
        }

        /// <summary>Rewrites a row that exists without announcing a change; false when there is no such row.</summary>
        public bool Refresh(K key, byte[] bytes)
        {
            if (!_rows.ContainsKey(key)) return false;
            Check(bytes);
            _rows[key] = (byte[])bytes.Clone();
            return true;
        }

        public bool Remove(K key)
        {
            if (!_rows.Remove(key)) return false;
            Changed?.Invoke(key, null);
            return true;
        }

        public void Clear()
        {
            var keys = new List<K>(_rows.Keys);
            _rows.Clear();
            foreach (var key in keys) Changed?.Invoke(key, null);
        }

        void Check(byte[] bytes)
        {
            if (bytes.Length > MaxBytes)
                throw new ArgumentException($"'{Name}' row is {bytes.Length} bytes; the limit is {MaxBytes}.", nameof(bytes));
        }
    }

    /// <summary>The host's record for the checkpoint: Value is what was last published (null before any).</summary>
    public sealed class NetCheckpointCopy
    {
        byte[]? _value;

        internal NetCheckpointCopy(string name, int maxBytes)
        {
            Name = name;
            MaxBytes = maxBytes;
        }

        public string Name { get; }
        public int MaxBytes { get; }
        public byte[]? Value => _value == null ? null : (byte[])_value.Clone();

        public void Publish(byte[] bytes)
        {
            if (bytes.Length > MaxBytes)
                throw new ArgumentException($"'{Name}' copy is {bytes.Length} bytes; the limit is {MaxBytes}.", nameof(bytes));
            _value = (byte[])bytes.Clone();
        }
    }

    /// <summary>
    /// A value each lobby member publishes. Set changes this peer's own (Local, LocalVersion);
    /// Changed(player) would be raised when another member's value arrives, and none does. Version 0: nothing published.
    /// </summary>
    public sealed class NetLobbyValue
    {
        public byte[]? Local { get; private set; }
        public int LocalVersion { get; private set; }
        public event Action<ulong>? Changed;

        /// <summary>Publishes this peer's value (null withdraws it).</summary>
        public void Set(byte[]? value)
        {
            Local = value == null ? null : (byte[])value.Clone();
            LocalVersion++;
        }

        public bool TryGet(ulong player, out byte[] value)
        {
            if (player == NetPeers.Local) { value = Local!; return Local != null; }
            value = null!;
            return false;
        }

        public int VersionOf(ulong player) => player == NetPeers.Local ? LocalVersion : 0;
    }
}
