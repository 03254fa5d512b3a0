using System;

namespace ForgeOrdnance.Frames;

/// <summary>
/// The suit-up, the exit and the eject as lengths of time: where each plate clip stands at a
/// given moment, and when the pilot and the controls are handed over.
/// </summary>
internal static class FrameSequence
{
    /// <summary>
    /// How long after the start of the suit-up the controls open: the plates start to close at
    /// <see cref="Black"/> and the boot takes the rest.
    /// </summary>
    public static readonly float EnterSeconds = Black + BootPlan.Default.ControlsAt;

    /// <summary>When the plates start to close on entering, and the pilot stops being shown.</summary>
    public const float Black = 1.9f;

    /// <summary>How long the entering fade runs, ending at <see cref="Black"/>.</summary>
    public const float FadeSeconds = 0.3f;

    /// <summary>
    /// This is tied to Black, so the plates start closing at the same moment the pilot stops being
    /// shown.
    /// </summary>
    public const float CloseStart = Black;

    public const float CockpitBack = 0.3f;

    public const float ExitClearance = 1f;

    /// <summary>
    /// This is tied to Black, which is the same bound EnterPlates gives the opening clip. The
    /// suit-up's opening clip is therefore squeezed to finish by the moment the closing starts.
    /// </summary>
    public const float OpenBy = Black;

    public const float LandSettleSeconds = 1.5f;

    public const float NearClip = 0.02f;

    public const float HandBackSeconds = 0.25f;

    public const float ExitOpenStart = 0;

    /// <summary>By when the exit's opening clip has played through, in seconds into the exit.</summary>
    public const float ExitClipStart = 0.78f;

    public const float ExitSeconds = 2.0466666f;

    /// <summary>When the pilot steps out during the exit: the opening clip has played through and his body takes over.</summary>
    public const float EjectStepAt = ExitClipStart;

    /// <summary>The pilot's way out seen from outside, from the step out until his feet touch the ground.</summary>
    public static class Cloud
    {
        public const float Total = EjectStepAt + PilotMotion.Land;
    }

    /// <summary>How long after landing the plates start to close.</summary>
    public const float CloseAfterLand = 0.2f;

    /// <summary>When the eject's plates start to open, as a fraction of the eject's seconds.</summary>
    private const float EjectOpenStart = 0.05f;

    /// <summary>By when the eject's plates are open, as a fraction of the eject's seconds.</summary>
    private const float EjectOpenBy = 0.31f;

    /// <summary>When the eject's plates start to close, as a fraction of the eject's seconds.</summary>
    private const float EjectCloseStart = 0.6f;

    /// <summary>By when the eject's plates are closed, as a fraction of the eject's seconds.</summary>
    private const float EjectCloseBy = 0.98f;

    /// <summary>
    /// Where on its own keys a clip stands at <paramref name="elapsed"/> when it starts at
    /// <paramref name="start"/> and has played through by <paramref name="by"/> at the latest.
    /// </summary>
    public static float Play(float elapsed, float start, float by, float length) =>
        length <= 0
        ? 0
        : Math.Clamp((elapsed - start) * Math.Max(1, length / Math.Max(0.001F, by - start)),
                     0, length);

    /// <summary>
    /// The key a plate stands on: the opening clip until <paramref name="closeStart"/>, the
    /// closing clip from then on.
    /// </summary>
    private static PlatePose Plates(float elapsed, float openStart, float openBy, float closeStart, float closeBy, float openLength, float closeLength)
    {
        // The closing clip takes over at exactly closeStart. For the suit-up, the opening window
        // ends at Black, which is also closeStart, so the opening clip has already played through
        // by the switch. For the eject, the open clip holds on its last key from 0.31 to 0.6 of
        // the seconds.
        if (elapsed >= closeStart)
        {
            // Play only ever speeds a clip up so that it ends by closeBy, and never slows it. For
            // example, a 3 s close clip starting at 1.9 with closeBy 2.9 plays at 3x speed and
            // finishes at 2.9. A 0.5 s clip plays at normal speed and ends at 2.4, then holds on
            // its last key.
            return new PlatePose(true, Play(elapsed, closeStart, closeBy, closeLength));
        }
        // Before openStart, the clamp in Play keeps the time at 0, so the plate stays on the
        // opening clip's first key. A clip length of zero or less always gives 0.
        return new PlatePose(false, Play(elapsed, openStart, openBy, openLength));
    }

    /// <summary>
    /// The key the plates stand on at <paramref name="elapsed"/> seconds after the suit-up
    /// started, with both clip lengths known.
    /// </summary>
    public static PlatePose EnterPlates(float elapsed, float openLength, float closeLength) =>
        Plates(elapsed, 0, Black, Black, EnterSeconds, openLength, closeLength);

    /// <summary>Whether the controls are open, once the suit-up is over.</summary>
    public static bool ControlsOpen(float elapsed) => elapsed >= EnterSeconds;

    /// <summary>
    /// The key the plates stand on during the exit: the opening clip plays through by
    /// <see cref="ExitClipStart"/> and holds open thereafter.
    /// </summary>
    public static PlatePose ExitPlates(float elapsed, float openLength) =>
        new(false, Play(elapsed, ExitOpenStart, ExitClipStart, openLength));

    /// <summary>
    /// The key the plates stand on after landing: held open until <see cref="CloseAfterLand"/>,
    /// then closing. <c>null</c> once the close clip is over.
    /// </summary>
    public static PlatePose? ClosePlates(float sinceLanding, float openLength, float closeLength) =>
        sinceLanding < CloseAfterLand
        ? new PlatePose(false, openLength)
        : sinceLanding - CloseAfterLand is var at && at < closeLength
        ? new PlatePose(true, at)
        : null;

    /// <summary>
    /// Eject's plate key at <c>t</c>, a fraction of the effect's <paramref name="seconds"/>.
    /// </summary>
    public static PlatePose EjectPlates(float t, float seconds, float openLength, float closeLength) =>
        Plates(t * seconds, EjectOpenStart * seconds, EjectOpenBy * seconds, EjectCloseStart * seconds, EjectCloseBy * seconds, openLength, closeLength);

    /// <summary>The pilot is shown while entering until the plates start to close.</summary>
    public static bool PilotShownEntering(float elapsed) => elapsed < Black;

    /// <summary>The pilot is shown while exiting once the opening clip has played through.</summary>
    public static bool PilotShownExiting(float elapsed) => elapsed >= ExitClipStart;

    /// <summary>
    /// How far the entering fade has gone, over the last 0.3 s before <see cref="Black"/>.
    /// </summary>
    public static float EnterFade(float elapsed)
    {
        // The fade runs from 1.6 s to 1.9 s, ending exactly at Black.
        // For example, an elapsed time of 1.6 or less gives 0, 1.75 gives 0.5, and 1.9 or more
        // gives 1. The clamp keeps the result at 1 after Black, so the pilot stays fully faded
        // once hidden.
        return Math.Clamp((elapsed - (Black - FadeSeconds)) / FadeSeconds, 0, 1);
    }

    /// <summary>
    /// The point <paramref name="ahead"/> metres ahead of <paramref name="x"/>/<paramref name="z"/>
    /// at heading <paramref name="yawDegrees"/>.
    /// </summary>
    public static void Ahead(
        float x, float z, float yawDegrees, float ahead, out float ax, out float az)
    {
        // The heading is given in degrees, while MathF.Sin and MathF.Cos take radians.
        var yawRadians = yawDegrees * MathF.PI / 180;

        // Sine goes on x and cosine on z, so a heading of 0 points along +z and a heading of 90
        // points along +x. For example, starting from (0, 0) at a heading of 90 with ahead set to
        // 2, the result is about (2, 0).
        ax = x + (MathF.Sin(yawRadians) * ahead);
        // A negative ahead value gives the point behind rather than in front.
        az = z + (MathF.Cos(yawRadians) * ahead);
    }
}

/// <summary>
/// Where a plate stands. <c>Closing</c> is which clip plays; <c>Time</c> is how far into it.
/// </summary>
internal readonly record struct PlatePose(bool Closing, float Time);

/// <summary>
/// The cue key each <see cref="FrameSound"/> plays.
/// </summary>
internal static class FrameSounds
{
    /// <summary>
    /// Which of the two siege sounds plays, from whether the stance is on.
    /// </summary>
    public static FrameSound Siege(bool sieged) => sieged ? FrameSound.SiegeOn : FrameSound.SiegeOff;

    /// <summary>
    /// One entry per <see cref="FrameSound"/> and the cue key it plays.
    /// </summary>
    public static readonly Entry[] Table = new[]
    {
        new Entry(FrameSound.Footstep,      "exo.footstep"),
        new Entry(FrameSound.Boot,          "exo.visor_boot"),
        new Entry(FrameSound.VoiceReady,    "exo.voice_ready"),
        new Entry(FrameSound.Servo,         "exo.servo_loop"),
        new Entry(FrameSound.Alarm,         "exo.damage_alarm"),
        new Entry(FrameSound.Destroyed,     "exo.destroyed"),
        new Entry(FrameSound.Boost,         "exo.boost"),
        new Entry(FrameSound.ShieldUp,      "exo.shield_up"),
        new Entry(FrameSound.ShieldHit,     "exo.shield_hit"),
        new Entry(FrameSound.ShieldDown,    "exo.shield_down"),
        new Entry(FrameSound.Rocket,        "exo.rocket"),
        new Entry(FrameSound.PlateSlide,    "exo.plate_slide"),
        new Entry(FrameSound.HatchClose,    "exo.hatch_close"),
        new Entry(FrameSound.HudSection,    "exo.hud_section"),
        new Entry(FrameSound.Unseal,        "exo.unseal"),
        new Entry(FrameSound.PowerDown,     "exo.power_down"),
        new Entry(FrameSound.Jump,          "exo.jump"),
        new Entry(FrameSound.ReloadStart,   "exo.reload_start"),
        new Entry(FrameSound.ReloadDone,    "exo.reload_done"),
        new Entry(FrameSound.DryFire,       "exo.dry_fire"),
        new Entry(FrameSound.BoostEnd,      "exo.boost_end"),
        new Entry(FrameSound.SiegeOn,       "exo.siege_on"),
        new Entry(FrameSound.SiegeOff,      "exo.siege_off"),
        new Entry(FrameSound.BreachHit,     "exo.breach_hit"),
        new Entry(FrameSound.ShoveHit,      "exo.shove_hit"),
        new Entry(FrameSound.ArmorHit,      "exo.armor_hit"),
        new Entry(FrameSound.HoldComplete,  "ui.hold_complete"),
        new Entry(FrameSound.HoldCancel,    "ui.hold_cancel"),
        new Entry(FrameSound.Land,          "exo.land"),
        new Entry(FrameSound.RocketBlast,   "exo.rocket_blast"),
        new Entry(FrameSound.SiegeBolt,     "exo.siege_bolt"),
        new Entry(FrameSound.Landing,       "exo.landing"),
        new Entry(FrameSound.SiegeDeploy,   "exo.siege_deploy"),
    };

    /// <summary>One <see cref="FrameSound"/> and the cue key it plays.</summary>
    internal readonly record struct Entry(FrameSound Sound, string Cue);
}

/// <summary>
/// The exo's weapon: its gear, magazine and reserve, and multipliers on damage, recoil and
/// reload.
/// </summary>
internal sealed record WeaponSpec(
    uint Gear, float DamageMultiplier, int Magazine, int Reserve,
    float RecoilMultiplier, float ReloadMultiplier);

/// <summary>
/// Walking and sprinting speed, jump, and the length and recovery of the sprint.
/// </summary>
internal sealed record MovementSpec(
    float Walk, float Sprint, float Jump, float SprintSeconds, float SprintRecovery);

/// <summary>
/// One part of the opening, matched by node name, and whether it is a seam.
/// </summary>
internal sealed record OpeningPart(string Node, bool Seam);

/// <summary>
/// The opening's parts.
/// </summary>
internal sealed record OpeningSpec(OpeningPart[] Parts);

/// <summary>
/// One animated shell bone and the body bone it belongs to.
/// </summary>
/// <param name="Bone">a glb node name</param>
internal sealed record ShellBone(string Bone, FrameBodyBone Body);
