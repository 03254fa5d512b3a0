using System.Collections.Generic;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

// A bullet with ribbon style, travelling an arc from a to b. The arc is visual only: its head follows a
// quadratic Bezier that bends to one side (picked by the seed) and a little upward.
internal static class ArcTrails
{
    private const int MaxArcs = 24;          // many can be in flight at once
    private static readonly List<Flight> Arcs = new();

    private sealed class Flight { internal Trail Trail; internal Vector3 From, Control, To; internal float Start, Duration; }

    internal static void Start(Vector3 from, Vector3 to, uint seed, TrailStyle style, float speed, float minTime, float maxTime)
    {
        // Beyond 24 arcs in flight new ones are dropped rather than queued; zero speed would
        // divide by zero in the duration.
        if (Arcs.Count >= MaxArcs || speed <= 0f || !(float.IsFinite(from.x + from.y + from.z + to.x + to.y + to.z))) return;
        var trail = Trails.Rent(from, style);
        // No free trail means no arc; the shot itself is unaffected.
        if (trail == null) return;
        var d = to - from; var span = ForgeCore.Vec.Length(d);
        var side = Vector3.Cross(d.normalized, ForgeCore.Vec.Up);
        // A shot fired nearly straight up or down has almost no sideways cross product, so a fixed
        // side is used instead.
        if (ForgeCore.Vec.SqrLength(side) < 0.01f) side = Vector3.right;
        side.Normalize();
        // The bend is 35% of the distance, kept within 1.5–9 m; a 10 m shot bends 3.5 m sideways
        // and 1.225 m up.
        var bend = Mathf.Clamp(span * 0.35f, 1.5f, 9f);
        // The lowest seed bit picks left or right, so every peer drawing the same shot bends it
        // the same way.
        var control = (from + to) * 0.5f + side * (((seed & 1u) == 0u ? 1f : -1f) * bend) + ForgeCore.Vec.Up * (bend * 0.35f);
        Arcs.Add(new Flight { Trail = trail, From = from, Control = control, To = to, Start = Time.time,
            Duration = Mathf.Clamp(span / speed, minTime, maxTime) });
    }

    // The head follows the arc from→control→to; the flight ends when it arrives or the trail dies.
    internal static void Tick(float now)
    {
        // Walks backwards so RemoveAt does not skip the next arc.
        for (var i = Arcs.Count - 1; i >= 0; i--)
        {
            var f = Arcs[i];
            var k = Mathf.Clamp01((now - f.Start) / f.Duration);
            var inv = 1f - k;
            if (f.Trail.Alive)
            {
                // Quadratic Bezier: at k = 0.5 the head sits at a quarter from, half control, a
                // quarter to.
                var p = inv * inv * f.From + 2f * inv * k * f.Control + k * k * f.To;
                f.Trail.Move(p, k);
            }
            // Written as !(k < 1) so a NaN progress also ends the flight instead of leaving it
            // forever.
            if (!(k < 1f) || !f.Trail.Alive)
            {
                f.Trail.End();
                Arcs.RemoveAt(i);
            }
        }
    }

    // A reset — or the arsenal being turned off — forgets every arc still in the air.
    internal static void Clear()
    {
        // The trails are ended, so none stays frozen in the scene or out of its pool.
        foreach (var f in Arcs) f.Trail.End();
        Arcs.Clear();
    }
}
