/*
 * After each item spawn, a spawn whose Id is the summoning ball's block id and that carries an
 * item gets the beacon look for its spawn mode. An exception while dressing is logged once and
 * does not escape the hook.
 */
using System;
using ForgeCore;
using GameData;
using Player;

namespace ForgeOrdnance;

/// <summary>
/// Puts the signal-beacon look on the game's summoning ball whenever one is
/// spawned.
/// </summary>
internal static class BeaconLookHook
{
    internal static void Subscribe()
    {
        GameHooks.ItemSpawned.After((call, _) => Spawned(call));
    }

    private static void Spawned(ItemSpawn call)
    {
        if (call is { Id: BeaconItem.BlockId, Item: { } item })
        {
            ItemMode mode = call.Mode;
            try
            {
                BeaconLook.Apply(item, mode);
            }
            catch (Exception exception)
            {
                Plugin.Logger.ErrorOnce("Dressing the summoning ball (" + mode + ") failed; it keeps the glow stick look: " + exception);
            }
        }
    }
}
