// Stand-in for ForgeCore (support library), world side: enemy queries, damage, pushes, noise and ray/sphere queries,
// done on the stand-in game's enemies and colliders.
using System;
using System.Collections.Generic;
using AIGraph;
using Player;
using UnityEngine;
using EnemyAgent = global::Enemies.EnemyAgent;
using EnemyDamage = global::Enemies.Dam_EnemyDamageBase;
using Agent = global::Agents.Agent;

namespace ForgeCore
{
    public static class Enemies
    {
        /// <summary>Living enemies whose body comes within `radius` of the point, nearest first.</summary>
        public static EnemyAgent[] Near(Vector3 position, float radius)
        {
            var found = new List<(EnemyAgent Enemy, float Gap)>();
            foreach (var enemy in StandIn.World.Enemies)
            {
                if (enemy == null || enemy.WasCollected || !enemy.Alive) continue;
                var gap = BodyGap(enemy, position);
                if (gap <= radius * radius) found.Add((enemy, (enemy.Position - position).sqrMagnitude));
            }
            found.Sort((a, b) => a.Gap.CompareTo(b.Gap));
            var all = new EnemyAgent[found.Count];
            for (int i = 0; i < all.Length; i++) all[i] = found[i].Enemy;
            return all;
        }

        /// <summary>Near, keeping only the enemies whose aim point is in sight of the point.</summary>
        public static EnemyAgent[] NearVisible(Vector3 position, float radius)
        {
            var seen = new List<EnemyAgent>();
            foreach (var enemy in Near(position, radius))
                if (Level.HasSight(position, AimPoint(enemy))) seen.Add(enemy);
            return seen.ToArray();
        }

        public static EnemyAlert Alert(EnemyAgent enemy) => enemy == null ? EnemyAlert.Calm : enemy.AlertState switch
        {
            global::Enemies.EnemyAlertState.Combat => EnemyAlert.Combat,
            global::Enemies.EnemyAlertState.Sighted => EnemyAlert.Sighted,
            _ => EnemyAlert.Calm,
        };

        /// <summary>Where to aim at the enemy: the middle of its body's collider, or 1 m above its feet without one.</summary>
        public static Vector3 AimPoint(EnemyAgent enemy)
        {
            var body = enemy.GetComponentInChildren<Collider>();
            return body != null ? body.bounds.center : enemy.Position + Vector3.up;
        }

        /// <summary>
        /// Slows the enemies inside the sphere (that pass `filter`) to `factor` of their speed for `seconds`; an enemy that
        /// leaves, dies or outlives the zone gets its speed back.
        /// </summary>
        public static SlowZoneLease SlowZone(Vector3 centre, float radius, float factor, float seconds, string owner,
            Func<EnemyAgent, bool>? filter = null)
        {
            var zone = new SlowZoneLease(centre, radius, factor, seconds, owner, filter);
            Console.WriteLine("[fx] slow field at " + Log.Pos(centre) + " r=" + Log.Num(radius) + " (" + owner + ")");
            SlowZoneLease.Live.Add(zone);
            zone.Tick();
            return zone;
        }

        /// <summary>Squared distance from the point to the enemy's body (its collider box, or its feet without one).</summary>
        internal static float BodyGap(EnemyAgent enemy, Vector3 position)
        {
            var body = enemy.GetComponentInChildren<Collider>();
            return body != null ? body.bounds.SqrDistance(position) : (enemy.Position - position).sqrMagnitude;
        }
    }

    /// <summary>A field that slows the enemies inside it while it lasts.</summary>
    public sealed class SlowZoneLease : IDisposable
    {
        internal static readonly List<SlowZoneLease> Live = new();

        // The zones follow the enemies each frame, before the mods' updates.
        static SlowZoneLease() => Frame.BeforeUpdate += TickAll;

        readonly float _factor, _ends;
        readonly Func<EnemyAgent, bool>? _filter;
        readonly Dictionary<EnemyAgent, float> _held = new();
        readonly HashSet<EnemyAgent> _ever = new();
        bool _disposed;

        internal SlowZoneLease(Vector3 centre, float radius, float factor, float seconds, string owner, Func<EnemyAgent, bool>? filter)
        {
            Centre = centre;
            Radius = radius;
            Owner = owner;
            _factor = factor;
            _filter = filter;
            _ends = Time.time + seconds;
        }

        public Vector3 Centre { get; }
        public float Radius { get; }
        internal string Owner { get; }
        /// <summary>Not disposed and not yet timed out.</summary>
        public bool Active => !_disposed && Time.time < _ends;
        /// <summary>How many enemies this zone has slowed so far.</summary>
        public int Slowed => _ever.Count;
        /// <summary>Speed writes that did not read back (those enemies were not slowed).</summary>
        public int Mismatches { get; private set; }

        /// <summary>Each frame: slows who came in, gives back who left; a finished zone lets everyone go.</summary>
        internal void Tick()
        {
            if (!Active) { LetGo(); return; }
            var inside = new HashSet<EnemyAgent>();
            foreach (var enemy in Enemies.Near(Centre, Radius))
                if (_filter == null || _filter(enemy)) inside.Add(enemy);
            foreach (var enemy in new List<EnemyAgent>(_held.Keys))
                if (!inside.Contains(enemy) || enemy.WasCollected || !enemy.Alive) Restore(enemy);
            foreach (var enemy in inside)
            {
                if (_held.ContainsKey(enemy)) continue;
                var before = enemy.MoveSpeedMultiplier;
                var wanted = before * _factor;
                enemy.MoveSpeedMultiplier = wanted;
                if (Math.Abs(enemy.MoveSpeedMultiplier - wanted) > 1e-5f) { Mismatches++; continue; }
                _held[enemy] = before;
                if (_ever.Add(enemy)) Console.WriteLine("[world] " + enemy.name + " is slowed to " + Log.Num(wanted) + "x");
            }
        }

        void Restore(EnemyAgent enemy)
        {
            var before = _held[enemy];
            _held.Remove(enemy);
            if (enemy == null || enemy.WasCollected) return;
            enemy.MoveSpeedMultiplier = _factor > 0f ? enemy.MoveSpeedMultiplier / _factor : before;
        }

        void LetGo()
        {
            foreach (var enemy in new List<EnemyAgent>(_held.Keys)) Restore(enemy);
            Live.Remove(this);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            LetGo();
        }

        internal static void TickAll()
        {
            foreach (var zone in Live.ToArray()) zone.Tick();
        }
    }

    public static class Combat
    {
        /// <summary>A shot's description, kept by a caller to reuse.</summary>
        public sealed class Shot { }

        /// <summary>
        /// An explosion: every living enemy whose body is inside the radius and in sight of the centre takes the damage,
        /// falling off linearly from full at the centre to none at the rim, pushed away from the centre by `force`.
        /// </summary>
        public static void Explode(Vector3 position, float radius, float damage, float force)
        {
            Console.WriteLine("[fx] explosion at " + Log.Pos(position) + " r=" + Log.Num(radius));
            Console.WriteLine("[sound] explosion");
            AreaDamage(position, radius, damage, 0f, force, BlastLine.World, null);
        }

        /// <summary>Explosion damage straight to one enemy.</summary>
        public static void ExplosionDamage(EnemyDamage damage, float amount, Vector3 position, Vector3 force)
            => damage?.ExplosionDamage(amount, position, force);

        /// <summary>
        /// Area damage: living enemies whose body is inside the radius take the damage, from full at the centre down to
        /// `edge` of it at the rim. Only those in sight (through the world's walls; Grounded looks from 0.5 m above the
        /// centre, so the floor under a grounded blast does not hide anyone) and, with a room, only those in that room.
        /// `struck` (a direct hit) takes the full damage wherever it stands.
        /// </summary>
        public static void AreaDamage(Vector3 centre, float radius, float damage, float edge, float force, BlastLine line,
            AIG_CourseNode? room, EnemyAgent? struck = null)
        {
            var eye = line == BlastLine.Grounded ? centre + Vector3.up * 0.5f : centre;
            var hit = new HashSet<EnemyAgent>();
            if (struck != null && !struck.WasCollected && struck.Alive)
            {
                hit.Add(struck);
                struck.Damage?.ExplosionDamage(damage, centre, (Enemies.AimPoint(struck) - centre).normalized * force);
            }
            foreach (var enemy in Enemies.Near(centre, radius))
            {
                if (hit.Contains(enemy)) continue;
                if (room != null && !NativeObjects.Same(enemy.CourseNode, room)) continue;
                var aim = Enemies.AimPoint(enemy);
                if (!Level.HasSight(eye, aim)) continue;
                var along = Math.Clamp(MathF.Sqrt(Enemies.BodyGap(enemy, centre)) / Math.Max(radius, 1e-4f), 0f, 1f);
                var away = aim - centre;
                away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.up;
                enemy.Damage?.ExplosionDamage(damage * (1f + (edge - 1f) * along), centre, away * force);
            }
        }

        /// <summary>A bullet's damage to one enemy, hitting at `position` along `direction`.</summary>
        public static void BulletDamage(EnemyDamage damage, float amount, Agent source, Vector3 position, Vector3 direction, Vector3 normal)
            => damage?.BulletDamage(amount, source, position, direction, normal);

        /// <summary>Fire damage to an enemy.</summary>
        public static void Fire(EnemyDamage damage, float amount, Agent source) => damage?.FireDamage(amount, source);

        /// <summary>Fire damage to a player (through the game's player hit, so hit redirects apply).</summary>
        public static void Fire(Dam_PlayerDamageBase damage, float amount, Agent source) => damage?.ReceiveDamage(amount, source);

        /// <summary>A melee hit on an enemy (the stagger multiplier is the game's; the stand-in has no stagger).</summary>
        public static void Melee(EnemyDamage damage, float amount, Agent source, Vector3 position, Vector3 direction, float staggerMulti)
            => damage?.MeleeDamage(amount, source, position, direction);

        /// <summary>The ordinary push: the enemy is moved `strength` metres along `direction` (flat), if it can be pushed.</summary>
        public static void Push(EnemyDamage damage, float strength, Agent source, Vector3 position, Vector3 direction)
        {
            if (damage == null) throw new ArgumentNullException(nameof(damage));
            direction.y = 0f;
            if (direction.sqrMagnitude < 1e-8f) return;
            damage.Push(direction.normalized * strength);
        }

        /// <summary>The shooter's ray: the first world or enemy collider along it that is not part of the shooter.</summary>
        public static bool ShooterRay(Agent shooter, Vector3 origin, Vector3 direction, float distance, ref RaycastHit hit)
        {
            if (!Ray(shooter, origin, direction, distance, out var found)) return false;
            hit = found;
            return true;
        }

        /// <summary>The shooter's ray, from a player.</summary>
        public static bool ShooterRay(PlayerAgent shooter, Vector3 origin, Vector3 direction, float distance, out RaycastHit hit)
            => Ray(shooter, origin, direction, distance, out hit);

        static bool Ray(Agent shooter, Vector3 origin, Vector3 direction, float distance, out RaycastHit hit)
        {
            var mask = LayerManager.MASK_WORLD | LayerManager.MASK_ENEMY_DAMAGABLE;
            foreach (var h in Physics.RaycastAll(origin, direction, distance, mask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || (shooter != null && h.collider.GetComponentInParent<Agent>() == shooter)) continue;
                hit = h;
                return true;
            }
            hit = default;
            return false;
        }

        /// <summary>Whether the collider belongs to the enemy's body.</summary>
        public static bool IsPartOf(Collider collider, EnemyAgent enemy)
            => collider != null && enemy != null && collider.GetComponentInParent<EnemyAgent>() == enemy;

        /// <summary>Where the shown gun's muzzle is (the eye when the gun has no muzzle).</summary>
        public static Vector3 ShownMuzzle(global::Gear.BulletWeapon weapon, Vector3 eye)
            => weapon != null && weapon.MuzzleAlign != null ? weapon.MuzzleAlign.position : eye;

        /// <summary>
        /// A noise at the point: the game's noise there (sleeping enemies within the radius wake up). False when the point
        /// is in no area (no course node within 2 m, in that dimension when it is 0 or more).
        /// </summary>
        public static bool Noise(Vector3 position, float radius, int dimension)
        {
            if (!Level.CourseNodeAt(position, 2f, out var node, out _, dimension)) return false;
            Console.WriteLine("[sound] noise at " + Log.Pos(position) + " r=" + Log.Num(radius));
            StandIn.World.MakeNoise(position, radius, node);
            return true;
        }
    }

    /// <summary>A reusable overlap query: the colliders touching a sphere.</summary>
    public sealed class ColliderQuery
    {
        readonly Collider[] _found;
        readonly bool _checkTriggers;

        public ColliderQuery(int capacity, bool checkTriggers = false)
        {
            _found = new Collider[capacity];
            _checkTriggers = checkTriggers;
        }

        internal int Count { get; private set; }
        public Collider this[int index] => index >= 0 && index < Count ? _found[index] : null!;

        /// <summary>The colliders on `layerMask` touching the sphere, up to the capacity; their count.</summary>
        public int Sphere(Vector3 centre, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            if (triggers == QueryTriggerInteraction.UseGlobal)
                triggers = _checkTriggers ? QueryTriggerInteraction.Collide : QueryTriggerInteraction.Ignore;
            Clear();
            foreach (var collider in Physics.OverlapSphere(centre, radius, layerMask, triggers))
            {
                if (Count == _found.Length) break;
                _found[Count++] = collider;
            }
            return Count;
        }

        public void Clear()
        {
            Array.Clear(_found, 0, _found.Length);
            Count = 0;
        }
    }

    /// <summary>A reusable sweep: what a sphere (radius 0: a ray) meets along a line, nearest first.</summary>
    public sealed class SweepQuery
    {
        readonly RaycastHit[] _hits;

        public SweepQuery(int capacity) => _hits = new RaycastHit[capacity];

        internal int Count { get; private set; }
        public RaycastHit this[int index] => index >= 0 && index < Count ? _hits[index] : default;

        public int Cast(Vector3 from, float radius, Vector3 direction, float distance, int layerMask, QueryTriggerInteraction triggers)
        {
            Count = 0;
            if (direction.sqrMagnitude < 1e-12f) return 0;
            direction = direction.normalized;
            var found = new List<RaycastHit>();
            if (radius <= 0f)
                found.AddRange(Physics.RaycastAll(from, direction, distance, layerMask, triggers));
            else
            {
                // Each collider near the swept path, grown by the radius, is met where the centre line enters it.
                var ray = new Ray(from, direction);
                var reach = distance * 0.5f + radius;
                foreach (var collider in Physics.OverlapSphere(from + direction * (distance * 0.5f), reach, layerMask, triggers))
                {
                    var box = collider.bounds;
                    box.Expand(radius * 2f);
                    if (!box.IntersectRay(ray, out var at) || at > distance) continue;
                    var point = collider.bounds.ClosestPoint(ray.GetPoint(at));
                    var normal = ray.GetPoint(at) - point;
                    found.Add(new RaycastHit
                    {
                        point = point, distance = at, collider = collider,
                        normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : -direction,
                    });
                }
                found.Sort((a, b) => a.distance.CompareTo(b.distance));
            }
            foreach (var hit in found)
            {
                if (Count == _hits.Length) break;
                _hits[Count++] = hit;
            }
            return Count;
        }
    }
}
