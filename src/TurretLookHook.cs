/*
 * Sentry and throw hooks feed the Ordnance looks and cues, and each logs a failure once instead of
 * throwing. A sentry assembled locally is queued with TurretLooks, and each sentry shot is passed
 * on for recoil. A supply pickup cue plays when a supply placed in the level is picked up.
 * ThrowWatch plays the beacon throw cue for the local player's first ball throw between Begin and
 * End. Before any ball throw, and on each Tick for a wielded ball, the game's own throw sound is
 * cleared.
 */
using ForgeCore;
using GameData;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// Hooks the sentry assembly and firing call-outs that drive the turret looks.
/// </summary>
internal static class TurretLookHook
{
    internal static void Subscribe()
    {
        GameHooks.SentryLifecycle.After((call, _) =>
        {
            // Only the locally assembled step queues a look; every other lifecycle step is
            // ignored.
            if (call.Step == SentryStep.AssembledLocal) Spawned(call.Sentry);
        });
        GameHooks.SentryFired.After((firing, _) =>
        {
            try { TurretLooks.Fired(firing); }
            catch (System.Exception e)
            { Plugin.Logger.ErrorOnce("ordnance-turret-recoil-failed",
                "a turret look's recoil failed: " + e); }
        });
    }

    private static void Spawned(SentryGunInstance sentry)
    {
        try { TurretLooks.Assembled(sentry); }
        catch (System.Exception e)
        { Plugin.Logger.ErrorOnce("Registering the Ordnance sentry look failed; the sentry keeps the game's look: " + e); }
    }
}

/// <summary>
/// Plays the supply pickup cue when a supply placed in the level is picked up.
/// </summary>
internal static class SupplyPickupSound
{
    internal static void Changed(LevelGeneration.pPickupItemState oldState,
        LevelGeneration.pPickupItemState newState, bool isRecall)
    {
        try
        {
            // Only a change from placed in the level to picked up counts, and recall replays of
            // state are skipped.
            if (isRecall || oldState.status != LevelGeneration.ePickupItemStatus.PlacedInLevel
                || newState.status != LevelGeneration.ePickupItemStatus.PickedUp) return;
            var at = oldState.placement.position;
            // Other pickups at positions that are not supply positions stay silent.
            if (!Deliveries.IsSupplyPosition(at)) return;
            OrdnanceCues.At("supply.pickup", at);
        }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce("Supply pickup sound failed: " + e); }
    }
}

internal static class ThrowWatch
{
    private const uint BallPid = BeaconItem.BlockId;

    private static bool _active;

    internal static bool Attempted { get; private set; }

    /// <summary>
    /// Begin resets Attempted, so the cue can play at most once per Begin–End window.
    /// </summary>
    internal static void Begin()
    {
        _active = true;
        Attempted = false;
    }

    internal static void ThrowStarted(ThrowingWeapon weapon)
    {
        // Throws outside the window, after the first attempt, or by another player do nothing.
        if (!_active || Attempted || weapon.Owner == null || weapon.Owner != Players.Local) return;
        Attempted = true;
        OrdnanceCues.Local(OrdnanceSound.BeaconThrow);
    }

    /// <summary>
    /// Silences the native throw sound of a wielded supply ball.
    /// </summary>
    internal static void Tick(Player.PlayerAgent agent)
    {
        var weapon = agent.Inventory?.WieldedItem?.TryCast<ThrowingWeapon>();
        if (weapon != null && ThrowWatch.IsBall(weapon)) SilenceNativeThrow(weapon);
    }

    internal static void End() => _active = false;

    internal static void SilenceNativeThrow(ThrowingWeapon weapon)
    {
        // Once the event is empty, later calls from Tick or the hook return early.
        if (string.IsNullOrEmpty(weapon.m_throwSoundEvent)) return;
        weapon.m_throwSoundEvent = "";
    }

    internal static bool IsBall(ThrowingWeapon weapon)
    {
        var block = weapon.ItemDataBlock;
        // A ball is recognised by its item data block's persistent ID matching BallPid.
        return block is not null && block.persistentID == BallPid;
    }
}

/// <summary>
/// Before a throwable is thrown: a supply ball loses its native throw sound
/// and reports the throw.
/// </summary>
internal static class BallThrowHook
{
    internal static void Subscribe()
    {
        GameHooks.ThrowableThrown.Before(weapon =>
        {
            try
            {
                if (ThrowWatch.IsBall(weapon))
                {
                    // This runs before the throw goes ahead, so the native sound is already
                    // cleared when the throw plays.
                    ThrowWatch.SilenceNativeThrow(weapon);
                    ThrowWatch.ThrowStarted(weapon);
                }
            }
            catch (System.Exception e)
            { Plugin.Logger.ErrorOnce("Ball throw hook failed: " + e); }
        });
    }
}
