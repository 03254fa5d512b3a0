using System;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>One arrival prop that falls to its landing point and animates on
/// its own.</summary>
internal abstract class Delivery
{
    /// <summary>Builds the delivery. <paramref name="elapsed"/> is how long
    /// the arrival has already run (0 for a fresh one). A replayed row
    /// (<paramref name="replayed"/>) starts quiet and plays no cue.</summary>
    protected Delivery(ulong thrower, uint throwId, Vector3 landing, float yaw,
                       float elapsed, bool replayed)
    {
        AudioDimension = ForgeAudio.AudioKit.DimensionAt(landing, false);
        Thrower = thrower;
        ThrowId = throwId;
        Landing = landing;
        Yaw = yaw;
        // Backdating Start makes a replayed delivery resume mid-animation: elapsed 2 at time 10
        // gives Start 8.
        Start = Time.time - elapsed;
        Quiet = replayed;
    }

    internal ulong Thrower { get; }
    internal uint ThrowId { get; }
    internal float Yaw { get; }

    /// <summary>Where this delivery settles.</summary>
    internal Vector3 LandingPoint => Landing;

    /// <summary>When this delivery's animation began.</summary>
    internal float StartTime => Start;

    protected int AudioDimension { get; }

    protected Vector3 FxSize { get; set; } = Vector3.one;

    /// <summary>Where the object settles, which is also where its impact is
    /// reported.</summary>
    protected Vector3 Landing { get; }
    protected float Start { get; }

    /// <summary>Set for a delivery rebuilt from a catch-up row.</summary>
    internal bool Quiet { get; private set; }

    /// <summary>Advances a replayed delivery to the present without cues,
    /// then lets it speak. False when it has already finished.</summary>
    internal bool CatchUp()
    {
        // Quiet is still set during this tick, so catch-up plays no cues or handlers.
        bool keep = Tick(Time.time);
        Quiet = false;
        return keep;
    }

    /// <summary>The arrival root; null when the prop's model could not be
    /// spawned.</summary>
    internal GameObject Root { get; set; }

    internal abstract bool Tick(float now);

    /// <summary>Called once when the animation finishes; the default does
    /// nothing.</summary>
    internal virtual void Finished() {}

    private readonly int _fallKey = ForgeVisual.Fx.NewKey();

    /// <summary>Destroys the instance and nulls the root.</summary>
    internal virtual void Destroy()
    {
        if (Root != null && !Root.WasCollected) UnityEngine.Object.Destroy(Root);
        Root = null;
    }

    protected void Raise(Action handler, string what)
    {
        // Handlers are skipped while quiet, so a catch-up fires nothing for events that already
        // happened.
        if (Quiet || handler is null) return;
        try { handler(); }
        catch (Exception ex)
        {
            Plugin.Logger.ErrorOnce(GetType().Name + " of throw " + ThrowId + ": a " + what
                                    + " handler failed: " + ex);
        }
    }

    /// <summary>Falls the prop to its landing point, then settles it onto the
    /// landing point and reports an impact once, when the fall completes.
    /// False while the prop is still falling.</summary>
    protected bool Fall(float t, ref bool impacted, OrdnanceImpact impact)
        => Fall(t, ref impacted, impact, Landing, DeliveryTiming.SinkDepth, DeliveryTiming.SinkSeconds);

    protected bool Fall(float t, ref bool impacted, OrdnanceImpact impact,
                        Vector3 rest, float sinkDepth, float sinkSeconds)
    {
        if (t < DeliveryTiming.FallSeconds)
        {
            // The prop falls linearly from FallHeight above the sunk height down to sinkDepth
            // above rest.
            var p = Vector3.Lerp(rest + ForgeCore.Vec.Up * (sinkDepth + DeliveryTiming.FallHeight),
                                 rest + ForgeCore.Vec.Up * sinkDepth,
                                 t / DeliveryTiming.FallSeconds);
            Root.transform.position = p;
            var incoming = OrdnanceFxSlots.PodFall;
            if (incoming is not null)
                ForgeVisual.Fx.Hold(incoming, _fallKey, p, ForgeCore.Vec.Down);
            return false;
        }
        // After the fall it settles by sinkDepth over sinkSeconds; u is capped at 1 so it stays on
        // rest afterwards.
        float u = Math.Min(1f, (t - DeliveryTiming.FallSeconds) / sinkSeconds);
        Root.transform.position = rest + ForgeCore.Vec.Up * (sinkDepth * (1f - u));
        // Impact and Landed fire once, on the first tick past the fall, even if that tick jumps
        // well past it.
        if (!impacted)
        {
            impacted = true;
            if (!Quiet) OrdnanceArrival.Impact(Root.transform, Landing, impact);
            Landed();
        }
        return true;
    }

    /// <summary>Reported once, at the moment the prop touches down.</summary>
    protected virtual void Landed() {}

    protected static float EaseOut(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        // A quadratic ease-out: x 0.5 gives 0.75.
        return 1f - (1f - x) * (1f - x);
    }

    /// <summary>A slow start that picks up speed.</summary>
    protected static float EaseIn(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        return x * x;
    }

    /// <summary>Hinge state for an explicit eased progress.</summary>
    protected readonly struct Hinge
    {
        internal readonly Transform Part;
        internal readonly Quaternion Rest;
        internal readonly Vector3 Axis;
        internal readonly float Angle;

        internal Hinge(Transform part, Vector3 axis, float angle)
        {
            Part = part;
            Rest = part.localRotation;
            Axis = axis;
            Angle = angle;
        }

        internal void Set(float progress)
        {
            // The angle is applied on top of the rest rotation captured at construction, so
            // progress 0 restores it.
            Part.localRotation = Rest * Quaternion.AngleAxis(Angle * progress, Axis);
        }
    }

    protected static Transform Child(GameObject root, string name)
        => root.transform.Find(name) ?? throw new InvalidOperationException(
               "The model has no part '" + name + "'.");
}
