using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// When each piece of a delivery happens, in seconds after it arrives.
/// </summary>
internal static class DeliveryTiming
{
    /// <summary>
    /// The prop starts this far above its resting point plus SinkDepth and falls in a straight line
    /// over FallSeconds.
    /// </summary>
    internal const float FallHeight = 40;
    internal const float FallSeconds = 1.1f;
    internal const float IncomingStart = 0.66999996f;
    internal const float SinkDepth = 0.25f;
    /// <summary>After the fall: the prop settles SinkDepth down onto its
    /// landing point over this long.</summary>
    internal const float SinkSeconds = 0.3f;
    /// <summary>
    /// The doors open this long after the fall ends; the unlatch cue comes UnlatchLead earlier, at
    /// 1.1 + 3.4 - 1.2 = 3.3 s after arrival.
    /// </summary>
    internal const float PodOpenAfterImpact = 3.4f;
    internal const float UnlatchLead = 1.2f;
    internal const float DoorSeconds = 1.4f;
    internal const float ItemsAfterOpen = 1.6f;
    /// <summary>How long an emptied pod stays before it leaves.</summary>
    internal const float PodLingerAfterEmpty = 15f;
    /// <summary>How long the leave takes.</summary>
    internal const float LeaveSeconds = 2.5f;

    internal static float ContentsOpenDelay => 6.1f;

    /// <summary>
    /// Example: FallSeconds 1.1 plus a burrow of 0.8 and a hold of 0.5 gives a lid at 2.4 s.
    /// </summary>
    internal static float LidDelay(BurrowSpec burrow)
        => FallSeconds + burrow.BurrowSeconds + burrow.HoldSeconds;

    /// <summary>
    /// The head rises once the lid has finished clearing.
    /// </summary>
    internal static float HeadRiseDelay(BurrowSpec burrow)
        => LidDelay(burrow) + burrow.LidClearSeconds;

    /// <summary>The pod's rotation: 90 degrees off the given yaw. Only the yaw
    /// is used, so the pod stays upright.</summary>
    internal static Quaternion PodRotation(float yaw) => Quaternion.Euler(0f, yaw + 90f, 0f);
}
