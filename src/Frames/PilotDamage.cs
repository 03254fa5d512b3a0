/*
 * Sends damage taken by a pilot, or by a player a frame shelters, to that frame instead.
 * Non-positive or NaN damage, and worlds with no frames, pass through unchanged. Only the host
 * applies the redirect; clients return 0. Any error logs once and returns the original damage.
 */
using System;

namespace ForgeOrdnance.Frames;

internal static class PilotDamage
{
    internal static float Redirect(Dam_PlayerDamageBase receiver, float damage, Agents.Agent sourceAgent)
    {
        try
        {
            if (!(damage > 0f) || FrameWorld.All.Count == 0) return damage;
            var agent = receiver.GetBaseAgent()?.TryCast<Player.PlayerAgent>();
            if (agent == null || agent.Owner == null) return damage;
            var pilotedSuit = FrameWorld.PilotUnit(agent.Owner.Lookup);
            var shelter = FrameWorld.ShelterFor(agent.Position, sourceAgent);
            if (pilotedSuit == null && shelter == null) return damage;
            if (!ForgeCore.Session.IsHost) return 0f;
            // A shelter takes precedence; the last argument tells it whether the sheltering frame
            // is the pilot's own.
            if (shelter != null) FrameWorld.HostShield(shelter, damage, FrameWorld.From(sourceAgent), pilotedSuit == shelter);
            else FrameWorld.HostDamage(pilotedSuit, agent, damage, sourceAgent);
            return 0f;
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("Exosuit damage redirect failed: " + error);
            return damage;
        }
    }
}
