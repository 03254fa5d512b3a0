/*
 * Supplies the boot message overlay's fixed data to ForgeUI: the text from a frame's words, the
 * beat timings, and the colours and sizes. The timings are on the message's own clock, which
 * starts at BootPlan.MessageStart, so two beats are derived from BootPlan's boot-clock constants.
 * The layout carries a keepout box built from the two gauge arcs.
 */
using System;
using ForgeUI;

namespace ForgeOrdnance.Frames;

/// <summary>The boot message and download overlay's beats, key colours, and sizes.</summary>
internal static class FrameBootMessage
{
    /// <summary>
    /// The area the boot message must leave clear: the two seated gauges' arcs, combined into one box.
    /// </summary>
    private static HudBox ArcKeepout()
    {
        // Both arcs take the same sizing arguments and differ only in side and final argument, so
        // a size changed here must change on the other line too, or the box will fit one gauge and
        // not the other.
        HudBox left = GaugeMath.ArcExtent(ArcSide.LeftCompass, 96f, 72f, 3.2f, 44f, 0f);
        HudBox right = GaugeMath.ArcExtent(ArcSide.RightTilt, 96f, 72f, 3.2f, 44f, 90f);
        // Taking the smaller left and bottom and the larger right and top gives one box covering
        // both arcs.
        return new HudBox(Math.Min(left.Left, right.Left), Math.Min(left.Bottom, right.Bottom), Math.Max(left.Right, right.Right), Math.Max(left.Top, right.Top));
    }

    /// <summary>Which words the lines show, and how full the armor reads.</summary>
    public static BootMessageWords Words(FrameWords words, int armorPercent) => new()
    {
        Header = words.LinkHeader,
        Stall = words.BootSync,
        Ok = words.BootOk,
        Message = words.Link,
        Down = words.Shutdown,
        Checks = new[] { words.BootSeal, FrameWords.Format(words.BootArmor, armorPercent), words.BootServos, words.BootWeapon, words.BootSensors },
    };

    /// <summary>
    /// Shifting to the message clock gives MessageLock = 2.35 − 0.85 = 1.50 and Duration = 3.05 −
    /// 0.85 ≈ 2.20. FillTimes and FillValues pair up index by index. CheckStarts has five entries,
    /// one for each of the five Checks in Words.
    /// </summary>
    public static readonly BootMessageBeats Beats = new()
    {
        IgniteEnd = 0.12f,
        BracketsStart = 0.04f, BracketsEnd = 0.20f,
        HeaderStart = 0.08f, HeaderEnd = 0.32f,
        FillTimes = new[] { 0.15f, 0.50f, 0.75f, 1.15f, 1.30f },
        FillValues = new[] { 0.00f, 0.35f, 0.48f, 0.92f, 1.00f },
        StallStart = 0.50f, StallEnd = 0.78f, BarFlash = 0.08f,
        CheckStarts = new[] { 0.42f, 0.58f, 0.74f, 0.90f, 1.06f },
        CheckType = 0.10f, CheckOk = 0.12f, CheckStamp = 0.08f,
        ChecksFade = 1.60f, ChecksGone = 1.80f,
        MessageStart = 1.32f,
        MessageLock = BootPlan.LinkLock - BootPlan.MessageStart,
        LockFlash = 0.07f, LockBurst = 0.25f, LockShake = 0.12f,
        FoldStart = 1.90f,
        Duration = BootPlan.Duration - BootPlan.MessageStart,
        DownStart = 0.06f, DownDecoded = 0.28f, DownEnd = 0.78f,
    };

    /// <summary>The box the boot message keeps clear of the gauges' arcs.</summary>
    public static readonly HudBox Keepout = ArcKeepout();

    /// <summary>Service green.</summary>
    public static readonly HudColour StatusGreen = new(0.30f, 0.95f, 0.48f, 1f);

    /// <summary>
    /// C# runs static initializers in textual order, so Keepout and StatusGreen must stay above
    /// this field. Otherwise Look would copy their default values.
    /// </summary>
    public static readonly BootMessageLook Look = new()
    {
        Accent = new HudColour(0.80f, 0.94f, 1f, 1f),
        Bright = new HudColour(0.957f, 0.965f, 0.957f, 1f),
        White = new HudColour(1f, 1f, 1f, 1f),
        SplitLeft = new HudColour(1f, 0.29f, 0.23f, 1f),
        SplitRight = new HudColour(0.25f, 0.85f, 1f, 1f),
        Stall = new HudColour(1f, 0.56f, 0.17f, 1f),
        Backing = new HudColour(0.016f, 0.03f, 0.047f, 0.62f),
        Down = new HudColour(1f, 0.25f, 0.20f, 1f),
        MessagePx = 50f, HeaderPx = 16f, CheckPx = 16f, CheckRow = 20f,
        BarWidth = 420f, Cells = 24, CellHeight = 6f, CellGap = 3f,
        HeaderY = 18f, CheckBase = 44f, LineY = 80f, MessageLift = 86f,
        Status = StatusGreen,
        Keepout = Keepout,
        DownPx = 64f,
        Width = 500f, Height = 320f,
    };
}
