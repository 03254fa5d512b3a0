// Stand-in for ForgeCore (support library): the frame loop, run by the host's frames; one clock with UnityEngine.Time.
using System;
using System.Collections.Generic;

namespace ForgeCore
{
    /// <summary>
    /// Mods register per-frame work under their id; the host runs each frame's RunUpdate, then
    /// RunLateUpdate (the game never quits here, so quit work is taken and never run). A handler
    /// that throws is logged under its id and the others still run.
    /// </summary>
    public static class Frame
    {
        static readonly List<(string Id, Action Run)> Updates = new();
        static readonly List<(string Id, Action Run)> LateUpdates = new();

        /// <summary>Game time in seconds: the same clock as UnityEngine.Time.time.</summary>
        public static float GameTime => UnityEngine.Time.time;

        /// <summary>Real seconds since start, not slowed by the time scale (UnityEngine.Time.unscaledTime).</summary>
        public static float UnscaledTime => UnityEngine.Time.unscaledTime;

        public static void OnUpdate(string id, Action run) => Updates.Add((id, run));
        public static void OnLateUpdate(string id, Action run) => LateUpdates.Add((id, run));
        public static void OnQuit(string id, Action run) { }

        /// <summary>Work ForgeCore itself does each frame before the mods' updates (e.g. request time-outs).</summary>
        internal static event Action? BeforeUpdate;

        /// <summary>Host: this frame's updates.</summary>
        public static void RunUpdate()
        {
            BeforeUpdate?.Invoke();
            Run(Updates);
        }

        /// <summary>Host: this frame's late updates.</summary>
        public static void RunLateUpdate() => Run(LateUpdates);

        static void Run(List<(string Id, Action Run)> handlers)
        {
            // A copy, so a handler may register another without breaking this pass.
            foreach (var (id, run) in handlers.ToArray())
            {
                try { run(); }
                catch (Exception e) { Log.For(id).Error("frame handler failed: " + e); }
            }
        }
    }
}
