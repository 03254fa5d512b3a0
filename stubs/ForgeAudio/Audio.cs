// Stand-in for ForgeAudio (sound): libraries read from a bank file, plays printed as "[sound] ..." lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace ForgeAudio
{
    /// <summary>How a sound is played: the local player's own, its emitter, dimension, late start, gain, pitch.</summary>
    public sealed class PlayOptions
    {
        public bool IsSelf { get; set; }
        public string? Emitter { get; set; }
        public int? Dimension { get; set; }
        public float StartSeconds { get; set; }
        public float Gain { get; set; } = 1f;
        public float Pitch { get; set; } = 1f;
    }

    public enum PlaybackState { Playing, Stopped }

    /// <summary>One sound that started; it stops by itself once its length has run (a loop runs until stopped).</summary>
    public sealed class AudioHandle
    {
        private readonly string _cue;
        private readonly float _ends;
        private bool _stopped;

        internal AudioHandle(string cue, float length, float start)
        {
            _cue = cue;
            _ends = length > 0f ? Time.time + Math.Max(0f, length - start) : float.PositiveInfinity;
        }

        public PlaybackState State => _stopped || Time.time >= _ends ? PlaybackState.Stopped : PlaybackState.Playing;

        public void Stop(float fadeSeconds = 0f)
        {
            if (State == PlaybackState.Stopped) return;
            _stopped = true;
            Console.WriteLine($"[sound] {_cue} stops");
        }
    }

    /// <summary>The answer to a play: whether the library took it, and the sound it started.</summary>
    public readonly struct PlayResult
    {
        public PlayResult(AudioHandle? handle) { Handle = handle; }
        public bool Accepted => Handle != null;
        public AudioHandle? Handle { get; }
    }

    /// <summary>A looping cue on an owner that keeps sounding while its condition holds and its owner lives.</summary>
    public sealed class AudioSustain
    {
        private readonly AudioHandle _handle;
        private readonly GameObject _owner;
        private readonly Func<bool>? _keep;

        internal AudioSustain(AudioHandle handle, GameObject owner, Func<bool>? keep)
        {
            _handle = handle;
            _owner = owner;
            _keep = keep;
        }

        public bool IsActive
        {
            get
            {
                if (_handle.State == PlaybackState.Stopped) return false;
                if (_owner != null && (_keep == null || _keep())) return true;
                _handle.Stop();
                return false;
            }
        }

        public void Stop(float fadeSeconds = 0f) => _handle.Stop(fadeSeconds);
    }

    /// <summary>One mod's sound bank: cue names and their lengths, read from the bank file in its folder.</summary>
    public sealed class AudioLibrary : IDisposable
    {
        /// <summary>The bank file in a library's folder: {"cues": {"name": seconds, ...}}; 0 seconds is a loop.</summary>
        public const string BankFile = "bank.json";

        private readonly string _id;
        private readonly Dictionary<string, float> _cues;
        private readonly List<AudioHandle> _playing = new();
        private bool _disposed;

        internal AudioLibrary(string id, Dictionary<string, float> cues)
        {
            _id = id;
            _cues = cues;
        }

        public PlayResult Play(string cue, PlayOptions? options = null) => Start(cue, null, options);

        public PlayResult Play(string cue, Vector3 position, PlayOptions? options = null) =>
            Start(cue, "at " + AudioKit.Where(position), options);

        public PlayResult Play(string cue, GameObject owner, PlayOptions? options = null) =>
            owner == null ? default : Start(cue, "on " + owner.name, options);

        public PlayResult Play(string cue, Transform owner, PlayOptions? options = null) =>
            owner == null ? default : Start(cue, "on " + owner.name, options);

        /// <summary>A cue held on its owner for as long as <paramref name="keep"/> holds; null when the cue is unknown.</summary>
        public AudioSustain? Sustain(string cue, GameObject owner, PlayOptions? options = null, Func<bool>? keep = null)
        {
            if (owner == null) return null;
            var started = Start(cue, "on " + owner.name + " (held)", options);
            return started.Handle is { } handle ? new AudioSustain(handle, owner, keep) : null;
        }

        /// <summary>Readies the bank; true once it is ready.</summary>
        public bool Prewarm() => !_disposed;

        public void StopAll(float fadeSeconds = 0f)
        {
            foreach (var handle in _playing) handle.Stop(fadeSeconds);
            _playing.Clear();
        }

        public void Dispose()
        {
            if (_disposed) return;
            StopAll(0f);
            _disposed = true;
        }

        private PlayResult Start(string cue, string? where, PlayOptions? options)
        {
            if (_disposed || cue == null || !_cues.TryGetValue(cue, out var length)) return default;
            _playing.RemoveAll(h => h.State == PlaybackState.Stopped);
            var start = options?.StartSeconds ?? 0f;
            var handle = new AudioHandle(cue, length, start);
            _playing.Add(handle);
            var line = "[sound] " + cue;
            if (where != null) line += " " + where;
            if (options != null)
            {
                if (options.IsSelf) line += " (own)";
                if (options.Emitter != null) line += " from " + options.Emitter;
                if (options.Dimension is { } dimension) line += " in dimension " + dimension;
                if (start > 0f) line += $" from {start:0.##} s";
                if (options.Gain != 1f) line += $" gain {options.Gain:0.##}";
                if (options.Pitch != 1f) line += $" pitch {options.Pitch:0.##}";
            }
            if (length <= 0f) line += " (loop)";
            Console.WriteLine(line);
            return new PlayResult(handle);
        }

        internal static Dictionary<string, float> ReadBank(string folder)
        {
            var cues = new Dictionary<string, float>(StringComparer.Ordinal);
            var file = Path.Combine(folder, BankFile);
            if (!File.Exists(file)) return cues;
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            foreach (var cue in document.RootElement.GetProperty("cues").EnumerateObject())
                cues[cue.Name] = cue.Value.GetSingle();
            return cues;
        }

        public override string ToString() => _id;
    }
}
