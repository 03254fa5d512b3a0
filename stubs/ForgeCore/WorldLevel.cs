// Stand-in for ForgeCore (support library), world side: level queries (players by lookup, dimensions, zones, areas,
// course nodes, floors, roofs, sight lines and routes) over the stand-in game's level and its world colliders.
using System;
using System.Collections.Generic;
using AIGraph;
using LevelGeneration;
using Player;
using UnityEngine;

namespace ForgeCore
{
    public static class Level
    {
        const float Eps = 0.001f;

        /// <summary>The key of the picked expedition's level (e.g. "A1"), null before one is picked.</summary>
        public static string? ActiveKey => string.IsNullOrEmpty(StandIn.World.LevelKey) ? null : StandIn.World.LevelKey;

        // ---------------------------------------------------------------- players

        public static PlayerAgent? PlayerByLookup(ulong lookup) => PlayerByLookup(lookup, out _);

        /// <summary>The player agent of that lookup and its index in PlayerManager.PlayerAgentsInLevel (-1 when none).</summary>
        public static PlayerAgent? PlayerByLookup(ulong lookup, out int index)
        {
            var all = PlayerManager.PlayerAgentsInLevel;
            for (index = 0; index < all.Count; index++)
                if (IsPlayer(all[index], lookup)) return all[index];
            index = -1;
            return null;
        }

        /// <summary>Whether the agent is alive as an object and belongs to that lookup.</summary>
        public static bool IsPlayer(PlayerAgent? agent, ulong lookup)
            => agent != null && !agent.WasCollected && agent.Owner != null && agent.Owner.Lookup == lookup;

        // ---------------------------------------------------------------- layout

        public static bool HasDimension(int dimension)
        {
            foreach (var d in StandIn.World.Dimensions) if ((int)d.DimensionIndex == dimension) return true;
            return false;
        }

        public static bool TryZone(int dimension, int layer, int localIndex, out LG_Zone zone)
        {
            foreach (var d in StandIn.World.Dimensions)
            {
                if ((int)d.DimensionIndex != dimension) continue;
                foreach (var z in d.Zones)
                    if (z != null && (int)(z.m_layer?.m_type ?? 0) == layer && (int)z.LocalIndex == localIndex) { zone = z; return true; }
            }
            zone = null!;
            return false;
        }

        public static int AreaCount(LG_Zone zone) => zone == null ? 0 : zone.m_areas.Count;

        /// <summary>The area's centre: its course node's point. False for no such area or an area without a node.</summary>
        public static bool TryAreaCentre(LG_Zone zone, int area, out Vector3 centre)
        {
            centre = default;
            if (zone == null || area < 0 || area >= zone.m_areas.Count) return false;
            var node = zone.m_areas[area]?.m_courseNode;
            if (node == null) return false;
            centre = node.Position;
            return true;
        }

        /// <summary>
        /// The course node of the nearest area whose box comes within `radius` of the point, and that area's dimension;
        /// only areas of `dimension` when it is 0 or more.
        /// </summary>
        public static bool CourseNodeAt(Vector3 position, float radius, out AIG_CourseNode node, out int areaDimension, int dimension = -1)
        {
            node = null!;
            areaDimension = -1;
            var best = float.MaxValue;
            foreach (var d in StandIn.World.Dimensions)
            {
                if (dimension >= 0 && (int)d.DimensionIndex != dimension) continue;
                foreach (var zone in d.Zones)
                    foreach (var area in zone.m_areas)
                    {
                        if (area == null || area.m_courseNode == null) continue;
                        var gap = area.m_bounds.SqrDistance(position);
                        if (gap > radius * radius || gap >= best) continue;
                        best = gap;
                        node = area.m_courseNode;
                        areaDimension = (int)d.DimensionIndex;
                    }
            }
            return node != null;
        }

        // ---------------------------------------------------------------- geometry

        /// <summary>The floor straight below `from` within `distance`, on the world layer.</summary>
        public static bool FloorBelow(Vector3 from, float distance, ref RaycastHit hit)
        {
            if (!First(from, Vector3.down, distance, out var found)) return false;
            hit = found;
            return true;
        }

        /// <summary>The point moved onto the floor within `maxDistance` above or below it.</summary>
        public static bool TrySnap(Vector3 position, float maxDistance, out Vector3 snapped)
        {
            snapped = position;
            if (!First(position + Vector3.up * maxDistance, Vector3.down, maxDistance * 2f, out var hit)) return false;
            snapped = hit.point;
            return true;
        }

        /// <summary>How far the point can rise, up to `reach`, staying `margin` under the roof above it.</summary>
        public static float LiftUnderRoof(Vector3 position, float reach, float margin)
        {
            if (!First(position, Vector3.up, reach + margin, out var roof)) return reach;
            return Math.Clamp(roof.distance - margin, 0f, reach);
        }

        /// <summary>Nothing of the world stands between the two points (touching surfaces at the ends do not count).</summary>
        public static bool HasSight(Vector3 from, Vector3 to) => !Blocked(from, to);

        /// <summary>Something of the world stands between the two points.</summary>
        public static bool Blocked(Vector3 from, Vector3 to)
        {
            var line = to - from;
            var length = line.magnitude;
            if (length < Eps) return false;
            foreach (var hit in Physics.RaycastAll(from, line, length, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
                if (hit.distance > Eps && hit.distance < length - Eps) return true;
            return false;
        }

        /// <summary>
        /// A route from `from` to `to` around the walls, through the course nodes' points (1 m above them), no longer than
        /// `maxLength`: its corners, start and end included, go into `corners`. False with no such route or too many corners.
        /// </summary>
        public static bool TryRoute(Vector3 from, Vector3 to, float maxLength, Vector3[] corners, out int count)
        {
            count = 0;
            var points = new List<Vector3> { from, to };
            foreach (var node in StandIn.World.CourseNodes) points.Add(node.Position + Vector3.up);
            // Shortest path over the clear lines between points (Dijkstra; few points).
            var n = points.Count;
            var dist = new float[n];
            var prev = new int[n];
            var done = new bool[n];
            for (int i = 0; i < n; i++) { dist[i] = float.MaxValue; prev[i] = -1; }
            dist[0] = 0f;
            for (int round = 0; round < n; round++)
            {
                int u = -1;
                for (int i = 0; i < n; i++) if (!done[i] && (u < 0 || dist[i] < dist[u])) u = i;
                if (u < 0 || dist[u] == float.MaxValue || dist[u] > maxLength) break;
                done[u] = true;
                if (u == 1) break;
                for (int v = 0; v < n; v++)
                {
                    if (done[v]) continue;
                    var step = Vector3.Distance(points[u], points[v]);
                    if (dist[u] + step >= dist[v] || Blocked(points[u], points[v])) continue;
                    dist[v] = dist[u] + step;
                    prev[v] = u;
                }
            }
            if (!done[1] || dist[1] > maxLength) return false;
            var path = new List<Vector3>();
            for (int at = 1; at >= 0; at = prev[at]) path.Add(points[at]);
            path.Reverse();
            if (corners == null || path.Count > corners.Length) return false;
            path.CopyTo(corners);
            count = path.Count;
            return true;
        }

        /// <summary>
        /// A free place to stand `distance` from `near`: tried first along `yaw`, then turning in 45° steps. Free means a
        /// clear line from `near` (1 m up), no wall within 0.3 m at chest height, and with `requireGround` a floor within
        /// 3 m below (the spot is then on it). `yawUsed` is the direction that worked.
        /// </summary>
        public static bool FindStandSpot(Vector3 near, float yaw, float distance, bool requireGround, out Vector3 spot, out float yawUsed)
        {
            var chest = Vector3.up;
            for (int turn = 0; turn < 8; turn++)
            {
                yawUsed = yaw + (turn % 2 == 0 ? 1 : -1) * ((turn + 1) / 2) * 45f;
                var candidate = near + Quaternion.Euler(0f, yawUsed, 0f) * Vector3.forward * distance;
                if (Blocked(near + chest, candidate + chest)) continue;
                if (Physics.OverlapSphere(candidate + chest, 0.3f, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore).Length > 0) continue;
                if (requireGround)
                {
                    if (!First(candidate + chest, Vector3.down, 3f, out var floor)) continue;
                    candidate = floor.point;
                }
                spot = candidate;
                return true;
            }
            spot = near;
            yawUsed = yaw;
            return false;
        }

        /// <summary>The first world surface along a ray that does not start inside the origin's own surface.</summary>
        static bool First(Vector3 from, Vector3 direction, float distance, out RaycastHit hit)
        {
            foreach (var h in Physics.RaycastAll(from, direction, distance, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore))
                if (h.distance > Eps) { hit = h; return true; }
            hit = default;
            return false;
        }
    }
}
