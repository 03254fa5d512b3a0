using System;
using ForgeAudio;
using ForgeCore;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The heavy pack's sounds for strikes, weapons, turrets and devices. They play through the pack's audio library.
/// While there is no library, every play here is quietly skipped.
/// </summary>
internal static class ArsenalAudio
{
    /// <summary>The game's sound event for the glue gun's shot.</summary>
    internal const string GlueGunShotEvent = "GLUEGUNFIRE1SHOT";

    /// <summary>The cue names.</summary>
    internal static class Cue
    {
        // --- Heavy strikes ---
        internal const string Incoming = "strike.incoming_shell";   // a round coming down onto the mark.
        /// <summary>
        /// The cue names are the library's keys; renaming one breaks the match with the pack's
        /// sounds.
        /// </summary>
        internal const string SmallBoom = "strike.small_boom";      // a small round's burst.
        internal const string BigBoom = "strike.big_boom";          // the large round's burst.
        internal const string Debris = "strike.debris";             // debris after a heavy burst.
        internal const string ClusterSplit = "strike.cluster_split"; // the container opening over the mark.
        internal const string FireIgnite = "strike.fire_ignite";    // the ground catching fire.
        internal const string FireLoop = "strike.fire_loop";        // for a burning zone's life.
        internal const string GasRelease = "strike.gas_release";    // a canister venting.
        internal const string GasLoop = "strike.gas_loop";          // for a gas cloud's life.
        internal const string StasisPulse = "strike.stasis_pulse";  // a stasis field rising.
        internal const string StasisLoop = "strike.stasis_loop";    // for a field's life.
        internal const string BeamStart = "strike.beam_start";      // charging up over the mark.
        internal const string BeamLoop = "strike.beam_loop";        // for a cutting beam's life.
        internal const string BeamCutting = "strike.beam_cutting";  // the beam at work.
        internal const string BeamEnd = "strike.beam_end";          // the beam cutting off.
        // --- Heavy weapons and shared devices ---
        internal const string Handover = "weapon.handover";         // a weapon handed over.
        internal const string GrenadeFire = "weapon.grenade_fire";  // a 40 mm grenade going out.
        internal const string GrenadeReload = "weapon.grenade_reload"; // a fresh grenade going in.
        internal const string GrenadeBurst = "weapon.grenade_burst"; // a grenade burst.
        internal const string WeaponReturn = "weapon.return";       // a weapon going back.
        internal const string TurretDeploy = "turret.deploy";       // a turret deploying.
        internal const string TurretIdle = "turret.idle";           // for a turret's life.
        internal const string TurretExpire = "turret.expire";       // a turret going down.
        internal const string TossSpin = "device.toss_spin";        // a tossed device tumbling.
        /// <summary>
        /// Plays without the tumbling loop.
        /// </summary>
        internal const string TossOne = "device.toss_one";
        internal const string RadarDeploy = "radar.deploy";         // the scanner deploying.
        internal const string RadarSweep = "radar.sweep";           // the scanner's sweep.
        /// <summary>
        /// The fan noise for the floodlight.
        /// </summary>
        internal const string FloodFan = "floodlight.fan";
        internal const string FloodOn = "floodlight.on";            // for the floodlight's life.
        internal const string MineLand = "mine.land";               // the mine coming down.
        internal const string MineTrigger = "mine.trigger";         // the mine tripping.
        internal const string MineExplode = "mine.explode";         // the charge going off.
        internal const string GlueLand = "glue.land";               // the projectile coming down.
        internal const string GlueTrigger = "glue.trigger";         // the charge going off.
        /// <summary>
        /// The recoilless weapon's shot, backblast and burst are three separate cues.
        /// </summary>
        internal const string RecoillessFire = "weapon.recoilless_fire";
        internal const string RecoillessBackblast = "weapon.recoilless_backblast";
        internal const string RecoillessBurst = "weapon.recoilless_burst";
        internal const string HomingFire = "weapon.homing_fire";
        /// <summary>
        /// Cues for the strafing run and the hunter round locking on.
        /// </summary>
        internal const string StrafeLine = "strike.strafe_line";
        internal const string StrafeImpact = "strike.strafe_impact";
        internal const string HunterLock = "strike.hunter_lock";
    }

    /// <summary>A sustained cue on its owner that plays for as long as <paramref name="keepWhile"/> holds.</summary>
    internal static void Loop(string cue, GameObject owner, Func<bool> keepWhile) => PartSounds.Arsenal?.Sustain(cue, owner, null, keepWhile);

    /// <summary>
    /// One positional cue at a point, with an optional late start and gain.
    /// </summary>
    internal static void PlayAt(string cue, Vector3 position, float start = 0f, float gain = 1f)
        => PartSounds.Arsenal?.Play(cue, position, start > 0f || gain != 1f ? new PlayOptions { StartSeconds = start, Gain = gain } : null);

    /// <summary>
    /// Prewarms the cues. Returns true when there is no library to warm.
    /// </summary>
    internal static bool Prewarm() => PartSounds.Arsenal?.Prewarm() ?? true;

    /// <summary>
    /// Shared by every self shot, so PlayShot does not allocate each time.
    /// </summary>
    private static readonly PlayOptions SelfOptions = new() { IsSelf = true };

    /// <summary>
    /// A shot or burst at a point. It plays as the local player's own sound when isSelf is true.
    /// </summary>
    internal static void PlayShot(string cue, Vector3 position, bool isSelf)
        => PartSounds.Arsenal?.Play(cue, position, isSelf ? SelfOptions : null);

    /// <summary>A cue attached to its owner, in the given dimension.</summary>
    internal static void PlayAttached(string cue, GameObject owner, int dimension, bool isSelf = false)
        => PartSounds.Arsenal?.Play(cue, owner, new PlayOptions { IsSelf = isSelf, Dimension = dimension });

    /// <summary>One cue that follows its owner, with an optional late start.</summary>
    internal static void PlayOn(string cue, GameObject owner, float start = 0f)
        => PartSounds.Arsenal?.Play(cue, owner, start > 0f ? new PlayOptions { StartSeconds = start } : null);
}
