using System;
using System.Collections.Generic;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>The delivery layer: props that fall to the landing point and
/// open on their own. The host keeps a row per delivery so late joiners
/// rebuild it where it stands.</summary>
internal static class Deliveries
{
    private const float ContentsCheckSeconds = 0.5f;

    /// <summary>A pickup found within this radius of a shut pod's bay is a
    /// supply belonging to it.</summary>
    private const float ShutBayReach = 0.6f;

    /// <summary>
    /// Active and Built are per-session; Built also remembers keys of deliveries that already
    /// retired, so a repeated row cannot rebuild them.
    /// </summary>
    private static readonly List<Delivery> Active = new();
    /// <summary>
    /// Delayed host steps run in Tick once Time.time reaches At; order among steps due in the same
    /// frame is not guaranteed.
    /// </summary>
    private static readonly List<(float At, Action Work)> HostWork = new();
    private static readonly List<Contents> Watched = new();
    private static readonly HashSet<DeliveryKey> Built = new();

    /// <summary>Builds the landing's prop, or returns the pod this throw
    /// already has.</summary>
    internal static OrdnancePod StartPod(OrdnancePresentation p)
    {
        if (!ArrivalPlan.HasVehicle(p.Arrival)) return null;
        // A repeated call for the same thrower and throw returns the pod already built rather than
        // a second one.
        var existing = FindPod(p.SummonerLookup, p.ThrowId);
        if (existing is not null) return existing;
        if (!Add(new DropPod(p.SummonerLookup, p.ThrowId, p.Position,
                             p.Rotation.eulerAngles.y, 0f, false, p.Definition),
                 out var built)) return null;
        return ((DropPod)built).Handle;
    }

    internal static OrdnanceShell StartShell(OrdnancePresentation p)
    {
        if (!ArrivalPlan.HasVehicle(p.Arrival)) return null;
        var existing = FindShell(p.SummonerLookup, p.ThrowId);
        if (existing is not null) return existing;
        if (!Add(new TurretShell(p.SummonerLookup, p.ThrowId, p.Position,
                                 p.Rotation.eulerAngles.y, 0f, false, p.Definition),
                 out var built)) return null;
        return ((TurretShell)built).Handle;
    }

    private static DeliveryKey KeyOf(Delivery d)
        => new(d.Thrower, d.ThrowId, d is DropPod ? DeliveryKey.Pod : DeliveryKey.Shell);

    private static void WriteRow(Delivery d, bool refresh = false)
    {
        float now = Time.time;
        var pod = d as DropPod;
        var key = KeyOf(d);
        var row = new DeliveryRow
        {
            Landing = new Vec3(d.LandingPoint.x, d.LandingPoint.y, d.LandingPoint.z),
            Yaw = d.Yaw,
            Elapsed = now - d.StartTime,
            SinceEmptied = pod?.SinceEmptied(now) ?? ((TurretShell)d).SinceRecalled(now),
            DefinitionKey = pod?.DefinitionKey ?? ((TurretShell)d).DefinitionKey,
        };
        // On a refresh, an existing row is updated in place; if the refresh fails or this is not a
        // refresh, the row is set in full.
        if (!refresh || !OrdnanceNetwork.DeliveryRows.Refresh(key, row))
            OrdnanceNetwork.DeliveryRows.Set(key, row);
    }

    /// <summary>Rewrites every active delivery's row with its current
    /// elapsed times.</summary>
    internal static void RefreshRows()
    {
        foreach (var d in Active) WriteRow(d, refresh: true);
    }

    /// <summary>The catch-up path: a row the host is still retaining becomes
    /// a local delivery.</summary>
    internal static void Apply(DeliveryKey key, DeliveryRow row)
    {
        // Non-finite or negative timings would place the prop at NaN or in the future, so such
        // rows are rejected.
        if (!row.Landing.IsFinite || !float.IsFinite(row.Yaw)
            || !float.IsFinite(row.Elapsed) || row.Elapsed < 0f)
        {
            Plugin.Logger.ErrorOnce("Malformed delivery row from the host for throw "
                                    + key.ThrowId + ".");
            return;
        }
        // For a delivery that is already live, only the emptied or recalled moment is taken from
        // the row; its position and clock stay local.
        foreach (var d in Active)
            if (KeyOf(d) == key)
            {
                // A known delivery only takes the row's emptied or recalled moment.
                if (row.SinceEmptied < 0f) return;
                if (d is DropPod openPod) openPod.Emptied(row.SinceEmptied);
                else ((TurretShell)d).Recall(row.SinceEmptied);
                return;
            }
        // A key that was built and has since retired must not be rebuilt from a late row.
        if (Built.Contains(key)) return;
        if (!OrdnanceContent.Set.TryGet(row.DefinitionKey, out var definition))
        {
            Plugin.Logger.ErrorOnce("A delivery row has unknown definition "
                                    + row.DefinitionKey + ".");
            return;
        }
        var landing = new UnityEngine.Vector3(row.Landing.X, row.Landing.Y, row.Landing.Z);
        // Any kind other than Pod or Shell is ignored.
        if (key.Kind == DeliveryKey.Pod)
        {
            var pod = new DropPod(key.Thrower, key.ThrowId,
                                  landing, row.Yaw, row.Elapsed, true, definition);
            // The emptied moment is set before Add, so the catch-up tick can already see the
            // departure and discard a pod that has finished leaving.
            if (row.SinceEmptied >= 0f) pod.Emptied(row.SinceEmptied);
            Add(pod, out _);
        }
        else if (key.Kind == DeliveryKey.Shell)
        {
            var shell = new TurretShell(key.Thrower, key.ThrowId,
                                        landing, row.Yaw, row.Elapsed, true, definition);
            if (row.SinceEmptied >= 0f) shell.Recall(row.SinceEmptied);
            Add(shell, out _);
        }
    }

    /// <summary>The pod built for a throw, if any.</summary>
    internal static OrdnancePod FindPod(ulong thrower, uint throwId)
    {
        foreach (var d in Active)
            if (d is DropPod pod && pod.Thrower == thrower && pod.ThrowId == throwId)
                return pod.Handle;
        return null;
    }

    /// <summary>The shell built for a throw, if any.</summary>
    internal static OrdnanceShell FindShell(ulong thrower, uint throwId)
    {
        foreach (var d in Active)
            if (d is TurretShell shell && shell.Thrower == thrower && shell.ThrowId == throwId)
                return shell.Handle;
        return null;
    }

    /// <summary>True when a position lies at one of the bays of a pod whose
    /// doors are open.</summary>
    internal static bool IsSupplyPosition(UnityEngine.Vector3 position)
    {
        foreach (var d in Active)
        {
            if (d is not DropPod pod || !pod.IsOpen) continue;
            // There are four pickup bays; missing anchors are skipped.
            for (int i = 0; i < 4; i++)
            {
                var anchor = pod.Anchor(i);
                if (anchor is null) continue;
                // Inside 0.3 m counts as at the bay; the squared distance avoids a square root.
                if (ForgeCore.Vec.SqrLength(anchor.position - position) < 0.3f * 0.3f)
                    return true;
            }
        }
        return false;
    }

    /// <summary>The shut pod a pickup's position is within reach of.</summary>
    internal static bool TryShutPodAt(UnityEngine.Vector3 position,
                                      out ulong thrower, out uint throwId)
    {
        foreach (var d in Active)
        {
            // Only pods with shut doors are considered; open ones are handled by IsSupplyPosition.
            if (d is not DropPod pod || pod.IsOpen) continue;
            for (int i = 0; i < 4; i++)
            {
                var anchor = pod.Anchor(i);
                if (anchor is null) continue;
                if (ForgeCore.Vec.SqrLength(anchor.position - position) > ShutBayReach * ShutBayReach) continue;
                thrower = pod.Thrower;
                throwId = pod.ThrowId;
                return true;
            }
        }
        thrower = 0;
        throwId = 0;
        return false;
    }

    /// <summary>Registers a built delivery -- or, for a replayed one, skips an
    /// arrival that has already finished, by destroying the just-built object
    /// and returning false.</summary>
    private static bool Add(Delivery delivery, out Delivery added)
    {
        added = delivery;
        if (delivery.Root == null) return false;
        // A replayed delivery is ticked straight to the present; if it has already finished, it is
        // destroyed and never registered.
        if (delivery.Quiet && !delivery.CatchUp())
        {
            delivery.Destroy();
            return false;
        }
        Active.Add(delivery);
        Built.Add(KeyOf(delivery));
        // Only the host writes rows, and it does so only after the delivery is accepted.
        if (ForgeCore.Session.IsHost) WriteRow(delivery);
        return true;
    }

    internal static void HostAfter(float seconds, Action work)
        => HostWork.Add((UnityEngine.Time.time + seconds, work));

    internal static void Watch(ulong thrower, uint throwId, LevelGeneration.ItemInLevel[] items)
        => Watched.Add(new Contents
        {
            Thrower = thrower,
            ThrowId = throwId,
            Items = items,
            NextCheck = UnityEngine.Time.time + ContentsCheckSeconds,
        });

    internal static void ReportEmpty(ulong thrower, uint throwId)
    {
        foreach (var d in Active)
            if (d is DropPod pod && pod.Thrower == thrower && pod.ThrowId == throwId)
            {
                pod.Emptied();
                WriteRow(pod);
            }
    }

    private static TurretShell ShellOf(ulong identity)
    {
        foreach (var d in Active)
            if (d is TurretShell s && SentryIdentity.For(s.Thrower, s.ThrowId) == identity)
                return s;
        return null;
    }

    /// <summary>Recalls the shell that set the turret with this identity and
    /// writes its row.</summary>
    internal static void ReportRecall(ulong identity)
    {
        var shell = ShellOf(identity);
        if (shell is null) return;
        shell.Recall();
        WriteRow(shell);
    }

    /// <summary>Recalls the shell that set the turret with this identity.</summary>
    internal static void RecallOf(ulong identity)
        => ShellOf(identity)?.Recall();

    internal static void ReportFailure(ulong thrower, uint throwId)
    {
        // Contents watches for the failed throw are dropped so CheckContents cannot later report
        // it empty.
        Watched.RemoveAll(c => c.Thrower == thrower && c.ThrowId == throwId);
        Plugin.Logger.ErrorOnce("Drop pod of throw " + throwId + " failed; telling every peer"
                                + " to retire it. Any pickups already spawned remain available.");
        OrdnanceNetwork.Failed.Broadcast(new CallKey(thrower, throwId));
        Plugin.Session.DeliveryFailed(thrower, throwId);
    }

    /// <summary>Received by every client: the host's setup failed, so the
    /// pod of that throw is treated as emptied here too.</summary>
    internal static void Failed(ulong thrower, uint throwId)
    {
        foreach (var d in Active)
            if (d is DropPod pod && pod.Thrower == thrower && pod.ThrowId == throwId)
                pod.Emptied();
    }

    /// <summary>Runs due host steps, the host's contents watch and every
    /// active delivery's animation.</summary>
    internal static void Tick(float now)
    {
        // Quick return when nothing is running, so idle frames cost nothing.
        if (Active.Count == 0 && HostWork.Count == 0 && Watched.Count == 0 && !SupplyHold.Any) return;

        // The loop runs backwards so RemoveAt keeps the remaining indexes valid; a step is removed
        // before it runs, so a throwing step never repeats.
        for (int i = HostWork.Count - 1; i >= 0; i--)
        {
            if (now < HostWork[i].At) continue;
            var work = HostWork[i].Work;
            HostWork.RemoveAt(i);
            try { work(); }
            catch (Exception ex) { Plugin.Logger.ErrorOnce("A delayed delivery step failed: " + ex); }
        }

        if (ForgeCore.Session.IsHost) CheckContents(now);

        for (int i = Active.Count - 1; i >= 0; i--)
        {
            bool keep;
            try
            {
                // A throwing animation is treated as finished and retired, so one bad delivery
                // cannot stall the rest.
                keep = Active[i].Tick(now);
            }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce("A delivery animation failed and was removed: " + ex);
                keep = false;
            }
            if (!keep)
            {
                // Retire runs while the entry is still in the list; it must not add to or remove
                // from Active.
                Retire(Active[i]);
                Active.RemoveAt(i);
            }
        }

        SupplyHold.Tick();
    }

    /// <summary>Reports the delivery finished, then destroys it; the host
    /// also drops its row.</summary>
    private static void Retire(Delivery d)
    {
        d.Finished();
        d.Destroy();
        // Dropping the row stops late joiners from rebuilding a delivery that is gone.
        if (ForgeCore.Session.IsHost) OrdnanceNetwork.DeliveryRows.Remove(KeyOf(d));
    }

    /// <summary>Host-only: reports a pod empty once none of its tracked
    /// pickups is still placed in the level.</summary>
    private static void CheckContents(float now)
    {
        for (int i = Watched.Count - 1; i >= 0; i--)
        {
            var c = Watched[i];
            // Each watch is polled only every ContentsCheckSeconds, not every frame.
            if (now < c.NextCheck) continue;
            c.NextCheck = now + ContentsCheckSeconds;

            bool supplied = false;
            // A pod still counts as supplied while any pickup is live and its sync state is still
            // PlacedInLevel; null, collected or non-pickup items count as taken.
            foreach (var item in c.Items)
                if (item != null && !item.WasCollected
                    && item.GetSyncComponent() is { } sync
                    && sync.TryCast<LevelGeneration.LG_PickupItem_Sync>()?.GetCurrentState().status
                       == LevelGeneration.ePickupItemStatus.PlacedInLevel)
                    supplied = true;

            // An empty item array reports empty on the first check.
            if (!supplied)
            {
                Watched.RemoveAt(i);
                ReportEmpty(c.Thrower, c.ThrowId);
            }
        }
    }

    internal static void Clear()
    {
        // Retire does not touch Active, so iterating while retiring is allowed here; the list is
        // cleared afterwards.
        foreach (var d in Active) Retire(d);
        Active.Clear();
        // Clearing Built lets a new session rebuild the same keys.
        Built.Clear();
        EndHostSteps();
    }

    /// <summary>Host change: only pods whose claim is still held survive.</summary>
    internal static void HostChanged()
    {
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            var d = Active[i];
            // Shells never survive a host change; a pod stays only if its claim is still held.
            if (d is DropPod && OrdnanceClaims.HoldsPod(d.Thrower, d.ThrowId)) continue;
            Active.RemoveAt(i);
            Retire(d);
        }
        // Pending host steps and watches belong to the old host and are dropped.
        EndHostSteps();
    }

    private static void EndHostSteps()
    {
        HostWork.Clear();
        Watched.Clear();
        SupplyHold.Clear();
        OrdnanceCues.Clear();
        OrdnanceArrival.Clear();
    }

    private sealed class Contents
    {
        internal ulong Thrower;
        internal uint ThrowId;
        internal LevelGeneration.ItemInLevel[] Items = Array.Empty<LevelGeneration.ItemInLevel>();
        internal float NextCheck;
    }
}
