/*
 * Derives sound cues for the suit's plate animation from per-frame, per-plate offsets in metres
 * and degrees, spaced step seconds apart. Opening times an unseal at the first plate to move,
 * steam at the first seam plate to move, and a slide at the median start. Closing times one hatch
 * close when the last moving plate settles, and Passed counts the time-sorted events a clock has
 * reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeOrdnance.Frames;

/// <summary>A sound, or a burst of steam, at a moment of the plate animation.</summary>
internal readonly record struct PlateEvent(float At, FrameSound? Sound, bool Steam = false);

/// <summary>Reads when the suit's plates start and stop moving from their sampled offsets
/// (per frame, per plate), and times the sounds from that.</summary>
internal static class PlateTimeline
{
    public const float StillMetres = 0.0005f;
    public const float StillDegrees = 0.2f;

    public static PlateEvent[] Opening(float[][] metres, float[][] degrees, bool[] seam, float step)
    {
        // The plate count comes from frame 0; every frame and the seam array need at least that
        // many entries.
        var plates = metres.Length != 0 ? metres[0].Length : 0;
        var first = float.MaxValue;
        var firstSeam = float.MaxValue;
        var starts = new List<float>();
        for (var plate = 0; plate < plates; plate++)
        {
            // A start is the plate's last still frame times step: still through frame 11 and
            // moving at 12, with step 1/30, gives 0.367 s. Plates that never move are skipped.
            var frame = Unlock(metres, degrees, plate);
            if (frame < 0) continue;
            var at = frame * step;
            first = Math.Min(first, at);
            if (seam[plate]) firstSeam = Math.Min(firstSeam, at);
            starts.Add(at);
        }
        starts.Sort();

        var events = new List<PlateEvent>();
        if (first < float.MaxValue) events.Add(new PlateEvent(first, FrameSound.Unseal));
        if (firstSeam < float.MaxValue) events.Add(new PlateEvent(firstSeam, null, true));
        // The slide sits at the middle start, the upper one for an even count, so starts 0.1, 0.2,
        // 0.4 and 0.5 give 0.4.
        if (starts.Count > 0) events.Add(new PlateEvent(starts[starts.Count / 2], FrameSound.PlateSlide));
        return events.OrderBy(e => e.At).ToArray();
    }

    public static PlateEvent[] Closing(float[][] metres, float[][] degrees, float step)
    {
        var plates = metres.Length != 0 ? metres[0].Length : 0;
        var latest = -1f;
        for (var plate = 0; plate < plates; plate++)
        {
            // Motion begins after the last frame matching frame 0, and a plate that never departs
            // from frame 0 is skipped. It settles at the first later frame whose offsets are
            // within the still limits, measured absolutely rather than against frame 0.
            var lastStill = -1;
            for (var frame = 1; frame < metres.Length && lastStill < 0; frame++)
                if (!Same(metres, degrees, plate, frame, 0)) lastStill = frame - 1;
            if (lastStill < 0) continue;

            for (var frame = lastStill + 1; frame < metres.Length; frame++)
            {
                if (metres[frame][plate] <= StillMetres && degrees[frame][plate] <= StillDegrees)
                {
                    latest = Math.Max(latest, frame * step);
                    break;
                }
            }
        }
        return latest < 0f ? Array.Empty<PlateEvent>() : new[] { new PlateEvent(latest, FrameSound.HatchClose) };
    }

    /// <summary>How many of the events have happened by this time.</summary>
    public static int Passed(PlateEvent[] events, float seconds)
    {
        var count = 0;
        while (count < events.Length && events[count].At <= seconds) count++;
        return count;
    }

    private static int Unlock(float[][] metres, float[][] degrees, int plate)
    {
        for (var frame = 0; frame < metres.Length; frame++)
            if (metres[frame][plate] > StillMetres || degrees[frame][plate] > StillDegrees)
                return Math.Max(0, frame - 1);
        return -1;
    }

    private static bool Same(float[][] metres, float[][] degrees, int plate, int frame, int other)
        => Math.Abs(metres[frame][plate] - metres[other][plate]) <= StillMetres
           && Math.Abs(degrees[frame][plate] - degrees[other][plate]) <= StillDegrees;
}
