/*
 * Helpers for the arsenal's weapons that hold no state between calls. One picks the strongest
 * enemy standing in a given room, one throws glue blobs in an even spread over every direction,
 * and one chooses what a tracking shot locks onto by scoring enemies against the aim and
 * confirming each choice with a shooter ray. The only thing they share is the 64-candidate limit
 * that the aim picker's bit mask imposes.
 */
using System;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

// Target picking and spread helpers shared by the arsenal's weapons.
internal static class ArsenalCombat
{
    private const int AimSlots = 64;          // candidates tracked in one 64-bit mask

    // The biggest enemy in the room around `centre`: ones in sight first, then the most max health, then the nearest.
    internal static Enemies.EnemyAgent? Largest(Vector3 centre, float radius, AIGraph.AIG_CourseNode room)
    {
        if (room is null) return null;
        Enemies.EnemyAgent? best = null;
        var bestSight = false; var bestHealth = 0f; var bestDist = 0f;
        var near = ForgeCore.Enemies.Near(centre, radius);
        for (var i = 0; i < near.Length; i++)
        {
            var enemy = near[i];
            if (!ForgeCore.NativeObjects.Same(enemy.CourseNode, room)) continue;
            var sight = ForgeCore.Level.HasSight(centre, ForgeCore.Enemies.AimPoint(enemy));
            var health = enemy.Damage.HealthMax;
            var dist = ForgeCore.Vec.SqrLength(enemy.Position - centre);
            // Skips the candidate when the current best wins. Sight decides first, then the higher
            // max health, then the smaller squared distance. An exact tie keeps the earlier enemy.
            // For example, a best one in sight beats any candidate out of sight.
            if (best != null && (bestSight != sight ? bestSight : health != bestHealth ? health < bestHealth : dist >= bestDist)) continue;
            best = enemy; bestSight = sight; bestHealth = health; bestDist = dist;
        }
        return best;
    }

    // Glue blobs spread evenly over a sphere (golden-angle spiral), each at a random speed in range.
    internal static void SprayGlue(Player.PlayerAgent owner, Vector3 origin, int count, float minSpeed, float maxSpeed, int seed)
    {
        if (owner == null) throw new ArgumentNullException(nameof(owner));
        if (count < 1 || minSpeed <= 0f || maxSpeed < minSpeed) throw new ArgumentOutOfRangeException(nameof(count));
        var rng = new System.Random(seed);
        var turn = (float)(rng.NextDouble() * Math.PI * 2d);
        for (var i = 0; i < count; i++)
        {
            // This spaces the heights evenly in the open range (-1, 1). With count 4, y is 0.75,
            // 0.25, -0.25 and -0.75.
            var y = 1f - 2f * (i + 0.5f) / count;
            // This is the ring radius at that height, so each direction has unit length before it
            // is scaled by speed.
            var ring = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
            // The constant is the golden angle in radians, added to a seeded random turn.
            var angle = turn + i * 2.399963f;
            var speed = minSpeed + (maxSpeed - minSpeed) * (float)rng.NextDouble();
            ProjectileManager.WantToFireGlue(owner, origin, new Vector3(Mathf.Cos(angle) * ring, y, Mathf.Sin(angle) * ring) * speed, -1f, true);
        }
    }

    // The enemy closest to the aim within `maxAngle` and `reach` that the shooter can actually hit; up to three
    // candidates are tried, best-aligned first.
    internal static Enemies.EnemyAgent? PickAimed(Agents.Agent shooter, Vector3 origin, Vector3 aim, float maxAngle, float reach)
    {
        if (shooter == null) throw new ArgumentNullException(nameof(shooter));
        // The sphere is centred halfway along the reach with radius reach/2 + 1, so it covers the
        // whole aim segment out to `reach`.
        var near = ForgeCore.Enemies.Near(origin + aim * (reach * 0.5f), reach * 0.5f + 1f);
        // Only 64 candidates fit the `tried` bit mask.
        var count = Math.Min(near.Length, AimSlots);
        if (near.Length > count)
            Plugin.Logger.ErrorOnce("arsenal-aim-candidates", "A tracking shot looked at " + count + " of the " + near.Length + " enemies in reach; the rest were not considered.");
        var tried = 0ul;
        var minDot = Mathf.Cos(maxAngle * Mathf.Deg2Rad);
        var hit = default(RaycastHit);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var pick = -1;
            // Starting at the cone's cosine means only enemies within `maxAngle` can be picked.
            // When two have equal alignment, the later one wins.
            var bestDot = minDot;
            for (var i = 0; i < count; i++)
            {
                if ((tried >> i & 1ul) != 0ul || near[i] == null) continue;
                var to = ForgeCore.Enemies.AimPoint(near[i]) - origin;
                var dist = ForgeCore.Vec.Length(to);
                if (dist < 0.5f || dist > reach) continue;
                // This is a true cosine only when `aim` has unit length, which the eye's forward
                // vector does.
                var dot = ForgeCore.Vec.Dot(to, aim) / dist;
                if (dot < bestDot) continue;
                bestDot = dot; pick = i;
            }
            if (pick < 0) return null;
            // Marking the pick as tried means the next attempt takes the next best aligned enemy.
            tried |= 1ul << pick;
            var enemy = near[pick];
            var line = ForgeCore.Enemies.AimPoint(enemy) - origin;
            // The ray runs 0.5 m past the aim point. The enemy counts only when the first collider
            // hit belongs to it, so if something else blocks the ray, the loop tries again.
            if (ForgeCore.Combat.ShooterRay(shooter, origin, line.normalized, ForgeCore.Vec.Length(line) + 0.5f, ref hit)
                && hit.collider != null && ForgeCore.Combat.IsPartOf(hit.collider, enemy))
                return enemy;
        }
        return null;
    }
}
