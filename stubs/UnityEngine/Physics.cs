// Stand-in for UnityEngine (engine): Bounds, Ray, RaycastHit, and Physics queries over the live colliders' boxes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 _center, _extents;
        public Bounds(Vector3 center, Vector3 size) { _center = center; _extents = size * 0.5f; }

        public Vector3 center { get => _center; set => _center = value; }
        public Vector3 extents { get => _extents; set => _extents = value; }
        public Vector3 size { get => _extents * 2f; set => _extents = value * 0.5f; }
        public Vector3 min { get => _center - _extents; set => SetMinMax(value, max); }
        public Vector3 max { get => _center + _extents; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 min, Vector3 max) { _extents = (max - min) * 0.5f; _center = min + _extents; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float amount) => _extents += new Vector3(amount, amount, amount) * 0.5f;
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            var lo = min; var hi = max;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (MathF.Abs(d) < 1E-9f)
                {
                    if (o < lo[i] || o > hi[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (lo[i] - o) / d, t2 = (hi[i] - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = MathF.Max(tmin, t1); tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) { distance = 0f; return false; }
            }
            if (tmax < 0f) { distance = 0f; return false; }
            distance = MathF.Max(tmin, 0f);
            return true;
        }

        public bool Equals(Bounds other) => _center.Equals(other._center) && _extents.Equals(other._extents);
        public override bool Equals(object? other) => other is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(_center, _extents);
        public override string ToString() => $"Center: {_center}, Extents: {_extents}";
    }

    public struct Ray
    {
        Vector3 _origin, _direction;
        public Ray(Vector3 origin, Vector3 direction) { _origin = origin; _direction = direction.normalized; }
        public Vector3 origin { get => _origin; set => _origin = value; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Vector3 GetPoint(float distance) => _origin + _direction * distance;
        public override string ToString() => $"Origin: {_origin}, Dir: {_direction}";
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

        static readonly HashSet<long> _ignored = new();
        static long Pair(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore) _ignored.Add(Pair(layer1, layer2)); else _ignored.Remove(Pair(layer1, layer2));
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => _ignored.Contains(Pair(layer1, layer2));

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var c in Collider.Live())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        /// <summary>
        /// Every query here tests only each collider's axis-aligned bounds box and takes the normal
        /// of that box's nearest face, where Unity tests the collider's real shape and surface
        /// normal.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude < 1E-12f) return hits.ToArray();
            foreach (var c in Candidates(layerMask, q))
            {
                var b = c.bounds;
                // A ray whose origin lies inside a box hits it at distance 0 here, while Unity's
                // raycasts do not detect colliders the ray starts inside.
                if (!b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                var p = ray.GetPoint(d);
                hits.Add(new RaycastHit { point = p, distance = d, normal = FaceNormal(b, p, ray.direction), collider = c });
            }
            // Hits come back sorted nearest first in this stub; Unity does not promise any order
            // for RaycastAll.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }
        static Vector3 FaceNormal(Bounds b, Vector3 p, Vector3 dir)
        {
            var lo = b.min; var hi = b.max;
            float best = float.MaxValue; var n = -dir;
            for (int i = 0; i < 3; i++)
            {
                float dl = MathF.Abs(p[i] - lo[i]), dh = MathF.Abs(p[i] - hi[i]);
                if (dl < best) { best = dl; n = Vector3.zero; n[i] = -1f; }
                if (dh < best) { best = dh; n = Vector3.zero; n[i] = 1f; }
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.bounds.SqrDistance(position) <= radius * radius) list.Add(c);
            return list.ToArray();
        }
    }
}
