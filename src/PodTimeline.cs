namespace ForgeOrdnance;

/// <summary>The timeline of a pod's arrival, in seconds.</summary>
internal static class PodTimeline
{
    /// <summary>When the pod opens after the impact.</summary>
    internal const float PodOpenAfterImpact = 3.4f;

    /// <summary>How long the pod takes to fall.</summary>
    internal const float FallSeconds = 1.1f;

    /// <summary>The pause after the impact before stocking.</summary>
    internal const float StockAfterImpact = 0.4f;

    /// <summary>The delay before the contents appear.</summary>
    internal const float StockDelay = 1.5f;

    /// <summary>How long the pod takes to sink.</summary>
    internal const float SinkSeconds = 0.3f;
}
