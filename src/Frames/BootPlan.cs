using System;
using ForgeUI;

namespace ForgeOrdnance.Frames;

/// <summary>When each part of the power-on arrives: the shell's group tones, the boot message, and each cockpit report.</summary>
internal sealed class BootPlan
{
    /// <summary>Where the boot message begins on the boot's own clock.</summary>
    public const float MessageStart = 0.85f;

    /// <summary>When the link locks on the boot's own clock.</summary>
    public const float LinkLock = 2.35f;

    /// <summary>When the whole power-on has settled on the boot's own clock.</summary>
    public const float Duration = 3.0500002f;

    /// <summary>
    /// This is indexed by the CockpitPart byte value, so it needs CockpitParts.Count entries in
    /// report order.
    /// </summary>
    private readonly float[] _reports;

    private BootPlan(float[] starts, float[] reports)
    {
        _reports = reports;
        // ControlsAt is the largest start, floored at 0. With the default starts that gives 0.95.
        Timeline = FrameBootScreen.Timeline(starts);
        float latest = 0f;
        foreach (float start in starts)
        {
            latest = Math.Max(latest, start);
        }
        ControlsAt = latest;
    }

    /// <summary>The shell's fold over this plan's group start times.</summary>
    public PowerOnTimeline Timeline { get; }

    /// <summary>The latest group start, from which the controls are live.</summary>
    public float ControlsAt { get; }

    /// <summary>
    /// Assembled comes from the timeline, so it follows the start times. LinkSteady and Settled are
    /// fixed and do not.
    /// </summary>
    public float Assembled => Timeline.Assembled;

    /// <summary>
    /// These two are on the boot clock. MessageAt subtracts 0.85 to put them on the message clock,
    /// giving 1.5 and 2.2.
    /// </summary>
    public float LinkSteady => LinkLock;

    public float Settled => Duration;

    /// <summary>A moment on the boot's clock as a moment on the boot message's clock.</summary>
    public static float MessageAt(float boot) => boot - MessageStart;

    /// <summary>When a stagger group's tone starts.</summary>
    public float ToneAt(int group) => Timeline.GroupStart(group);

    /// <summary>When a cockpit part reports in.</summary>
    public float ReportAt(CockpitPart part) => _reports[(byte)part];

    /// <summary>Whether a cockpit part has reported in by this moment.</summary>
    public bool Shown(CockpitPart part, float s) => s >= ReportAt(part);

    /// <summary>
    /// There is one start per stagger group, so the length must equal FrameBootScreen.Groups, which
    /// is 5.
    /// </summary>
    public static readonly float[] DefaultStarts = { 0.20f, 0.36f, 0.56f, 0.74f, 0.95f };

    /// <summary>
    /// There are seven entries, one per CockpitPart, indexed by its byte value. They are not in
    /// ascending order: part 6 reports last, at 2.01.
    /// </summary>
    public static readonly float[] DefaultReports = { 0.48f, 0.86f, 1.17f, 1.26f, 1.08f, 0.94f, 2.01f };

    /// <summary>
    /// This is built from the shared arrays without copying them, so editing DefaultStarts or
    /// DefaultReports changes Default too.
    /// </summary>
    public static readonly BootPlan Default = new(DefaultStarts, DefaultReports);
}
