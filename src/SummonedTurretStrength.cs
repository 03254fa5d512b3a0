using System;
using ForgeCore;
using GameData;
using LevelGeneration;
using Player;

namespace ForgeOrdnance;

/// <summary>
/// Makes a summoned sentry behave like the one its tier names, as soon as the
/// game spawns it.
/// </summary>
internal static class SummonedTurretStrength
{
    internal static void Subscribe()
    {
        // Only the spawn step applies the strength.
        GameHooks.SentryLifecycle.After((SentryCall call, bool _) =>
        {
            if (call.Step == SentryStep.Spawn)
            {
                Spawned(call.Sentry);
            }
        });
    }

    /// <summary>
    /// Applies the requested strength to the sentry that just spawned.
    /// </summary>
    private static void Spawned(SentryGunInstance sentry)
    {
        // A failure is logged once and the sentry keeps whatever strength it spawned with.
        try
        {
            GearPayload.ApplyStrength(sentry);
        }
        catch (Exception exception)
        {
            Plugin.Logger.ErrorOnce("Could not apply the requested strength to a summoned sentry: " + exception);
        }
    }
}
