/*
 * Scales a pilot's noise by 2 under this plugin's lease. It also derives the landing noise radius
 * from the game's default movement detection distance; a missing block logs once and gives radius
 * 0.
 */
using GameData;

namespace ForgeOrdnance.Frames;

internal static class Noise
{
    private const string DefaultDetection = "DefaultDetection";

    internal static ForgeCore.PlayerNoiseLease Scale(Player.PlayerAgent pilot) =>
        ForgeCore.PlayerNoise.Scale(pilot, 2f, "EvtaNix.ForgeOrdnance");

    internal static float LandingRadius()
    {
        var detection = GameDataBlockBase<EnemyDetectionDataBlock>.GetBlock(DefaultDetection);
        if (detection == null)
        {
            Plugin.Logger.ErrorOnce("Exosuit landing noise: the game has no DefaultDetection enemy detection block, so the landing makes no noise.");
            return 0f;
        }
        return FrameNoise.LandingRadius(detection.movementDetectionDistance);
    }
}
