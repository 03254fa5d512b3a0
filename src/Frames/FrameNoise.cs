using System;

namespace ForgeOrdnance.Frames;

/// <summary>How far a suit's landing is heard.</summary>
internal static class FrameNoise
{
    /// <summary>
    /// The landing is heard this many times as far as the game notices a player moving, the same
    /// factor a pilot's own noise is scaled by (Noise.Scale).
    /// </summary>
    public const float LandingLoudness = 2f;

    public static float LandingRadius(float movementDetectionDistance) =>
        Math.Max(0f, movementDetectionDistance) * LandingLoudness;
}
