// Stand-in for ForgeCore (support library): who this peer is on the network, read from the game's session (SNet).
using SNetwork;

namespace ForgeCore
{
    internal static class NetPeers
    {
        internal static ulong Local => SNet.LocalPlayer?.Lookup ?? 0UL;
        internal static ulong Master => SNet.Master?.Lookup ?? 0UL;
        internal static bool IsHost => SNet.IsMaster;

        /// <summary>A human player in the session: known, not a bot.</summary>
        internal static bool IsPlayer(ulong lookup)
            => lookup != 0 && SNet.TryGetPlayer(lookup, out var player) && player != null && !player.IsBot;
    }
}
