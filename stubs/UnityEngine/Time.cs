// Stand-in for UnityEngine (engine): Time (advanced by the host), Random, Input (keys held/pressed set by the host).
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
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
    }

    public static class Input
    {
        static readonly HashSet<string> _held = new(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> _down = new(StringComparer.OrdinalIgnoreCase);

        public static bool GetKey(string name) => _held.Contains(name);
        public static bool GetKeyDown(string name) => _down.Contains(name);

        /// <summary>Host: the key goes down this frame.</summary>
        public static void Press(string name) { if (_held.Add(name)) _down.Add(name); }
        /// <summary>Host: the key comes up this frame.</summary>
        public static void Release(string name) => _held.Remove(name);
        /// <summary>Host: end of frame: "this frame" presses are over.</summary>
        public static void EndFrame() => _down.Clear();
    }
}
