// Stand-in for ForgeCore (support library), world side: the players in the level, read from the stand-in game.
using System;
using Player;
using UnityEngine;

namespace ForgeCore
{
    /// <summary>One player in the level, as Players.Each hands it out.</summary>
    public readonly struct PlayerInfo
    {
        internal PlayerInfo(PlayerAgent agent) => Agent = agent;

        public PlayerAgent Agent { get; }
    }

    public static class Players
    {
        /// <summary>The local player's agent, or null outside a level.</summary>
        public static PlayerAgent? Local
        {
            get
            {
                foreach (var agent in PlayerManager.PlayerAgentsInLevel)
                    if (agent != null && !agent.WasCollected && agent.IsLocallyOwned) return agent;
                return null;
            }
        }

        /// <summary>Visits every player agent in the level (collected ones are skipped).</summary>
        public static void Each(Action<PlayerInfo> visit)
        {
            var all = PlayerManager.PlayerAgentsInLevel.ToArray();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && !all[i].WasCollected) visit(new PlayerInfo(all[i]));
        }

        /// <summary>Visits every player agent in the level, handing `state` along (so the visitor captures nothing).</summary>
        public static void Each<TState>(TState state, Action<TState, PlayerInfo> visit)
        {
            var all = PlayerManager.PlayerAgentsInLevel.ToArray();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && !all[i].WasCollected) visit(state, new PlayerInfo(all[i]));
        }

        /// <summary>Moves a player to a point of a dimension, facing `look` (its height dropped).</summary>
        public static void Warp(PlayerAgent agent, eDimensionIndex dimension, Vector3 position, Vector3 look, WarpMode mode)
        {
            if (agent == null || agent.WasCollected) throw new ArgumentNullException(nameof(agent));
            look.y = 0f;
            var facing = look.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(look.normalized, Vector3.up) : agent.transform.rotation;
            StandIn.World.Warp(agent, dimension, position, facing);
            if (mode == WarpMode.TeleportIn) Console.WriteLine("[fx] " + agent.PlayerName + " teleports in at " + Log.Pos(position));
        }
    }
}
