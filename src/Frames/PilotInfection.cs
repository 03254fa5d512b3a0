/*
 * Blocks positive infection on a player who pilots a frame; all other cases, including no frames
 * or unknown agents, allow it.
 */
namespace ForgeOrdnance.Frames;

internal static class PilotInfection
{
    internal static bool Allow(Dam_PlayerDamageBase receiver, pInfection data)
    {
        if (!(data.amount > 0f) || FrameWorld.All.Count == 0) return true;
        var agent = receiver.GetBaseAgent()?.TryCast<Player.PlayerAgent>();
        return agent == null || agent.Owner == null || FrameWorld.PilotUnit(agent.Owner.Lookup) == null;
    }
}
