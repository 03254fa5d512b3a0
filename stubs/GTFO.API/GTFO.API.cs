// Stand-in for GTFO.API (level mod): the data-ready, build-done and enter-level events, raised by the host.
using System;

namespace GTFO.API
{
    public static class GameDataAPI
    {
        /// <summary>The game's data blocks are loaded.</summary>
        public static event Action? OnGameDataInitialized;
        /// <summary>Host: the data blocks are loaded.</summary>
        public static void RaiseGameDataInitialized() => OnGameDataInitialized?.Invoke();
    }

    public static class LevelAPI
    {
        /// <summary>The level has finished building.</summary>
        public static event Action? OnBuildDone;
        /// <summary>The players enter the built level.</summary>
        public static event Action? OnEnterLevel;
        /// <summary>Host: the level has finished building.</summary>
        public static void RaiseBuildDone() => OnBuildDone?.Invoke();
        /// <summary>Host: the players enter the level.</summary>
        public static void RaiseEnterLevel() => OnEnterLevel?.Invoke();
    }
}
