using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeVisual;
using Player;
using UnityEngine;
using Object = UnityEngine.Object;
namespace ForgeOrdnance.Arsenal
{
    // Artillery that deploys: a turret settles and defends, a scanner unfolds and reports, a
    // supply dispenser erects and gives, a floodlight stands a while and throws cold light.
    // Every one is driven by the shell's own deploy clock; the host gives what the live game
    // owns — the spawn node, the replicated fog repeller, the gear.
    internal sealed class DeployablePayload : IOrdnancePayload, IOrdnancePayloadParser
    {
        internal static RegisteredPayload Type;

        /// <summary>
        /// Checks every referenced model at parse time so a bad definition fails here and not when
        /// a shell lands.
        /// </summary>
        public object Parse(System.Text.Json.JsonElement payload)
        {
            var spec = DeployableSpec.Parse(payload);
            var head = Models.Get(spec.Head);
            if (head == null)
                throw new PayloadParameterException("Head",
                    $"no ForgeVisual model {spec.Head} is registered (its pack must be registered in its plugin's Load).");
            if (spec.Kind == DeployableKind.Dispenser)
            {
                var missing = Dispenser.MissingPart(head);
                if (missing != null)
                    throw new PayloadParameterException("Head",
                        $"the model {spec.Head} has no part named {missing} (a dispenser needs column, plate1..., mount1...).");
            }

            if (spec.Munition.Length > 0 && Models.Get(spec.Munition) == null)
                throw new PayloadParameterException("Munition",
                    $"no ForgeVisual model {spec.Munition} is registered (its pack must be registered in its plugin's Load).");
            return spec;
        }

        public bool HasOwnArrival => true;

        public void Execute(OrdnanceExecution execution) => Deployables.HostArrived(execution);

        public void OnArrived(OrdnancePresentation presentation) => Deployables.Arrived(presentation);

        public void OnData(OrdnancePayloadData data) => Dispenser.OnData(data);

        public OrdnanceShellAppearance GetShellAppearance(OrdnanceDefinition definition)
        {
            var spec = (DeployableSpec)definition.Parameters;
            var look = new OrdnanceShellAppearance(spec.Burrow, spec.WorkSeconds)
            {
                Head = Models.Get(spec.Head),
                HeadScale = spec.Scale,
                // The model's Front points the way a shell's head and a rigid prop's muzzle point,
                // so the descent's muzzle alignment applies to it unchanged.
                HeadFront = ArsenalArt.FrontToForward,
            };
            if (spec.Kind == DeployableKind.Dispenser)
                look.Dive = seconds => 1f - DispenserPlan.Pose(spec, seconds).Lift;
            return look;
        }
    }

    // One device on its tile: the host's copy also holds the live source and course node;
    // both sides run their own clock from the shared definition.
    internal sealed class Deployable
    {
        internal DeployableSpec Spec;
        internal ulong Summoner;
        internal uint ThrowId;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal float OpenAt, ReadyAt, EndsAt, FieldEndsAt;
        internal int Seed;
        internal uint DefinitionHash;
        internal OrdnanceShell Shell;
        internal float NextSweepFx;

        internal readonly int TowerKey = Fx.NewKey();
        internal PointLightSpec LightSpec;
        internal Articulation Art;
        internal List<Transform> Moving = new();
        internal Transform Top;
        internal int Light;

        internal Player.PlayerAgent Source;
        internal AIGraph.AIG_CourseNode Node;
        internal bool Started, Ended, Laid, Rose;
        internal System.Random Rng;
        internal float NextAt;
        internal Dispenser.HostField Field;
        internal ItemReplicator FogReplicator;
        internal FogRepellerInstance FogItem;
        internal bool FogApplied;
    }

    internal static class Deployables
    {
        private const float FoldDegrees = 42f;
        private const float ScanTurn = 45f;
        private const float FanTurn = 720f;

        private static readonly Color Warm = new(1f, 0.94f, 0.8f);
        private static readonly Vector3 LightLift = new(0f, 0.75f, 0f); // the emitter above the mast, in model units
        private static readonly Dictionary<(ulong, uint), HostCall> Calls = new();
        private static readonly List<Deployable> Units = new();

        internal static IReadOnlyList<Deployable> All => Units;

        private sealed class HostCall
        {
            internal Player.PlayerAgent Source;
            internal AIGraph.AIG_CourseNode Node;
        }

        internal static void HostArrived(OrdnanceExecution e)
        {
            if (e.CourseNode == null)
                throw new InvalidOperationException("The landing course node is gone.");
            // Keyed by summoner and throw, so Arrived on the same host can take this throw's
            // source and node.
            Calls[(e.SummonerLookup, e.ThrowId)] = new HostCall { Source = e.Summoner, Node = e.CourseNode };
        }

        internal static void Arrived(OrdnancePresentation p)
        {
            var spec = (DeployableSpec)p.Parameters;
            // The shell is ready once the burrow finishes; OpenAt backs off by the head's time so
            // the head opens before work starts, and EndsAt and FieldEndsAt count on from the same
            // ready time.
            var ready = Time.time + OrdnanceDelivery.ShellReadyDelay(p.Arrival, spec.Burrow);
            var u = new Deployable
            {
                Spec = spec,
                Summoner = p.SummonerLookup, ThrowId = p.ThrowId,
                Position = p.Position, Rotation = p.Rotation,
                OpenAt = ready - spec.Burrow.HeadSeconds,
                ReadyAt = ready,
                EndsAt = ready + spec.WorkSeconds,
                FieldEndsAt = ready + spec.WorkSeconds + spec.FieldSeconds,
                Seed = unchecked((int)p.ThrowId * (int)0x9E3779B1 ^ (int)p.SummonerLookup),
                DefinitionHash = Fnv.Hash32(p.Definition.Id),
                Shell = OrdnanceDelivery.StartShell(p),
            };
            if (spec.Kind == DeployableKind.Floodlight)
                u.LightSpec = new PointLightSpec(Warm, spec.LightRadius, spec.Intensity, 0f, 0.03f);
            // Only the host has a HostCall, filled by HostArrived; a client copy keeps Source and
            // Node null and never runs host work.
            if (Session.IsHost && Calls.TryGetValue((p.SummonerLookup, p.ThrowId), out var call))
            {
                u.Source = call.Source;
                u.Node = call.Node;
            }

            Units.Add(u);
        }

        internal static void Tick(float now)
        {
            if (Units.Count == 0) return;
            // Walks backwards so RemoveAt(i) does not shift devices still to be visited.
            for (var i = Units.Count - 1; i >= 0; i--)
            {
                var u = Units[i];
                try
                {
                    // A device that returns false or throws falls through to Retire and removal,
                    // so one failing device is dropped and the rest keep ticking.
                    if (Step(u, now)) continue;
                }
                catch (Exception e)
                {
                    Plugin.Logger.ErrorOnce($"A {u.Spec.Kind} device failed and was removed: {e}");
                }

                Retire(u);
                Units.RemoveAt(i);
            }
        }

        // Returns true while this device still has something to show or answer for.
        private static bool Step(Deployable u, float now)
        {
            // Nothing shows or runs until the head starts opening.
            if (now < u.OpenAt) return true;
            var spec = u.Spec;

            var descent = u.Shell?.HeadRise ?? 0f;
            // The floodlight's beam rides the mast above the placed tile.
            if (spec.Kind == DeployableKind.Floodlight && descent > 0f && ArsenalFxSlots.Floodlight != null)
                Fx.Hold(ArsenalFxSlots.Floodlight, u.TowerKey, u.Position + LightLift * spec.Scale, Vec.Up, float.NaN, Color.white);

            var head = u.Shell?.Head;
            if (head != null)
            {
                // Rose latches so the deploy sounds play once, on the first frame the head has
                // risen.
                if (descent > 0f && !u.Rose)
                {
                    u.Rose = true;
                    ArsenalAudio.PlayOn("turret.deploy", head, 0f);
                    if (spec.Kind == DeployableKind.Scanner) ArsenalAudio.PlayOn("radar.deploy", head, 0f);
                    if (spec.Kind == DeployableKind.Floodlight)
                    {
                        ArsenalAudio.PlayOn("floodlight.on", head, 0f);
                        // The fan loop stops by itself once the working time ends.
                        ArsenalAudio.Loop("floodlight.fan", head, () => Time.time < u.EndsAt);
                    }
                }

                Parts(u, head, now);
            }

            if (spec.Kind == DeployableKind.Scanner && now >= u.ReadyAt + spec.WorkDelay
                && now < u.EndsAt - spec.WorkDelay && now >= u.NextSweepFx)
            {
                // Sweeps repeat no faster than every half second, even when Scan is zero or small.
                u.NextSweepFx = now + Math.Max(0.5f, spec.Scan);
                var scannerHead = u.Shell?.Head;
                if (scannerHead != null) ArsenalAudio.PlayOn("radar.sweep", scannerHead, 0f);
                ArsenalFxSlots.Play(ArsenalFxSlots.ScannerSweep, u.Position + Vec.Up * (0.5f * spec.Scale), Vec.Up);
            }

            // The cold light carries up with the shell; the emitter sits above the mast, in world space.
            if (spec.Kind == DeployableKind.Floodlight && descent > 0f)
                PointLights.Hold(ref u.Light, u.Position + LightLift * spec.Scale, ref u.LightSpec, now, descent);

            if (spec.Kind == DeployableKind.Floodlight)
                DeployableActions.ApplyFog(u, now);

            if (spec.Kind == DeployableKind.Dispenser)
            {
                var dispenserHead = u.Shell?.Head;
                if (dispenserHead != null)
                    Dispenser.Frame(u, dispenserHead, now);
                else
                    Dispenser.Settle(u, now);
            }

            if (Session.IsHost)
            {
                // Work stops WorkDelay short of FieldEndsAt, so HostEnd never overlaps a last work
                // call.
                if (now >= u.ReadyAt + spec.WorkDelay && now < u.FieldEndsAt - spec.WorkDelay)
                    DeployableActions.HostWork(u, now);
                else if (now >= u.FieldEndsAt && !u.Ended)
                {
                    // Ended is shared with Retire, so whichever comes first ends the device and
                    // the other skips it.
                    u.Ended = true; // exactly once, whenever the device's standing time has lapsed
                    DeployableActions.HostEnd(u);
                }
            }

            // Stays alive until both the head has closed after work and the dispenser's field has
            // lapsed, whichever is later.
            return now < Math.Max(u.EndsAt + spec.Burrow.HeadSeconds, u.FieldEndsAt);
        }

        private static void Parts(Deployable u, GameObject head, float now)
        {
            if (u.Spec.Kind == DeployableKind.Dispenser) return; // the dispenser drives its own art
            // The articulation is built once, on the first frame a head exists; a scanner with no
            // "yaw" part leaves Top null and only folds.
            if (u.Art == null)
            {
                u.Art = new Articulation(head);
                u.Moving = u.Art.Named(u.Spec.Kind == DeployableKind.Scanner ? "petal" : "fan");
                if (u.Spec.Kind == DeployableKind.Scanner) u.Top = u.Art.Named("yaw").Count > 0 ? u.Art.Named("yaw")[0] : null;
            }

            if (u.Spec.Kind == DeployableKind.Floodlight)
            {
                // The fan pivots spin about up from the moment the head opens.
                foreach (var pivot in u.Moving)
                    u.Art.Turn(pivot, Vec.Up, ((now - u.OpenAt) * FanTurn) % 360f);
                return;
            }

            // Every pivot swings about local X through its own origin, so one angle covers a
            // panel or a folding spar; the head stands straight once unfolded.
            var unfold = u.Spec.UnfoldSeconds;
            // Fold takes the smaller of the time since ready and the time left, so the head opens
            // over UnfoldSeconds and closes over the same span before EndsAt; with unfold 2 s, 1 s
            // after ready gives SmoothStep(0.5) = 0.5, a 21 degree fold. Zero or negative unfold
            // keeps it straight.
            var fold = unfold <= 0f ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Min((now - u.ReadyAt) / unfold, (u.EndsAt - now) / unfold));
            var axis = Vector3.right;
            foreach (var pivot in u.Moving)
                u.Art.Turn(pivot, axis, (1f - fold) * FoldDegrees);
            // The top turns only after it has fully unfolded, at 45 degrees a second.
            if (u.Top != null) u.Art.Turn(u.Top, Vec.Up, Mathf.Max(0f, now - u.ReadyAt - unfold) * ScanTurn % 360f);
        }

        // Drop back whatever this device was handed and close its books on the host.
        private static void Retire(Deployable u)
        {
            Dispenser.Release(u);
            PointLights.Release(ref u.Light);
            // A device removed early, by a fault or at the end, still gets HostEnd on the host,
            // and a failure there is logged so removal still finishes.
            if (Session.IsHost && !u.Ended)
            {
                u.Ended = true;
                try { DeployableActions.HostEnd(u); } catch (Exception e) { Plugin.Logger.ErrorOnce($"Ending a {u.Spec.Kind} device failed: {e}"); }
            }

            // Drops the host's record of this throw so it does not leak past the device.
            Calls.Remove((u.Summoner, u.ThrowId));
        }

        internal static void Clear()
        {
            // Every device gives back its light and its floodlight's fog repeller.
            foreach (var u in Units)
            {
                PointLights.Release(ref u.Light);
                // Each despawn is guarded so one failure does not stop the rest from giving theirs
                // back.
                try { DeployableActions.DespawnFog(u); }
                catch (Exception e) { Plugin.Logger.ErrorOnce($"Taking back a floodlight's fog repeller failed: {e}"); }
            }

            Units.Clear();
            Calls.Clear();
            DeployableActions.Clear();
        }
    }
}
