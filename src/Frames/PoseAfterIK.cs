/*
 * Subscribes once to the game's IK-solved event and forwards each solved IK pointer to
 * FrameWorld.HandsSolved, logging any failure once under a fixed key.
 */
using System;
using Player;

namespace ForgeOrdnance.Frames;

/// <summary>Holds the pilot's arm pose over the game's own arm tracking.</summary>
internal static class PoseAfterIK
{
    private static bool _subscribed;

    internal static void Ensure()
    {
        // The flag keeps repeated Ensure calls from adding more handlers.
        if (_subscribed) return;
        _subscribed = true;
        ForgeCore.GameHooks.SyncIkSolved.After((ik, _) =>
        {
            try { FrameWorld.HandsSolved(ik.Pointer); }
            catch (Exception error)
            {
                Plugin.Logger.ErrorOnce("frames-pose-after-ik-failed", "exosuit pose after the hands' IK failed: " + error);
            }
        });
    }
}
