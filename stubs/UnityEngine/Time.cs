// Stand-in for UnityEngine (engine): Time (advanced by the host), Random, Input (keys held/pressed set by the host), Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        /// <summary>Host: one frame of dt real seconds passes.</summary>
        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            frameCount++;
        }
        /// <summary>Host: back to the start.</summary>
        public static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public static class Random
    {
        static System.Random _rng = new(1);
        /// <summary>Host: seed the stream.</summary>
        public static void InitState(int seed) => _rng = new System.Random(seed);
        public static float value => (float)_rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class Input
    {
        static readonly HashSet<string> _held = new(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> _down = new(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> _up = new(StringComparer.OrdinalIgnoreCase);

        public static bool GetKey(string name) => _held.Contains(name);
        public static bool GetKeyDown(string name) => _down.Contains(name);
        public static bool GetKeyUp(string name) => _up.Contains(name);

        /// <summary>Host: the key goes down this frame.</summary>
        public static void Press(string name) { if (_held.Add(name)) _down.Add(name); }
        /// <summary>Host: the key comes up this frame.</summary>
        public static void Release(string name) { if (_held.Remove(name)) _up.Add(name); }
        /// <summary>Host: end of frame: "this frame" presses and releases are over.</summary>
        public static void EndFrame() { _down.Clear(); _up.Clear(); }
        /// <summary>Host: no keys at all.</summary>
        public static void Clear() { _held.Clear(); _down.Clear(); _up.Clear(); }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine($"[log] {message}");
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }
}
