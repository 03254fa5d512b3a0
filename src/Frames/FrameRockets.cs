using System;
using System.Collections.Generic;
using ForgeAudio;
using ForgeCore;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance.Frames
{
    /// <summary>
    /// An exosuit's rockets: each shell flies on an arc from its tube to the point it was
    /// aimed at, and lands there. A salvo's shells share a seed and differ by index, so
    /// every client comes to the same spread. Only a settling landing deals the blast, and
    /// a failure in drawing or exploding is logged rather than thrown.
    /// </summary>
    internal static class FrameRockets
    {
        /// <summary>Shells in the air at once.</summary>
        private static readonly FrameRocketFlights<Rocket> Flying = new FrameRocketFlights<Rocket>();

        /// <summary>
        /// The shell bodies kept for reuse, a pool per round. A landed shell's body goes
        /// back to its pool rather than being destroyed.
        /// </summary>
        private static readonly Dictionary<string, Pool<GameObject>> Spare
            = new Dictionary<string, Pool<GameObject>>(StringComparer.Ordinal);

        /// <summary>Fires a salvo at the message's target, one shell per salvo slot, each from its own tube.</summary>
        internal static void Launch(FrameUnit unit, FrameRocketMessage m, float now)
        {
            // A suit spec without rockets cannot shape a salvo, so the message is dropped and
            // logged once rather than thrown.
            RocketsSpec spec = unit.Record.Spec.Rockets;
            if (spec == null)
            {
                Plugin.Logger.ErrorOnce("Exosuit rockets: suit " + unit.Record.ThrowId + " has no rockets; launch ignored.");
                return;
            }
            // A NaN or infinite target would carry into every shell's landing point, flight time
            // and blast, so the whole salvo is refused.
            if (!(float.IsFinite(m.TargetX) && float.IsFinite(m.TargetY) && float.IsFinite(m.TargetZ)))
            {
                Plugin.Logger.ErrorOnce("Exosuit rockets: suit " + unit.Record.ThrowId + " received a non-finite target; launch ignored.");
                return;
            }
            Vector3 target = new Vector3(m.TargetX, m.TargetY, m.TargetZ);

            unit.Visual?.RocketPod?.Salvo(now);
            // The fire sound plays once per salvo from tube 0, not once per shell.
            Vector3 spawn = Origin(unit, 0);
            // The last argument is true only for the suit's own pilot; a pilot of 0 counts as
            // none, so it never matches an unset local lookup.
            FrameAudio.PlayAt(FrameSound.Rocket, FrameAudio.Identity(unit), spawn, AudioKit.DimensionAt(spawn), unit.Record.Pilot != 0UL && unit.Record.Pilot == SNetwork.SNet.LocalPlayer?.Lookup);
            for (int i = 0; i < spec.Salvo; i++)
            {
                // Seed and index alone fix each shell's offset and delay, which is what lets every
                // client come to the same spread without sending it.
                FrameRules.RocketShot(m.Seed, i, spec.Spread, out float sx, out float sz, out float delay);
                Rocket shot = new Rocket
                {
                    Start = now + delay, Damage = spec.Damage, Radius = spec.Radius, Speed = spec.Speed, Index = i,
                    Unit = unit, Round = spec.Launcher.Round,
                    To = target + new Vector3(sx, 0f, sz),
                };
                // This aim uses the tube as it stands at launch time; it is redone when the shell
                // actually leaves.
                Aim(ref shot, Origin(unit, i));
                Flying.Add(shot);
            }
        }

        /// <summary>Flies the airborne shells, and where one's flight is done, lands it.</summary>
        internal static void Tick(float now)
        {
            if (Flying.Count == 0)
            {
                return;
            }
            // The whole capacity is walked because live slots may be scattered; dead slots are
            // skipped.
            for (int s = 0; s < Flying.Capacity; s++)
            {
                if (!Flying.IsLive(s))
                {
                    continue;
                }
                ref Rocket r = ref Flying.At(s);
                if (now < r.Start)
                {
                    continue;
                }
                // t runs 0 to 1 across the flight; a shell still waiting on its delay has been
                // skipped above, so t is never negative here.
                float t = (now - r.Start) / r.Duration;
                if (t >= 1f)
                {
                    // Landing is checked before firing, so a shell whose whole flight passed in
                    // one long frame lands without ever being drawn.
                    Land(s, ref r);
                    continue;
                }
                if (!r.Fired)                                  // its tube has come forward, so it leaves now
                {
                    r.Fired = true;
                    FrameRocketPod pod = r.Unit.Visual?.RocketPod;

                    // Re-aimed off the tube as it really stands: the barrel had recoiled while
                    // the shell waited, and a shell fired on the spawn-time arc would rise
                    // above its own range and land short of where it was pointed.
                    Aim(ref r, Origin(r.Unit, r.Index));
                    // Time restarts at the real departure, so the recomputed Duration covers the
                    // full arc from this frame.
                    r.Start = now;
                    t = 0f;
                    pod?.Fire(r.Index);
                    FrameFx.Backblast(r.From, -(pod?.Facing(r.Index) ?? (r.To - r.From).normalized));
                }
                // WasCollected catches a body whose scene object is gone while the managed
                // reference remains.
                if (r.Body == null || r.Body.WasCollected)
                {
                    r.Body = Take(r.Round, r.From);
                }
                if (r.Body == null)
                {
                    // Losing a body only costs drawing: the shell is retried for a body next tick
                    // and still lands on time.
                    continue;                                   // no body to be had; its time still runs
                }
                Vector3 position = Point(in r, t);
                // The heading is taken toward a point 0.02 ahead in t, clamped to 1; a near-zero
                // step keeps the old rotation, since LookRotation of a zero vector is undefined.
                Vector3 tangent = Point(in r, Math.Min(1f, t + 0.02f)) - position;
                FrameFx.RocketTrail(ref r.Trail, position);
                Transform tr = r.Body.transform;
                tr.SetPositionAndRotation(position, ForgeCore.Vec.SqrLength(tangent) > 1e-6f ? Quaternion.LookRotation(tangent) : tr.rotation);
            }
        }

        private static Vector3 Origin(FrameUnit unit, int index)
        {
            // Without a drawn pod the shell starts 2.2 above the suit's recorded position, the
            // same for every index.
            return unit.Visual?.RocketPod?.Origin(index)
                ?? new Vector3(unit.Record.X, unit.Record.Y + 2.2f, unit.Record.Z);
        }

        /// <summary>
        /// Fixes the shell's flight from where the tube stands: the arc is scaled to the
        /// run - a short shot stays nearly flat - and the time kept in step with the
        /// speed.
        /// </summary>
        private static void Aim(ref Rocket r, Vector3 from)
        {
            float distance = Vector3.Distance(from, r.To);
            r.From = from;
            // The 0.05 floor keeps the divide in Tick finite for a shell aimed at its own tube.
            r.Duration = Math.Max(0.05f, distance / r.Speed);
            // Apex height is 8% of the run, capped at 3: a 20-unit shot peaks at 1.6, and anything
            // past 37.5 peaks at 3.
            r.Arc = Math.Min(3f, distance * 0.08f);
        }

        private static Vector3 Point(in Rocket r, float t)
        {
            // sin(t·π) is 0 at both ends and 1 at mid-flight, so the shell leaves and lands
            // exactly on From and To.
            return Vector3.Lerp(r.From, r.To, t) + ForgeCore.Vec.Up * (Mathf.Sin(t * Mathf.PI) * r.Arc);
        }

        private static void Land(int slot, ref Rocket r)
        {
            // The settle result is taken before any drawing, so a failure in the presentation
            // cannot change whether damage is dealt.
            bool settling = Flying.Settle(slot, ForgeCore.Session.IsHost);
            try
            {
                FrameFx.RocketTrail(ref r.Trail, r.To);
                FrameFx.TrailEnd(ref r.Trail);                // the shell is spent: its body goes back to its pool
                if (r.Body != null && !r.Body.WasCollected)
                {
                    Give(r.Round, r.Body);
                }
                r.Body = null;
                PlayExplosion(r.To);
            }
            catch (Exception e)
            {
                Plugin.Logger.ErrorOnce("Exosuit rocket landing presentation failed: " + e);
            }
            finally
            {
                // The blast sits in finally so that only a settling landing deals damage, even if
                // sound, trail or pooling threw.
                if (settling)
                {
                    Explode(r.To, r.Radius, r.Damage);
                }
            }
        }

        private static void Explode(Vector3 point, float radius, float damage)
        {
            try
            {
                ForgeCore.Combat.Explode(point, radius, damage, 0f);
            }
            catch (Exception e)
            {
                Plugin.Logger.ErrorOnce("Exosuit rocket explosion failed: " + e);
            }
        }

        private static void PlayExplosion(Vector3 point)
        {
            FrameAudio.PlayAlone(FrameSound.RocketBlast, point);
            FrameFx.RocketExplosion(point);
        }

        /// <summary>Takes a spare shell body for a round, making one if the round has none to spare.</summary>
        private static GameObject Take(string round, Vector3 at)
        {
            if (!Spare.TryGetValue(round, out Pool<GameObject> spares))
            {
                // A round's pool is made on its first use and sized to the flight capacity, so
                // there can never be more bodies than shells in the air.
                Spare[round] = spares = Pool.Create(Flying.Capacity,
                    () => Make(round),
                    spare => spare.SetActive(true),
                    spare => spare.SetActive(false));
            }
            try
            {
                while (spares.TryTake(out GameObject body))
                {
                    if (body.WasCollected)               // its scene object went with the level
                    {
                        spares.Discard(body);            // a corpse is not recycled; a fresh one is made
                        continue;
                    }
                    body.transform.position = at;        // the first frame comes from where the shell is
                    return body;
                }
                // An empty pool means every body is already in use.
                Plugin.Logger.ErrorOnce("Exosuit rockets: all " + spares.Capacity + " bodies of round '" + round + "' are in the air; this rocket is not drawn.");
            }
            catch (Exception e)
            {
                Plugin.Logger.ErrorOnce("Exosuit rockets: a body of round '" + round + "' could not be made: " + e);
            }
            return null;                                 // the shell still flies and lands; only its drawing is lost
        }

        private static GameObject Make(string round)
        {
            GameObject body = FrameAssets.SpawnProp(round, ForgeCore.Vec.Zero, ForgeCore.Vec.Identity)
                ?? throw new InvalidOperationException("the prop is missing");
            // A fixed name marks pooled shells in the scene hierarchy.
            body.name = "ForgeOrdnance.Frames.Rocket";
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))          // a fast, small shell: no shadow
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return body;
        }

        private static void Give(string round, GameObject body)
        {
            if (Spare.TryGetValue(round, out Pool<GameObject> spares))
            {
                spares.Return(body);
            }
        }

        /// <summary>Destroys the shells still flying and the spare bodies, and empties the pools.</summary>
        internal static void Clear()
        {
            // Live shells' bodies are destroyed directly, since they are not in any pool.
            for (int s = 0; s < Flying.Capacity; s++)
            {
                if (!Flying.IsLive(s))
                {
                    continue;
                }
                ref Rocket r = ref Flying.At(s);
                FrameFx.TrailEnd(ref r.Trail);
                if (r.Body != null && !r.Body.WasCollected)
                {
                    UnityEngine.Object.Destroy(r.Body);          // shells in the air: the run is ending around them
                }
            }
            foreach (Pool<GameObject> spares in Spare.Values)
            {
                spares.Drain(spare =>
                {
                    if (spare != null && !spare.WasCollected)
                    {
                        UnityEngine.Object.Destroy(spare);
                    }
                });
            }
            // Pools are dropped only after they are drained, so the next Take builds fresh ones.
            Spare.Clear();
            Flying.Reset();
        }

        /// <summary>
        /// A value type held by ref in the flight slots; Tick and Land change the slot in place,
        /// not a copy.
        /// </summary>
        private struct Rocket
        {
            internal float Start, Duration, Arc;
            internal float Damage, Radius, Speed;
            internal int Index;
            /// <summary>
            /// The trail is passed by ref to the effect calls, which may replace it.
            /// </summary>
            internal Trail Trail;
            /// <summary>No rocket is drawn until its tube has come forward.</summary>
            internal bool Fired;
            /// <summary>Where the shell is flown from and where it lands.</summary>
            internal Vector3 From, To;
            internal FrameUnit Unit;
            /// <summary>The round it is, so it lands in the right pool's pile and flies a shell of that round.</summary>
            internal string Round;
            /// <summary>The drawn shell, taken from its round's pool; null before its tube comes forward, and while none is to be had.</summary>
            internal GameObject Body;
        }
    }
}
