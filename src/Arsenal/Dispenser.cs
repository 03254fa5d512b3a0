/*
 * Runs a deployable dispenser that scatters munitions around itself. On the host, HostWork lays
 * the scatter once, keeps the positions and two per-munition bitmasks (still lying, burst) in a
 * HostField, and detonates armed munitions near live enemies, sending the whole field as one state
 * record after each change. Peers decode those records in OnData into a DispenserView keyed by
 * summoner and throw. Frame and Settle use the same view to animate the canister and each
 * munition's flight from its mount to its landing spot. Release and Clear destroy the views.
 */
using System.Collections.Generic;
using GameData;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

internal static class Dispenser
{
    /// <summary>
    /// Plate rotation in degrees when the pose is fully open; it is scaled by pose.Open.
    /// </summary>
    private const float OpenDegrees = 70f;
    /// <summary>
    /// Interval between trigger scans; each scan covers only the even or only the odd slots, so any
    /// one munition is tested every 0.1 s.
    /// </summary>
    private const float CheckSeconds = 0.05f;
    /// <summary>
    /// Added to every slot's bearing, so the scatter is turned this far from the canister's facing.
    /// </summary>
    private const float LeadDegrees = 25f;
    /// <summary>
    /// Arc height passed to the thrown-flight curve.
    /// </summary>
    const float Apex = 1.4f;
    /// <summary>
    /// Placement tries per munition; the loop also stops early once a spot lies at least LaySpacing
    /// from every munition already laid.
    /// </summary>
    const int LayAttempts = 8;
    const float LaySpacing = 2f;

    // --- host ---

    internal static void HostWork(Deployable u, float now)
    {
        if (!u.Laid)
        {
            // Set before laying, so a failed Lay (no floor, send refused) is not retried on later
            // ticks.
            u.Laid = true;
            Lay(u);
        }

        if (u.Field is { } field) Check(u, field, now);
    }

    internal static void HostEnd(Deployable u)
    {
        if (u.Field is not { } field) return;

        // Clearing both masks before the final send makes peers drop every munition without burst
        // effects, because OnData shows a burst only where the burst bit is set.
        field.Lying = 0;
        field.Burst = 0;
        // The state is cleared only if the empty record was accepted.
        if (Send(u, field)) OrdnanceApi.ClearState(DeployablePayload.Type, u.Summoner, u.ThrowId);
        u.Field = null;
    }

    static bool Send(Deployable u, HostField field) =>
        OrdnanceApi.SendState(DeployablePayload.Type, u.Summoner, u.ThrowId, (byte)DataTag.Mines,
            MineWire.Encode(field.Positions, field.Count, field.Lying, field.Burst, u.Position.x, u.Position.y, u.Position.z, u.DefinitionHash));

    // Host only: the one place the scatter is computed.
    static void Lay(Deployable u)
    {
        var spec = u.Spec;
        // One slot per munition per round; slot i belongs to round i / spec.Count.
        int count = spec.Count * spec.Rounds;
        var field = new HostField { Positions = new float[count * 3] };
        float forward = u.Rotation.eulerAngles.y;
        var launchPoint = u.Position + ForgeCore.Vec.Up * (1.2f * spec.Scale);
        int mask = LayerManager.MASK_WORLD;
        // Squared bounds let the range draw below be uniform over the ring's area: with MinRange 2
        // and MaxRange 10, a draw of 0.5 gives sqrt(4 + 96 × 0.5) ≈ 7.21.
        float minimum = spec.MinRange * spec.MinRange, maximum = spec.MaxRange * spec.MaxRange;
        RaycastHit hit = default;

        for (int i = 0; i < count; i++)
        {
            float aim = forward + DispenserPlan.SlotDegrees(spec, i) + DispenserPlan.LaunchSpin(spec, i) + LeadDegrees;
            float score = -1f; var spot = Vector3.zero;
            for (int attempt = 0; attempt < LayAttempts && score < LaySpacing; attempt++)
            {
                // The first try uses the exact planned bearing; later tries jitter it by up to
                // ±20°.
                float bearing = aim + (attempt == 0 ? 0f : (float)(u.Rng.NextDouble() * 40d - 20d));
                float range = Mathf.Sqrt(minimum + (maximum - minimum) * (float)u.Rng.NextDouble());
                var probe = u.Position + Quaternion.Euler(0f, bearing, 0f) * ForgeCore.Vec.Forward * range + ForgeCore.Vec.Up * 1.5f;
                // The floor must be found within 4 below the probe and be flat enough (normal y ≥
                // 0.6); otherwise this try is dropped.
                if (!ForgeCore.Level.FloorBelow(probe, 4f, ref hit) || hit.normal.y < 0.6f) continue;
                // A spot that world geometry hides from the launch point is rejected, so the
                // flight arc starts from an unobstructed line.
                if (Physics.Linecast(launchPoint, hit.point + ForgeCore.Vec.Up * 0.4f, mask, QueryTriggerInteraction.Ignore)) continue;

                var candidate = hit.point + ForgeCore.Vec.Up * 0.03f;
                float nearest = float.MaxValue;
                // Only slots already marked lying count; with none, nearest stays at MaxValue and
                // the first valid try wins at once.
                for (int j = 0; j < i; j++)
                    if ((field.Lying & 1UL << j) != 0)
                        nearest = Mathf.Min(nearest, ForgeCore.Vec.SqrLength(new Vector3(field.Positions[j * 3], field.Positions[j * 3 + 1], field.Positions[j * 3 + 2]) - candidate));
                nearest = Mathf.Sqrt(nearest);
                // Keeps the try farthest from its neighbours, so the best of up to eight tries is
                // used when none reaches LaySpacing.
                if (nearest <= score) continue;
                score = nearest;
                spot = candidate;
            }
            if (score < 0f) continue; // no floor there at all: that round never leaves the canister
            field.Positions[i * 3] = spot.x;
            field.Positions[i * 3 + 1] = spot.y;
            field.Positions[i * 3 + 2] = spot.z;
            field.Lying |= 1UL << i;
            // Count is one past the last laid slot, so skipped slots inside it keep a clear lying
            // bit and zeroed positions.
            field.Count = i + 1;
        }

        // With nothing laid, no field is stored, so Check never runs for this unit.
        if (field.Count == 0)
        {
            Plugin.Logger.ErrorOnce("The dispenser found no floor to land a munition on within " + spec.MaxRange + " m.");
            return;
        }
        if (!Send(u, field)) return;

        u.Field = field;
    }

    static void Check(Deployable u, HostField field, float now)
    {
        if (now < field.NextCheck) return;
        field.NextCheck = now + CheckSeconds;
        // Alternates between even (0) and odd (1) slots, halving the enemy queries per scan.
        field.Phase ^= 1;

        var spec = u.Spec;
        float clock = now - u.ReadyAt;
        bool changed = false;

        for (int i = 0; i < field.Count; i++)
        {
            if ((i & 1) != field.Phase || (field.Lying & 1UL << i) == 0) continue;
            // A munition can fire only after its planned landing time plus the arming delay, both
            // measured from ReadyAt.
            if (clock < DispenserPlan.LandAt(spec, i) + spec.ArmSeconds) continue;

            var at = new Vector3(field.Positions[i * 3], field.Positions[i * 3 + 1], field.Positions[i * 3 + 2]);
            bool near = false;
            var enemies = ForgeCore.Enemies.Near(at, spec.TriggerRadius);
            for (int n = 0; n < enemies.Length; n++)
            {
                var enemy = enemies[n];
                if (enemy != null && enemy.Alive)
                {
                    near = true;
                    break;
                }
            }
            if (!near) continue;

            // Moving the bit from lying to burst makes each munition fire at most once.
            field.Lying &= ~(1UL << i);
            field.Burst |= 1UL << i;
            changed = true;

            var mark = at + ForgeCore.Vec.Up * 0.15f;
            if (spec.Damage > 0)
                ForgeCore.Combat.Explode(mark, spec.BlastRadius, spec.Damage, spec.Force);
            if (spec.Spray > 0)
                ArsenalCombat.SprayGlue(DeployableActions.Owner(u), at + ForgeCore.Vec.Up * 0.3f, spec.Spray, spec.SpraySpeed * 0.7f, spec.SpraySpeed * 1.3f, u.Seed + i);
        }

        // One record per scan, however many munitions fired in it.
        if (changed) Send(u, field);
    }

    // --- peers ---

    internal static void OnData(OrdnancePayloadData data)
    {
        if (data.Tag != (byte)DataTag.Mines) return;

        if (!MineWire.TryDecode(data.Data, out var at, out int count, out ulong lying, out ulong burst, out uint hash))
        {
            Plugin.Logger.Error("A munition record of throw " + data.ThrowId + " was malformed and ignored.");
            return;
        }

        // Views from records and views from Frame share one dictionary, so a live deployable and
        // its state records meet in the same entry.
        var key = (data.SummonerLookup, data.ThrowId);
        if (!Views.TryGetValue(key, out var view))
        {
            // A record with nothing lying for a throw with no view (for example the host's final
            // empty record) creates nothing.
            if (lying == 0) return; // nothing here and nothing lying: not this summoning's to remember
            // Late holds the definition found from the record's hash, for peers that have no live
            // deployable to supply a spec.
            view = new DispenserView { Late = DefinitionOf(hash) };
            Views[key] = view;
        }
        view.Size(count);
        // Burst effects prefer the live spec and fall back to the looked-up one, which may be
        // null.
        var spec = view.Spec ?? view.Late;
        float now = Time.time;

        for (int i = 0; i < count; i++)
        {
            ulong bit = 1UL << i;
            var point = new Vector3(at[i * 3], at[i * 3 + 1], at[i * 3 + 2]);

            if ((lying & bit) != 0)
            {
                // A munition's position is taken only once; repeated records leave an already
                // known slot alone.
                if (view.Known[i]) continue;
                view.At[i] = point;
                view.Known[i] = true;
                // Without a live animation, the munition is shown already lying at its spot.
                if (view.Spec == null) PlaceStatic(view, i);
                continue;
            }
            if (view.Gone[i]) continue;

            view.Gone[i] = true;
            // Replayed records mark munitions gone silently, so catching up on old state plays no
            // explosions.
            if ((burst & bit) != 0 && !data.Replayed) ShowBurst(spec, point, now);
            if (view.Look[i] != null && !view.Look[i].WasCollected) Object.Destroy(view.Look[i]);
            view.Look[i] = null;
        }

        if (view.Spec != null)
        {
            // Slots the host never laid (beyond its Count) are retired, so Munition never seats or
            // launches them.
            for (int i = count; i < view.Count; i++)
            {
                view.Gone[i] = true;
                if (view.Look[i] != null && !view.Look[i].WasCollected) Object.Destroy(view.Look[i]);
                view.Look[i] = null;
            }
        }

        // Views kept only for late-placed models are forgotten once nothing is left lying.
        if (lying == 0 && view.Spec == null) Views.Remove(key);
    }

    static DeployableSpec DefinitionOf(uint hash)
    {
        // Linear search: the record carries only an FNV hash of the definition id, matched here
        // among dispenser specs; returns null when none matches.
        foreach (var definition in OrdnanceContent.Set.Definitions)
            if (definition.Parameters is DeployableSpec { Kind: DeployableKind.Dispenser } spec && ForgeCore.Fnv.Hash32(definition.Id) == hash)
                return spec;
        return null;
    }

    static void PlaceStatic(DispenserView view, int i)
    {
        // Uses the definition's munition model when it names one, else the default bomblet.
        var model = (view.Late is { Munition.Length: > 0 } ? ForgeVisual.Models.Get(view.Late.Munition) : null) ?? ArsenalArt.Bomblet;
        view.Look[i] = model?.Spawn(view.At[i], ArsenalArt.FrontToForward, null);
    }

    static void ShowBurst(DeployableSpec spec, Vector3 at, float now)
    {
        // Only a spec with no damage plays the glue effects; a null spec falls through to the
        // explosion, sized 7 × 2.
        if (spec is { Damage: <= 0 })
        {
            ArsenalAudio.PlayAt("glue.trigger", at, 0f, 1f);
            ForgeAudio.AudioKit.PostGameEvent("GLUEGUNFIRE1SHOT", at);
            // A blast radius of zero or less defaults to 3, so the foam is scaled to 6.
            ArsenalFxSlots.Play(ArsenalFxSlots.FoamSpray, at, ForgeCore.Vec.Up, (spec.BlastRadius > 0 ? spec.BlastRadius : 3f) * 2f);
            return;
        }
        ArsenalAudio.PlayAt("mine.trigger", at, 0f, 1f);
        ArsenalFxSlots.Play(ArsenalFxSlots.MineBlast, at, ForgeCore.Vec.Up, (spec?.BlastRadius ?? 7f) * 2f);
        ArsenalAudio.PlayAt("mine.explode", at, 0f, 1f);
    }

    // --- visuals ---

    internal static void Frame(Deployable u, GameObject head, float now)
    {
        var spec = u.Spec;
        var key = (u.Summoner, u.ThrowId);
        if (!Views.TryGetValue(key, out var view)) Views[key] = view = new DispenserView();
        if (view.Spec == null)
        {
            // Models placed by PlaceStatic before the live spec arrived are destroyed; the
            // animated munitions replace them.
            for (int i = 0; i < view.Count; i++)
                if (view.Look[i] != null && !view.Look[i].WasCollected) Object.Destroy(view.Look[i]);
            view.Spec = spec;
            view.Size(spec.Count * spec.Rounds);
        }

        if (view.Art == null) Bind(view, head, spec);

        float clock = now - u.ReadyAt;
        var pose = DispenserPlan.Pose(spec, clock);
        // The rise effect plays once, the first time the plates start opening.
        if (!view.RiseShown && pose.Open > 0)
        {
            view.RiseShown = true;
            ArsenalFxSlots.Play(spec.Damage > 0 ? ArsenalFxSlots.MineRise : ArsenalFxSlots.FoamRise, u.Position, ForgeCore.Vec.Up);
        }
        if (pose.Open > 0 != view.PlatesOpen)
        {
            view.PlatesOpen = !view.PlatesOpen;
            if (view.PlatesOpen)
                ArsenalAudio.Loop("device.toss_spin", head, () => view.PlatesOpen);
            OrdnanceArrivalSounds.Play(view.PlatesOpen ? OrdnanceArrivalSound.DeployableSettle : OrdnanceArrivalSound.DeployableFold, head.transform);
        }

        var art = view.Art;
        for (int i = 0; i < view.Plates.Count; i++)
            art.Turn(view.Plates[i], Vector3.right, pose.Open * OpenDegrees);
        art.Turn(view.Column, ForgeCore.Vec.Up, pose.SpinDegrees);

        for (int i = 0; i < spec.Count * spec.Rounds; i++) Munition(view, spec, i, clock);
    }

    internal static void Settle(Deployable u, float now)
    {
        // Does nothing until Frame has bound the articulation.
        if (!Views.TryGetValue((u.Summoner, u.ThrowId), out var view) || view.Art == null) return;
        var spec = u.Spec;
        float clock = now - u.ReadyAt;
        for (int i = 0; i < spec.Count * spec.Rounds; i++) Munition(view, spec, i, clock);
    }

    static void Bind(DispenserView view, GameObject head, DeployableSpec spec)
    {
        var art = new Articulation(head);
        view.Art = art;
        view.Model = (spec.Munition.Length > 0 ? ForgeVisual.Models.Get(spec.Munition) : null) ?? ArsenalArt.Bomblet;
        view.Plates.AddRange(art.Named("plate"));
        view.Column = art.Named("column")[0];
        var mounts = art.Named("mount");
        // Sorts by numeric suffix, so mount10 follows mount2 rather than coming before it as plain
        // string order would.
        mounts.Sort((a, b) => Number(a.name).CompareTo(Number(b.name)));
        view.Mounts = mounts.ToArray();
    }

    static int Number(string name)
    {
        // A suffix that does not parse counts as 0.
        return int.TryParse(name["mount".Length..], out int n) ? n : 0;
    }

    internal static string MissingPart(ForgeVisual.ModelHandle model)
    {
        string[] wanted = { "column", "plate", "mount" };
        for (int i = 0; i < wanted.Length; i++)
        {
            string part = wanted[i];
            // Tests only the last path segment's prefix, ordinally; the first missing part is
            // returned, or null if all three exist.
            if (!model.HasNode(path => path[(path.LastIndexOf('/') + 1)..].StartsWith(part, System.StringComparison.Ordinal)))
                return part;
        }
        return null;
    }

    static void Munition(DispenserView view, DeployableSpec spec, int i, float t)
    {
        if (view.Gone[i] || view.Model == null) return;

        var look = view.Look[i];
        float launched = DispenserPlan.LaunchAt(spec, i);
        if (look == null || look.WasCollected)
        {
            // A munition that lost its model mid-flight is not respawned, and none is seated
            // before its round is loaded.
            if (view.Flying[i] || t < DispenserPlan.LoadedAt(spec, i / spec.Count)) return;

            // Mounts are reused round after round by slot index modulo the mount count.
            var mount = view.Mounts[i % view.Mounts.Length];
            if (mount == null || mount.WasCollected) return;

            look = view.Model.Spawn(mount.position, mount.rotation * OnMount, mount);
            view.Look[i] = look;
            if (look == null)
            {
                view.Gone[i] = true;
                return;
            }
            // Divides out the mount's world scale so the seated model's world size equals
            // SeatScale: with SeatScale 0.5 on a mount scaled 2, the local scale is 0.25.
            look.transform.localScale = Vector3.one * (spec.SeatScale / mount.lossyScale.x);
        }

        if (view.Landed[i])
        {
            if (!view.Armed[i] && t >= DispenserPlan.LandAt(spec, i) + spec.ArmSeconds)
            {
                view.Armed[i] = true;
                ArsenalFxSlots.Play(ArsenalFxSlots.MineArm, view.At[i], ForgeCore.Vec.Up);
            }
            return;
        }
        // A munition waits on its mount until both its launch time and its landing spot (from a
        // state record) are known.
        if (t < launched || !view.Known[i]) return;

        var pose = look.transform;
        if (!view.Flying[i])
        {
            view.Flying[i] = true;
            var leaving = pose.position;
            ArsenalAudio.PlayAt("device.toss_one", leaving, 0f, 1f);
            ArsenalFxSlots.Play(ArsenalFxSlots.MineScatter, leaving, ForgeCore.Vec.Up);
            view.From[i] = leaving;
            // Unparents while keeping its world pose, so the column's spin no longer moves it.
            pose.SetParent(null, true);
        }

        // Fraction of the flight done: launched at 2 s with FlightSeconds 1, clock 2.5 gives 0.5.
        float progress = (t - launched) / spec.FlightSeconds;
        if (progress >= 1)
        {
            view.Landed[i] = true;
            pose.SetPositionAndRotation(view.At[i], ArsenalArt.FrontToForward);
            pose.localScale = Vector3.one;
            ArsenalAudio.PlayAt(spec.Damage > 0 ? "mine.land" : "glue.land", view.At[i], 0f, 1f);
            return;
        }
        pose.SetPositionAndRotation(
            ForgeVisual.Thrown.Arc(view.From[i], view.At[i], Apex, progress),
            Quaternion.Euler(progress * 540f, i * 47f, 0f) * ArsenalArt.FrontToForward);
        // Grows from seat size to full size along the arc: SeatScale 0.4 reaches 0.7 at half the
        // flight.
        pose.localScale = Vector3.one * Mathf.Lerp(spec.SeatScale, 1f, progress);
    }

    internal static void Release(Deployable u)
    {
        if (!Views.Remove((u.Summoner, u.ThrowId), out var view)) return;
        view.Destroy();
    }

    internal static void Clear()
    {
        foreach (var view in Views.Values) view.Destroy();
        Views.Clear();
    }

    static readonly Quaternion OnMount = Quaternion.Euler(-90f, 0f, 0f);
    static readonly Dictionary<(ulong, uint), DispenserView> Views = new();

    /// <summary>
    /// Host-only state: bit i of Lying and Burst refers to the xyz triple at Positions[i * 3].
    /// </summary>
    internal sealed class HostField
    {
        internal int Count;
        internal ulong Lying, Burst;
        internal float[] Positions = System.Array.Empty<float>();
        internal float NextCheck;
        internal int Phase;
    }
}
