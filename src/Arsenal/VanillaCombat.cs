/*
 * Applies fire damage around a point: nearby visible enemies take the full damage, and living
 * players inside the radius with a clear line from the centre take a reduced share.
 */
using ForgeCore;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

internal static class VanillaCombat
{
    /// <summary>
    /// Fraction of the damage players take; a damage of 50 gives each player 20.
    /// </summary>
    private const float PlayerShare = 0.4f;

    /// <summary>Burns visible enemies within the radius, and living players within it that are in sight of the centre.</summary>
    internal static void Burn(Vector3 centre, float radius, float damage, Player.PlayerAgent source)
    {
        var enemies = ForgeCore.Enemies.NearVisible(centre, radius);
        for (var index = 0; index < enemies.Length; index++)
            Combat.Fire(enemies[index].Damage, damage, source);

        // Values travel as state, so the lambda captures nothing.
        Players.Each((centre, radius, damage, source), (state, info) =>
        {
            var player = info.Agent;
            if (!player.Alive) return;
            // Squared lengths avoid a square root; a radius of 5 compares against 25.
            if (Vec.SqrLength(player.Position - state.centre) > state.radius * state.radius) return;
            if (!Level.HasSight(state.centre, player.Position + Vec.Up)) return;
            Combat.Fire(player.Damage, state.damage * PlayerShare, state.source);
        });
    }
}
