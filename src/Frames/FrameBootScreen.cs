using ForgeUI;

namespace ForgeOrdnance.Frames;

/// <summary>The shell's ten exact faces, seventeen seams, five stagger groups, and the numbers every caller shares.</summary>
internal static class FrameBootScreen
{
    /// <summary>How many faces the shell has.</summary>
    public const int PanelCount = 10;

    /// <summary>How many cut edges the faces share among themselves.</summary>
    public const int SeamCount = 17;

    /// <summary>How many tones the faces stagger across.</summary>
    public const int Groups = 5;

    /// <summary>
    /// The boot-screen timings below are in seconds and are handed unchanged to PowerOnRhythm by
    /// Timeline.
    /// </summary>
    public const float ShiftSeconds = 0.4f;
    public const float SeamHold = 0.12f;
    public const float SeamFade = 0.16f;
    public const float DownStep = 0.12f;
    public const float DownShiftSeconds = 0.3f;
    public const float DownClear = 0.15f;
    /// <summary>
    /// DownDark is not passed into the rhythm by Timeline.
    /// </summary>
    public const float DownDark = 0.78f;
    /// <summary>
    /// 1.8966666 plus DownClear 0.15 gives DownSeconds, 2.0466666, so the clear phase ends exactly
    /// when the power-down does.
    /// </summary>
    public const float DownClearStart = 1.8966666f;
    public const float DownSeconds = 2.0466666f;

    /// <summary>A face's vertex count.</summary>
    public static int VertexCount(int p) => Poly[p].Length / 2;
    /// <summary>
    /// Vertex k of face p sits at row indices 2k and 2k+1. For example, face 1, vertex 2 is (0.645,
    /// 0.140).
    /// </summary>
    public static float X(int p, int k) => Poly[p][k * 2];
    public static float Y(int p, int k) => Poly[p][k * 2 + 1];

    /// <summary>The <paramref name="i"/>th seam of the union.</summary>
    public static void Seam(int i, out float x0, out float y0, out float x1, out float y1)
    {
        // Each row holds x0, y0, x1, y1. An index outside 0..SeamCount-1 throws.
        float[] s = Seams[i];
        x0 = s[0];
        y0 = s[1];
        x1 = s[2];
        y1 = s[3];
    }

    /// <summary>The fold's own motion over a set of group start times, rather than a second set of numbers beside it.</summary>
    public static PowerOnTimeline Timeline(float[] starts) => new(Group, new PowerOnRhythm
    {
        Starts = starts,
        ShiftSeconds = ShiftSeconds,
        SeamHold = SeamHold,
        SeamFade = SeamFade,
        DownStep = DownStep,
        DownShiftSeconds = DownShiftSeconds,
        DownClearStart = DownClearStart,
        DownClear = DownClear,
    });

    /// <summary>
    /// The faces, one per row: each polygon's vertices as x, y pairs. The wrap vertex stays unrepeated, matching the
    /// shapes' convention.
    /// </summary>
    private static readonly float[][] Poly =
    {
        [0.250f, 0.760f, 0.750f, 0.760f, 0.757f, 0.620f, 0.645f, 0.380f, 0.355f, 0.380f, 0.243f, 0.620f],
        [0.355f, 0.380f, 0.645f, 0.380f, 0.645f, 0.140f, 0.355f, 0.140f],
        [0.000f, 1.000f, 1.000f, 1.000f, 0.750f, 0.760f, 0.250f, 0.760f],
        [0.355f, 0.140f, 0.645f, 0.140f, 0.660f, 0.000f, 0.340f, 0.000f],
        [0.000f, 0.500f, 0.243f, 0.620f, 0.355f, 0.380f, 0.000f, 0.120f],
        [1.000f, 0.120f, 0.645f, 0.380f, 0.757f, 0.620f, 1.000f, 0.500f],
        [0.000f, 1.000f, 0.250f, 0.760f, 0.243f, 0.620f, 0.000f, 0.500f],
        [1.000f, 0.500f, 0.757f, 0.620f, 0.750f, 0.760f, 1.000f, 1.000f],
        [0.000f, 0.120f, 0.355f, 0.380f, 0.355f, 0.140f, 0.340f, 0.000f, 0.000f, 0.000f],
        [1.000f, 0.000f, 0.660f, 0.000f, 0.645f, 0.140f, 0.645f, 0.380f, 1.000f, 0.120f],
    };

    /// <summary>
    /// The seams, one per row: 17 × 4, the two ends of a cut along a shared edge between two polygons. Together
    /// they are exactly the polygons' shared edges, which is what lets the power-on fold them tight first
    /// and what the fold's motion still moves along.
    /// </summary>
    private static readonly float[][] Seams =
    {
        [0.250f, 0.760f, 0.750f, 0.760f],
        [0.750f, 0.760f, 0.757f, 0.620f],
        [0.757f, 0.620f, 0.645f, 0.380f],
        [0.645f, 0.380f, 0.645f, 0.140f],
        [0.645f, 0.140f, 0.355f, 0.140f],
        [0.355f, 0.140f, 0.355f, 0.380f],
        [0.355f, 0.380f, 0.243f, 0.620f],
        [0.243f, 0.620f, 0.250f, 0.760f],
        [0.250f, 0.760f, 0.000f, 1.000f],
        [0.750f, 0.760f, 1.000f, 1.000f],
        [0.243f, 0.620f, 0.000f, 0.500f],
        [0.757f, 0.620f, 1.000f, 0.500f],
        [0.355f, 0.380f, 0.000f, 0.120f],
        [0.645f, 0.380f, 1.000f, 0.120f],
        [0.355f, 0.140f, 0.340f, 0.000f],
        [0.645f, 0.140f, 0.660f, 0.000f],
        [0.645f, 0.380f, 0.355f, 0.380f],
    };

    /// <summary>Which stagger group assembles each face, in <see cref="Poly"/>'s order.</summary>
    private static readonly int[] Group = { 0, 0, 1, 1, 2, 2, 3, 3, 4, 4 };
}
