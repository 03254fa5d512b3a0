// Stand-in for ForgeUI (UI kit): the cockpit HUD's plain values and maths (boxes, colours, arcs, visor cracks, power-on timeline, boot message).
using System;

namespace ForgeUI
{
    /// <summary>A screen box in HUD pixels.</summary>
    public readonly struct HudBox
    {
        public HudBox(float left, float bottom, float right, float top)
        {
            Left = left;
            Bottom = bottom;
            Right = right;
            Top = top;
        }

        public float Left { get; }
        public float Bottom { get; }
        public float Right { get; }
        public float Top { get; }

        public override string ToString() => $"({Left:0.#}, {Bottom:0.#})-({Right:0.#}, {Top:0.#})";
    }

    public readonly struct HudColour
    {
        public HudColour(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }
    }

    /// <summary>Where an arc gauge sits around the crosshair.</summary>
    public enum ArcSide { LowerLeft, LowerRight, LeftCompass, RightTilt }

    public static class GaugeMath
    {
        /// <summary>
        /// The box an arc gauge covers, around the crosshair: the ring between the inner and outer radius, from
        /// <paramref name="startDegrees"/> + <paramref name="gapDegrees"/> over <paramref name="sweepDegrees"/>
        /// (angles counter-clockwise from the right), mirrored to the left for the left-hand sides.
        /// </summary>
        public static HudBox ArcExtent(ArcSide side, float outerRadius, float innerRadius, float gapDegrees,
            float sweepDegrees, float startDegrees)
        {
            bool left = side is ArcSide.LowerLeft or ArcSide.LeftCompass;
            float from = startDegrees + gapDegrees, to = from + sweepDegrees;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            void Take(float degrees)
            {
                double a = degrees * Math.PI / 180.0;
                foreach (float r in new[] { innerRadius, outerRadius })
                {
                    float x = (float)(Math.Cos(a) * r), y = (float)(Math.Sin(a) * r);
                    if (left) x = -x;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }
            }
            Take(from);
            Take(to);
            // The ring's extremes at the right angles it passes.
            for (int quarter = (int)Math.Ceiling(from / 90f); quarter * 90f < to; quarter++) Take(quarter * 90f);
            return new HudBox(minX, minY, maxX, maxY);
        }
    }

    public static class VisorMath
    {
        /// <summary>How cracked the visor shows for an armour fraction: none above half, full at zero.</summary>
        public static float CracksFor(float armorFraction)
            => Ease.Clamp01((0.5f - armorFraction) / 0.5f);
    }

    /// <summary>The power-on fold's timings, in seconds.</summary>
    public sealed class PowerOnRhythm
    {
        /// <summary>One start per stagger group.</summary>
        public float[] Starts { get; set; } = Array.Empty<float>();
        public float ShiftSeconds { get; set; }
        public float SeamHold { get; set; }
        public float SeamFade { get; set; }
        public float DownStep { get; set; }
        public float DownShiftSeconds { get; set; }
        public float DownClearStart { get; set; }
        public float DownClear { get; set; }
    }

    /// <summary>
    /// The power-on fold over its panels: each panel belongs to a stagger group; a group shifts into place from its
    /// start over ShiftSeconds, and on the power-down leaves in reverse group order, DownStep apart, over
    /// DownShiftSeconds.
    /// </summary>
    public sealed class PowerOnTimeline
    {
        public PowerOnTimeline(int[] groupOfPanel, PowerOnRhythm rhythm)
        {
            Rhythm = rhythm;
        }

        public PowerOnRhythm Rhythm { get; }
        public int Groups => Rhythm.Starts.Length;

        public float GroupStart(int group) => Rhythm.Starts[group];

        /// <summary>When every group has shifted into place.</summary>
        public float Assembled
        {
            get
            {
                float last = 0f;
                foreach (float start in Rhythm.Starts) last = Math.Max(last, start);
                return last + Rhythm.ShiftSeconds;
            }
        }

        /// <summary>How far a group has shifted in, 0..1, at a moment of the power-on.</summary>
        public float UpGroup(int group, float t) => Ease.Smoothstep((t - GroupStart(group)) / Rhythm.ShiftSeconds);

        /// <summary>
        /// A group's height on the power-down, 1 (in place) to 0 (gone), at a moment of it: the last group leaves first;
        /// from DownClearStart everything clears over DownClear.
        /// </summary>
        public float DownGroup(int group, float d)
        {
            float start = (Groups - 1 - group) * Rhythm.DownStep;
            float height = 1f - Ease.Smoothstep((d - start) / Rhythm.DownShiftSeconds);
            if (d >= Rhythm.DownClearStart)
                height *= 1f - Ease.Clamp01((d - Rhythm.DownClearStart) / Rhythm.DownClear);
            return height;
        }
    }

    public sealed class BootMessageWords
    {
        public string Header { get; set; } = "";
        public string Stall { get; set; } = "";
        public string Ok { get; set; } = "";
        public string Message { get; set; } = "";
        public string Down { get; set; } = "";
        public string[] Checks { get; set; } = Array.Empty<string>();
    }

    /// <summary>The boot message's beats, in seconds on its own clock.</summary>
    public sealed class BootMessageBeats
    {
        public float IgniteEnd { get; set; }
        public float BracketsStart { get; set; }
        public float BracketsEnd { get; set; }
        public float HeaderStart { get; set; }
        public float HeaderEnd { get; set; }
        public float[] FillTimes { get; set; } = Array.Empty<float>();
        public float[] FillValues { get; set; } = Array.Empty<float>();
        public float StallStart { get; set; }
        public float StallEnd { get; set; }
        public float BarFlash { get; set; }
        public float[] CheckStarts { get; set; } = Array.Empty<float>();
        public float CheckType { get; set; }
        public float CheckOk { get; set; }
        public float CheckStamp { get; set; }
        public float ChecksFade { get; set; }
        public float ChecksGone { get; set; }
        public float MessageStart { get; set; }
        public float MessageLock { get; set; }
        public float LockFlash { get; set; }
        public float LockBurst { get; set; }
        public float LockShake { get; set; }
        public float FoldStart { get; set; }
        public float Duration { get; set; }
        public float DownStart { get; set; }
        public float DownDecoded { get; set; }
        public float DownEnd { get; set; }
    }

    public sealed class BootMessageLook
    {
        public HudColour Accent { get; set; }
        public HudColour Bright { get; set; }
        public HudColour White { get; set; }
        public HudColour SplitLeft { get; set; }
        public HudColour SplitRight { get; set; }
        public HudColour Stall { get; set; }
        public HudColour Backing { get; set; }
        public HudColour Down { get; set; }
        public HudColour Status { get; set; }
        public float MessagePx { get; set; }
        public float HeaderPx { get; set; }
        public float CheckPx { get; set; }
        public float CheckRow { get; set; }
        public float BarWidth { get; set; }
        public int Cells { get; set; }
        public float CellHeight { get; set; }
        public float CellGap { get; set; }
        public float HeaderY { get; set; }
        public float CheckBase { get; set; }
        public float LineY { get; set; }
        public float MessageLift { get; set; }
        public HudBox Keepout { get; set; }
        public float DownPx { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }
}
