/*
 * Gives other code access to deliveries: arrival delays, pod rotation and bay lookups, starting
 * and finding pods and shells, and host-only scheduling, pickup watching and claim opening that
 * throw on clients. OrdnancePodBay.Fit and PodBayFit place a model inside a bay. They cancel the
 * parent's scale and search lean angles for the largest scale that fits. OrdnancePod and
 * OrdnanceShell wrap internal delivery objects and expose events whose delegates internal code
 * reads back through the On properties to raise them. OrdnanceImpactNoise makes a host-side noise
 * at a touchdown point.
 */
namespace ForgeOrdnance;

public static class OrdnanceDelivery
{
    /// <summary>
    /// Each delay goes through ArrivalPlan.ContentsAfter with the arrival mode, so one base timing
    /// is shifted per mode.
    /// </summary>
    public static float PodContentsDelay(OrdnanceArrivalMode arrival) =>
        ArrivalPlan.ContentsAfter(arrival, DeliveryTiming.ContentsOpenDelay);

    public static float ShellRiseDelay(OrdnanceArrivalMode arrival, BurrowSpec burrow) =>
        ArrivalPlan.ContentsAfter(arrival, DeliveryTiming.HeadRiseDelay(burrow));

    /// <summary>
    /// Ready time is the head's rise delay plus its HeadSeconds, with the sum shifted by the
    /// arrival mode.
    /// </summary>
    public static float ShellReadyDelay(OrdnanceArrivalMode arrival, BurrowSpec burrow) =>
        ArrivalPlan.ContentsAfter(arrival, DeliveryTiming.HeadRiseDelay(burrow) + burrow.HeadSeconds);

    public static int PodAnchorCount => 4;

    /// <summary>
    /// Only the yaw of the arrival rotation reaches the pod rotation; pitch and roll are dropped.
    /// </summary>
    public static UnityEngine.Quaternion PodRotation(UnityEngine.Quaternion arrival) =>
        DeliveryTiming.PodRotation(arrival.eulerAngles.y);

    public static bool TryPodAnchor(UnityEngine.Vector3 landing, UnityEngine.Quaternion arrival, int index,
        out UnityEngine.Vector3 position)
    {
        // On failure position is still the landing point, so callers always get a value.
        position = landing;
        if (!OrdnanceAssets.TryBay(landing, PodRotation(arrival), index, false, out OrdnancePodBay bay))
            return false;
        position = bay.Position;
        return true;
    }

    public static bool TryPodWeaponAnchor(UnityEngine.Vector3 landing, UnityEngine.Quaternion arrival,
        out UnityEngine.Vector3 position)
    {
        position = landing;
        // The weapon anchor is bay 0 looked up with the weapon flag set.
        if (!OrdnanceAssets.TryBay(landing, PodRotation(arrival), 0, true, out OrdnancePodBay bay))
            return false;
        position = bay.Position;
        return true;
    }

    public static bool TryPodBay(UnityEngine.Vector3 landing, UnityEngine.Quaternion arrival, int index,
        out OrdnancePodBay bay) =>
        OrdnanceAssets.TryBay(landing, PodRotation(arrival), index, false, out bay);

    public static bool TryPodWeaponBay(UnityEngine.Vector3 landing, UnityEngine.Quaternion arrival,
        out OrdnancePodBay bay) =>
        OrdnanceAssets.TryBay(landing, PodRotation(arrival), 0, true, out bay);

    public static OrdnancePod StartPod(OrdnancePresentation arrival) => Deliveries.StartPod(arrival);

    public static OrdnanceShell StartShell(OrdnancePresentation arrival) => Deliveries.StartShell(arrival);

    public static OrdnancePod FindPod(ulong summonerLookup, uint throwId) =>
        Deliveries.FindPod(summonerLookup, throwId);

    public static OrdnanceShell FindShell(ulong summonerLookup, uint throwId) =>
        Deliveries.FindShell(summonerLookup, throwId);

    public static void HostAfter(float seconds, System.Action work)
    {
        // The argument check comes first, so a null work throws ArgumentNullException even on a
        // client.
        if (work == null) throw new System.ArgumentNullException(nameof(work));
        RequireHost(nameof(HostAfter));
        Deliveries.HostAfter(seconds, work);
    }

    public static void HostWatchPickups(ulong summonerLookup, uint throwId, LevelGeneration.ItemInLevel[] items)
    {
        if (items == null || items.Length == 0)
            throw new System.ArgumentException("No pickups to watch.", nameof(items));
        RequireHost(nameof(HostWatchPickups));
        // ConvertAll with an identity mapping hands Watch a new array, so later changes to the
        // caller's array do not reach it.
        Deliveries.Watch(summonerLookup, throwId, System.Array.ConvertAll(items, i => i));
    }

    public static void HostReportPodEmpty(ulong summonerLookup, uint throwId)
    {
        RequireHost(nameof(HostReportPodEmpty));
        Deliveries.ReportEmpty(summonerLookup, throwId);
    }

    /// <summary>
    /// A pod-less claim: its position is fixed, it opens openAfter seconds from now, and bay only
    /// tells apart claims of the same throw.
    /// </summary>
    public static OrdnanceClaimable AddClaimable(ulong summonerLookup, uint throwId,
        UnityEngine.Vector3 position, float openAfter, ClaimableSpec spec, int bay = 0) =>
        OrdnanceClaims.Add(summonerLookup, throwId, spec, null, bay, position, openAfter);

    public static void HostOpenClaim(ulong summonerLookup, uint throwId, int bay = 0)
    {
        RequireHost(nameof(HostOpenClaim));
        OrdnanceClaims.HostOpen(summonerLookup, throwId, bay);
    }

    /// <summary>
    /// Turns a client call to a host-only method into an InvalidOperationException that names the
    /// method.
    /// </summary>
    private static void RequireHost(string what)
    {
        if (!ForgeCore.Session.IsHost)
            throw new System.InvalidOperationException(what + " is host only.");
    }
}

public readonly struct OrdnancePodBay
{
    internal OrdnancePodBay(UnityEngine.Vector3 position, UnityEngine.Quaternion rotation,
        UnityEngine.Vector3 size, UnityEngine.Transform anchor = null)
    {
        Position = position;
        Rotation = rotation;
        Size = size;
        Anchor = anchor;
    }

    public UnityEngine.Vector3 Position { get; }
    public UnityEngine.Quaternion Rotation { get; }
    public UnityEngine.Vector3 Size { get; }
    public UnityEngine.Transform Anchor { get; }

    /// <summary>
    /// Builds a holder at the bay's world position and rotation and hands the look to StandUpright.
    /// The caller gets the holder, and scale and lean report the fit found.
    /// </summary>
    public UnityEngine.GameObject Fit(UnityEngine.GameObject look, UnityEngine.Quaternion frontToForward,
        out float scale, out float lean)
    {
        if (look == null) throw new System.ArgumentNullException(nameof(look));
        var holder = new UnityEngine.GameObject("ForgeOrdnance.BayHolder");
        var transform = holder.transform;
        // Cancel the anchor's scale so the holder keeps its world size.
        if (Anchor != null)
        {
            // Parenting keeps local values, so the counter-scale applies directly: an anchor with
            // lossyScale (2, 2, 2) gives the holder a local scale of 0.5 on each axis.
            transform.SetParent(Anchor, false);
            var parentScale = Anchor.lossyScale;
            transform.localScale = new UnityEngine.Vector3(
                PodBayFit.SafeInverse(parentScale.x), PodBayFit.SafeInverse(parentScale.y), PodBayFit.SafeInverse(parentScale.z));
        }
        // World position and rotation are set after parenting, so the anchor carries the holder
        // without offsetting it.
        transform.position = Position;
        transform.rotation = Rotation;
        var fit = PodBayFit.StandUpright(look, transform, Size, frontToForward);
        scale = fit.Scale;
        lean = fit.LeanDegrees;
        return holder;
    }
}

internal static class PodBayFit
{
    /// <summary>
    /// A near-zero scale inverts to 1 rather than to a huge or infinite factor.
    /// </summary>
    internal static float SafeInverse(float v) =>
        System.Math.Abs(v) < 0.0001f ? 1f : 1f / v;

    /// <summary>
    /// Tries leans from 0 to 50 degrees in 2-degree steps about the bay's forward axis. It measures
    /// the bay's bounds at each lean and keeps the lean that gives the largest scale fitting room,
    /// capped at 1.
    /// </summary>
    internal static (float Scale, float LeanDegrees) StandUpright(UnityEngine.GameObject look,
        UnityEngine.Transform bay, UnityEngine.Vector3 room, UnityEngine.Quaternion frontToForward)
    {
        var transform = look.transform;
        transform.SetParent(bay, false);
        var parentScale = bay.lossyScale;
        var inverse = new UnityEngine.Vector3(
            SafeInverse(parentScale.x), SafeInverse(parentScale.y), SafeInverse(parentScale.z));
        transform.localPosition = ForgeCore.Vec.Zero;
        // The base pose looks along Up, composed with frontToForward; each lean is applied on top
        // of it.
        var faceUp = UnityEngine.Quaternion.LookRotation(ForgeCore.Vec.Up, UnityEngine.Vector3.right) * frontToForward;
        var best = (Scale: 0f, LeanDegrees: 0f);
        UnityEngine.Bounds rotated = default;
        UnityEngine.Bounds bounds = default;
        for (var lean = 0f; lean <= 50f; lean += 2f)
        {
            transform.localScale = inverse;
            transform.localRotation = UnityEngine.Quaternion.AngleAxis(lean, ForgeCore.Vec.Forward) * faceUp;
            // If the bounds cannot be measured, the look keeps full scale and no lean.
            if (!ForgeVisual.Models.NativeBounds(bay, null, ref bounds))
                return (1f, 0f);
            // Takes the tightest of the three room-to-size ratios, capped at 1. For room (0.4,
            // 1.0, 0.4) and bounds (0.5, 0.8, 0.3) that is min(1.25, 0.8, 1.33) = 0.8; the 0.0001
            // floors keep a flat axis from dividing by zero.
            var candidate = System.Math.Min(1f, System.Math.Min(
                room.y / System.Math.Max(bounds.size.y, 0.0001f),
                System.Math.Min(room.x / System.Math.Max(bounds.size.x, 0.0001f),
                    room.z / System.Math.Max(bounds.size.z, 0.0001f))));
            // A lean replaces the best only if it gains more than 0.001, so ties keep the smaller
            // lean.
            if (candidate > best.Scale + 0.001f) best = (candidate, lean);
            // A full-size fit ends the search, so no larger lean is tried.
            if (candidate >= 1f) break;
        }
        // Reapplies the best pose, because the loop leaves the last tried lean in place.
        transform.localScale = inverse * best.Scale;
        transform.localRotation = UnityEngine.Quaternion.AngleAxis(best.LeanDegrees, ForgeCore.Vec.Forward) * faceUp;
        // Shifts the look by its measured bounds, centring them on the bay origin in x and z with
        // their bottom 0.01 above it. Without a measurement the look stays at the origin.
        if (ForgeVisual.Models.NativeBounds(bay, null, ref rotated))
            transform.localPosition = new UnityEngine.Vector3(
                -rotated.center.x, -rotated.min.y + 0.01f, -rotated.center.z);
        return best;
    }
}

/// <summary>
/// A payload that waits in a pod and opens. Presentation only.
/// </summary>
public sealed class OrdnancePod
{
    private readonly DropPod _pod;

    internal OrdnancePod(DropPod pod) { _pod = pod; }

    public ulong SummonerLookup => _pod.Thrower;
    public uint ThrowId => _pod.ThrowId;
    public UnityEngine.GameObject Root => _pod.Root;
    public bool HasLanded => _pod.HasLanded;
    public bool IsOpen => _pod.IsOpen;

    /// <summary>A child the pod provides.</summary>
    public UnityEngine.Transform Anchor(int index) => _pod.Anchor(index);

    public UnityEngine.Transform WeaponAnchor => _pod.WeaponAnchor;

    /// <summary>The number of weapon bays the pod provides.</summary>
    public int WeaponBayCount => _pod.WeaponBayCount;

    /// <summary>Weapon bay 0 for index 0 and bay 1 for index 1.</summary>
    public UnityEngine.Transform WeaponAnchorAt(int index) => _pod.WeaponAnchorAt(index);

    /// <summary>Get a declared weapon bay, or nothing when the pod has no bay.</summary>
    public OrdnancePodBay? WeaponBayAt(int index) => _pod.Bay(index, true);

    /// <summary>Get a declared payload bay, or nothing when the pod has no bay.</summary>
    public OrdnancePodBay? Bay(int index) => _pod.Bay(index, false);

    /// <summary>The first declared weapon bay, or nothing when the pod has none.</summary>
    public OrdnancePodBay? WeaponBay => WeaponBayAt(0);

    /// <summary>
    /// Allow one claim in a declared bay. The token is handed only on a
    /// verified take. Deciding what qualifies, and mutating the world, is the
    /// spec's.
    /// </summary>
    public OrdnanceClaimable AddClaimable(int bay, ClaimableSpec spec)
        => OrdnanceClaims.Add(SummonerLookup, ThrowId, spec, this, bay, default, 0f);


    public event System.Action Landed;
    public event System.Action Opened;
    public event System.Action Left;

    /// <summary>
    /// These return the subscribed delegates so internal delivery code can raise the events; each
    /// is null when nothing has subscribed.
    /// </summary>
    internal System.Action OnLanded => Landed;
    internal System.Action OnOpened => Opened;
    internal System.Action OnLeft => Left;
}

/// <summary>
/// A payload that rises from the ground. Presentation only.
/// </summary>
public sealed class OrdnanceShell
{
    private readonly TurretShell _shell;

    internal OrdnanceShell(TurretShell shell) { _shell = shell; }

    public ulong SummonerLookup => _shell.Thrower;
    public uint ThrowId => _shell.ThrowId;
    public UnityEngine.GameObject Root => _shell.Root;
    public UnityEngine.GameObject Head => _shell.HeadObject;

    /// <summary>How far the head rises before it is showing.</summary>
    public float HeadRise => _shell.Rise;

    public bool HasLanded => _shell.HasLanded;
    public bool IsOpen => _shell.IsOpen;


    public event System.Action Landed;
    public event System.Action Opened;
    public event System.Action Left;

    /// <summary>
    /// As with the pod, internal code raises these events through the returned delegates.
    /// </summary>
    internal System.Action OnLanded => Landed;
    internal System.Action OnOpened => Opened;
    internal System.Action OnLeft => Left;
}

internal static class OrdnanceImpactNoise
{
    internal static bool Make(UnityEngine.Vector3 ground, float radius)
    {
        // Host only. Returns false for a non-positive radius, on a client, when no course node
        // resolves, or when the call throws; the last two are logged once.
        if (radius <= 0f || !ForgeCore.Session.IsHost) return false;
        try
        {
            if (ForgeCore.Combat.Noise(ground, radius, -1)) return true;
            Plugin.Logger.ErrorOnce(
                "A touchdown's noise could not resolve a course node at " + ForgeCore.Log.Pos(ground) + ".");
            return false;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.ErrorOnce("A touchdown's noise failed: " + e);
            return false;
        }
    }
}
