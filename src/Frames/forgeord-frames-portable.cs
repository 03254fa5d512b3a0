using System.Collections.Generic;

namespace ForgeOrdnance.Frames {
    internal static class FrameHudArt {
        internal const string Pack = "Frames";

        // Every Pack icon lands in one folder, not one per icon.
        private static readonly string[] Skills = new[] {
            "skill-charge", "skill-siege", "skill-scan", "skill-rockets", "skill-lamp", "skill-exit",
            "skill-carry", // the Carry held icon
        };
        private static readonly string[] Marks = new[] { "shield", "heat", "objective", "teammate", "arrow-around" };
        private static readonly string[] Damage = new[] { "damage-front", "damage-back", "damage-left", "damage-right" };

        private static readonly Dictionary<string, UnityEngine.Sprite> Resolved = new();
        private static readonly HashSet<string> Expected = new();
        private static readonly Dictionary<string, string> FullNames = new();

        private static readonly string Folder = System.IO.Path.Combine(Plugin.Folder, "Frames", "hud");

        internal static string VisorCracks => System.IO.Path.Combine(Folder, "visor-cracks.png");

        // Must run before the first FrameHud screen is built. The pack is registered by
        // full name, so the sprite key names stay what the HUD draw asks for today.
        internal static void Register(ForgeUI.UIKitMod ui) {
            var icons = ui.Icons(Pack);
            // With no icon pack there is nothing to register into, and every later lookup simply
            // misses.
            if (icons is null) return;
            var names = new List<string>(Skills);
            names.AddRange(Marks);
            names.AddRange(Damage);
            // A wildcard pattern, so badge files for species added later are picked up without
            // listing each one.
            names.Add("mark-*"); // a badge per frame species, whatever new ones bring
            icons.RegisterFolder(Folder, names.ToArray());
        }

        // The first HUD redraw settles the palette: every sprite resolves exactly
        // once, so a PNG missing from the folder warns once instead of once a frame.
        private static bool _settled;

        internal static void Settle() {
            _settled = true;
            // Resolves every model expected before settling. Now that _settled is true, a model
            // that still misses is cached as null.
            foreach (var key in Expected) Mark(key);
        }

        // Species keep arriving after the settling draw, and a sprite that does not
        // resolve is remembered as not found once settled. Expect is how they ask:
        internal static void Expect(string model) {
            // Add returns false for a model already known, so a duplicate Expect never looks it up
            // twice.
            if (Expected.Add(model) && _settled) Mark(model);
        }

        private static UnityEngine.Sprite Lookup(string key, bool mark) {
            if (Resolved.TryGetValue(key, out var sprite)) return sprite;

            // A mark model isn't a Pack icon: the badge is its model's own file, under a
            // full name the pack can see, because a full name always means the pack.
            if (!FullNames.TryGetValue(key, out var full)) FullNames.Add(key, full = mark ? FrameModelName.MarkIcon(key) : Pack + ":" + key);

            sprite = ForgeUI.UIKit.Icon(full);
            // Until the driver has registered the folder, the first draw can land
            // before it. Keep the key and ask again next draw; once the sprite is
            // there, or the palette has settled, the answer stays cached.
            if (sprite != null || _settled) Resolved[key] = sprite;
            return sprite;
        }

        private static UnityEngine.Sprite Get(string name) => Lookup(name, false);

        internal static UnityEngine.Sprite Shield => Get("shield");   // barrier button
        internal static UnityEngine.Sprite Heat => Get("heat");       // weapon state glyph
        internal static UnityEngine.Sprite Objective => Get("objective");
        internal static UnityEngine.Sprite Teammate => Get("teammate");
        internal static UnityEngine.Sprite ArrowAround => Get("arrow-around"); // body-cam arrow

        internal static UnityEngine.Sprite Skill(FrameSpecialKind kind) => kind switch {
            FrameSpecialKind.Charge => Get("skill-charge"),
            FrameSpecialKind.Siege => Get("skill-siege"),
            FrameSpecialKind.Scan => Get("skill-scan"),
            _ => null,
        };
        internal static UnityEngine.Sprite Rockets => Get("skill-rockets");
        internal static UnityEngine.Sprite Lamp => Get("skill-lamp");
        internal static UnityEngine.Sprite Exit => Get("skill-exit");
        internal static UnityEngine.Sprite Carry => Get("skill-carry");

        internal static UnityEngine.Sprite Mark(string model) => Lookup(model, true);

        /// <summary>
        /// Builds a new array on every read, in Damage order: front, back, left, right.
        /// </summary>
        internal static IReadOnlyList<UnityEngine.Sprite> Silhouette => System.Array.ConvertAll(Damage, Get);
    }

    internal static class FrameKeys {
        internal static ForgeUI.KeyAction Exit;
        internal static ForgeUI.KeyAction Special;
        internal static ForgeUI.KeyAction Rockets;
        internal static ForgeUI.KeyAction Lamp;

        // Exosuit-only holds, so they can't collide with anything.
        private const string Piloting = "exosuit";
        // One group, one title, for every frame family that registers after this.
        private const string Group = "keys.group.frames";

        internal static void Register() {
            Exit = OrdnanceKeys.Add("Exit", "keys.exit", Group, "G", Piloting, ForgeUI.KeyModes.DriveExosuit | ForgeUI.KeyModes.Exosuit);
            // The imprinted special: charge or siege by frame.
            Special = OrdnanceKeys.Add("Special", "keys.special", Group, "V", Piloting, ForgeUI.KeyModes.DriveExosuit | ForgeUI.KeyModes.Exosuit | ForgeUI.KeyModes.CarryExosuit | ForgeUI.KeyModes.CarryDrive | ForgeUI.KeyModes.CarryExosan);
            Rockets = OrdnanceKeys.Add("Rockets", "keys.rockets", Group, "B", Piloting, ForgeUI.KeyModes.DriveExosuit | ForgeUI.KeyModes.Exosuit | ForgeUI.KeyModes.CarryExosuit | ForgeUI.KeyModes.CarryDrive | ForgeUI.KeyModes.CarryExosan);
            // The lamp is the game's flashlight (F); this key names it on the cockpit's hint.
            Lamp = OrdnanceKeys.Add("Lamp", "keys.lamp", Group, "F", Piloting, ForgeUI.KeyModes.DriveExosuit | ForgeUI.KeyModes.Exosuit);
        }
    }

    // Each kind travels on its own message, so the host's type keeps two
    // request lanes: short asks and rocket asks.
    internal static class FrameNetwork {
        internal static ForgeCore.NetRequest Request { get; private set; }
        internal static ForgeCore.NetRequest Rockets { get; private set; }
        internal static ForgeCore.NetEvent<FrameRocketMessage> RocketLaunch { get; private set; }
        internal static ForgeCore.NetEvent<FrameFireMessage> Fire { get; private set; }
        internal static ForgeCore.NetEvent<FrameBumpMessage> Bump { get; private set; }
        internal static ForgeCore.NetEvent<FrameHitMessage> Hit { get; private set; }
        internal static void Register() {
            var channel = OrdnanceNetwork.Channel;
            // The same serve limit, 64, on both request lanes.
            Request = channel.Request("FrameRequest", 1, FrameWorld.ServeRequest, 64);
            Rockets = channel.Request("FrameRocketRequest", 1, FrameWorld.ServeRockets, 64);
            // Launches alone are sent in order, so rounds from one salvo arrive in the sequence
            // they were fired.
            RocketLaunch = channel.Event<FrameRocketMessage>("FrameRocketLaunch", FrameWorld.OnRocketLaunch, ForgeCore.NetDelivery.InOrder);
            Fire = channel.Event<FrameFireMessage>("FrameFire", FrameWorld.OnFire);
            Bump = channel.Event<FrameBumpMessage>("FrameBump", FrameWorld.OnBump);
            Hit = channel.Event<FrameHitMessage>("FrameHit", FrameWorld.OnHit);
        }
    }

    // Register every steady-state asset up front so each lands on a stable atlas layer
    // instead of forcing a later draw to re-page over it once per piloter.
    internal static class FramePrewarm {
        private const float Delay = 1.5f;     // clear of the picker's own HUD build
        private const float Spacing = 0.1f;   // one stage per level tick: spike no one's frame

        private const int LayersStage = 1;
        private const int Stages = 3;

        private static float _readyAt = -1f;
        private static float _nextAt;
        private static int _stage;

        internal static bool Done => _stage >= Stages;

        internal static void Tick(FrameHud hud, FrameRecord sample, float now) {
            if (_stage >= Stages) return;
            // The first tick only starts the clock, and every stage waits Delay after it.
            if (_readyAt < 0f) { _readyAt = now + Delay; return; }
            if (now < _readyAt || now < _nextAt) return;

            bool advance = true;
            switch (_stage) {
                case 0:
                    // Before anything draws, so the first screen is already registered.
                    hud.RegisterScreens();
                    break;
                case LayersStage:
                    // One model per draw, until there is none left to warm.
                    if (hud.WarmNextLayer() == null) { _stage++; return; }
                    advance = false;
                    break;
                default:
                    // Returning leaves _nextAt unset, so a stage that fails is retried on the next
                    // tick with no spacing.
                    if (!hud.WarmHud(sample, now)) return; // try again next tick (see WarmHud)
                    break;
            }
            _nextAt = now + Spacing;
            if (advance) _stage++;
        }

        /// <summary>
        /// Resets the stages so the next level warms everything again from stage 0.
        /// </summary>
        internal static void LevelEnded() { _readyAt = -1f; _nextAt = 0f; _stage = 0; }
    }

    // Repel: the barrier's other half, live while the holo is up. Panels stop fire;
    // this stops bodies. Every so often each red inside the wall is pushed out
    // with the game's own shove.
    internal static class FrameRepel {
        internal const float Interval = 0.25f;       // seconds between scans
        private const int Budget = 6;                // new pushes per scan: a mob is a mob
        private const float EnemyCooldown = 0.75f;   // before the same body can be pushed again
        private const float Strength = 1f;           // full at the centre, gone at the rim
        // Wrecks first: the comparison between the two frames, side by side.
        private const float WreckReach = 4f;
        private const int WreckBudget = 12;

        // Until when each body may be pushed again; pruned when it is due.
        private static readonly Dictionary<nint, float> NextPush = new();
        private static readonly List<nint> Expired = new();

        // The host's decision, once per party: only there do pushes apply, and a
        // body always reaches the host near enough to be decided on it.
        internal static void Host(FrameUnit unit, Player.PlayerAgent pilot, float now) {
            var r = unit.Record;
            var at = new UnityEngine.Vector3(r.X, r.Y + FrameRules.DomeHeight, r.Z);
            int pushed = 0;
            foreach (var body in ForgeCore.Enemies.Near(at, r.Spec.Shield.Radius)) {
                if (pushed >= Budget) break;
                var target = body.Position;
                if (!FrameRules.Repels(r, target.x, target.y, target.z)) continue;
                // The cooldown is written before the push, so one refused
                // body can't stall the rest of the scan.
                if (NextPush.TryGetValue(body.Pointer, out var due) && now < due) continue;
                NextPush[body.Pointer] = now + EnemyCooldown;

                var dir = target - at;
                dir.y = 0f;
                // A body almost level with the centre, within 0.1 horizontally, has no usable
                // direction. The pilot's facing is used instead, with its height dropped as well,
                // so normalized never sees a zero vector.
                if (ForgeCore.Vec.SqrLength(dir) < 0.01f) dir = pilot.Rotation * ForgeCore.Vec.Forward;
                dir.y = 0f;
                try { ForgeCore.Combat.Push(body.Damage, Strength, pilot, target, dir.normalized); }
                catch (System.Exception e) { Plugin.Logger.ErrorOnce($"Exosuit barrier push failed: {e}"); return; }
                pushed++;
            }
            if (pushed > 0) unit.Visual?.Pulse(now);
            // A reused pointer would come back as a stranger's cooldown. Drop what
            // has lapsed, only once there is enough to drop.
            if (NextPush.Count > 128) Prune(now);
        }

        // Shove the enemies around a wrecked suit with the ordinary push.
        internal static void Wrecked(Player.PlayerAgent pilot, UnityEngine.Vector3 at) {
            int shoved = 0;
            foreach (var body in ForgeCore.Enemies.Near(at, WreckReach)) {
                // shoved counts every candidate, not only successful pushes, so at most
                // WreckBudget enemies are tried.
                if (shoved++ >= WreckBudget) break;
                var dir = body.Position - at;
                dir.y = 0f;
                if (ForgeCore.Vec.SqrLength(dir) < 0.01f) dir = pilot.Rotation * ForgeCore.Vec.Forward;
                dir.y = 0f;
                try { ForgeCore.Combat.Push(body.Damage, Strength, pilot, body.Position, dir.normalized); }
                catch (System.Exception e) {
                    // Logged once under its key, however often it recurs.
                    Plugin.Logger.ErrorOnce("frames-wreck-push-failed", $"exosuit wreck push failed: {e}");
                    break;
                }
            }
        }

        // Is any hostile inside the live wall? The answer to a framed thrust's
        // hope: stop the frame at the holo, not on the centre of the mass shoving.
        internal static bool AnyInside(FrameRecord r, UnityEngine.Vector3 feet) {
            if (!FrameRules.BarrierUp(r)) return false;
            var at = feet + ForgeCore.Vec.Up * FrameRules.DomeHeight;
            float radiusSquared = r.Spec.Shield.Radius * r.Spec.Shield.Radius;
            foreach (var enemy in ForgeCore.Enemies.Near(at, r.Spec.Shield.Radius)) {
                // Near may return bodies past the exact radius; the squared compare trims them
                // against the sphere.
                if (ForgeCore.Vec.SqrLength(enemy.Position - at) > radiusSquared) continue;
                if (Pushable(enemy)) return true;
            }
            return false;
        }

        // Enemies the game never shoves (CanBePushed false, or immortal) don't
        // count as inside the wall.
        private static bool Pushable(Enemies.EnemyAgent enemy) {
            var data = enemy.EnemyBalancingData;
            // A null balancing record counts as unpushable.
            return data is not null && data.CanBePushed && !enemy.Damage.IsImortal;
        }

        // Drop every cooldown that has already lapsed.
        private static void Prune(float now) {
            Expired.Clear();
            foreach (var pair in NextPush) {
                if (pair.Value <= now) Expired.Add(pair.Key);
            }
            foreach (var key in Expired) NextPush.Remove(key);
        }

        internal static void Clear() { NextPush.Clear(); Expired.Clear(); }
    }

    // The exosuit's rocket pod: a tube set mounted on a bone of the suit's skinned
    // model, with a round seated at each muzzle while the rack is loaded. Each spec
    // carries the bone and the pod's offset from it.
    internal sealed class FrameRocketPod {
        // Seat the round's own nose where the prefab thought the muzzle was, so
        // its fins hide inside the tube, leaving the nose to peer out.
        private const float SeatInset = 0.015f;

        private readonly RocketsSpec _spec;
        private readonly UnityEngine.Transform[] _muzzles;
        private readonly UnityEngine.GameObject[] _seated;
        private readonly List<UnityEngine.Renderer> _renderers = new();
        private float _salvoAt;
        private bool _shadowOnly;

        private FrameRocketPod(RocketsSpec spec, UnityEngine.GameObject pod,
                                UnityEngine.Transform[] muzzles, float salvoAt) {
            _spec = spec;
            _muzzles = muzzles;
            _salvoAt = salvoAt;
            _seated = new UnityEngine.GameObject[muzzles.Length];
            _renderers.AddRange(pod.GetComponentsInChildren<UnityEngine.Renderer>(true));
            for (int i = 0; i < muzzles.Length; i++) {
                var mount = muzzles[i];
                var round = FrameAssets.SpawnProp(spec.Launcher.Round, mount.position, mount.rotation, mount);
                if (round == null) continue;
                // Put it on the muzzle, sink it by the mesh's own reach, and keep
                // its real scale.
                round.transform.localPosition = new UnityEngine.Vector3(0f, 0f, -(NoseReach(round) + SeatInset));
                round.transform.localRotation = ForgeCore.Vec.Identity;
                _renderers.AddRange(round.GetComponentsInChildren<UnityEngine.Renderer>(true));
                _seated[i] = round;
            }
        }

        // Bone space to mounting space is the skinned bind pose followed by the
        // bone's hierarchy transform, so authored local coordinates may point in
        // any direction instead of wearing the model's or the mount's axes.
        internal static FrameRocketPod Create(UnityEngine.Transform root, RocketsSpec spec, float salvoAt) {
            var launcher = spec.Launcher;
            var skin = root.GetComponentInChildren<UnityEngine.SkinnedMeshRenderer>(true);
            var bones = skin != null ? skin.bones : null;
            var bindposes = skin != null && skin.sharedMesh != null ? skin.sharedMesh.bindposes : null;
            // Bind poses line up with bones by index, so arrays of different lengths would give
            // the wrong matrix for the bone found below. Any missing piece means no launcher at
            // all, and callers must handle a null pod.
            if (skin == null || bones == null || bindposes == null || bindposes.Length != bones.Length) {
                Plugin.Logger.ErrorOnce("Exosuit rocket launcher: the model has no bind poses for its bones; the suit shows no launcher.");
                return null;
            }

            int index = -1;
            for (int i = 0; i < bones.Length; i++) {
                if (bones[i] != null && bones[i].name == launcher.Bone) { index = i; break; }
            }
            if (index < 0) {
                Plugin.Logger.ErrorOnce($"Exosuit rocket launcher: no bone '{launcher.Bone}' skins the model; the suit shows no launcher.");
                return null;
            }

            // Chain from bind-pose bone space to root space: inverse bind pose, then the skin's
            // local-to-world, then the root's world-to-local. It uses the bind pose, so the pod's
            // placement does not depend on the pose the bone is in when Create runs.
            var boneToRoot = root.worldToLocalMatrix * skin.transform.localToWorldMatrix
                      * bindposes[index].inverse;
            // Pre-multiplying by boneToRoot.inverse turns a TRS authored in root space into the bone's
            // local space. Parented to the bone, the pod then lands at the authored root position
            // and angles in the bind pose.
            var offset = boneToRoot.inverse * UnityEngine.Matrix4x4.TRS(
                new UnityEngine.Vector3(launcher.X, launcher.Y, launcher.Z),
                UnityEngine.Quaternion.Euler(launcher.Pitch, launcher.Yaw, launcher.Roll),
                UnityEngine.Vector3.one);

            var pod = FrameAssets.SpawnProp(launcher.Pod, ForgeCore.Vec.Zero, ForgeCore.Vec.Identity, bones[index]);
            if (pod == null) return null;
            pod.name = "ForgeOrdnance.Frames.RocketLauncher";
            // Column 3 of the TRS holds the translation. Rotation and lossyScale are pulled from
            // the same matrix, so any scale in the bone chain is cancelled out here rather than
            // inherited by the pod.
            pod.transform.localPosition = offset.GetColumn(3);
            pod.transform.localRotation = offset.rotation;
            pod.transform.localScale = offset.lossyScale;

            // One muzzle_N transform per barrel, numbered from 1.
            var muzzles = new List<UnityEngine.Transform>();
            // Counting stops at the first gap: if muzzle_3 is missing, muzzle_4 and later are
            // never found.
            for (int i = 1; ; i++) {
                var muzzle = ForgeVisual.Models.Find(pod.transform, "muzzle_" + i);
                if (muzzle is null) break;
                muzzles.Add(muzzle);
            }
            if (muzzles.Count < 1) {
                Plugin.Logger.ErrorOnce($"Exosuit rocket launcher {launcher.Pod} has no tube muzzle_1; the suit shows no launcher.");
                UnityEngine.Object.Destroy(pod);
                return null;
            }

            return new FrameRocketPod(spec, pod, muzzles.ToArray(), salvoAt);
        }

        // How far the round's own nose reaches along its muzzle, measured off
        // its mesh bounds.
        private static float NoseReach(UnityEngine.GameObject round) {
            var filter = round.GetComponentInChildren<UnityEngine.MeshFilter>(true);
            if (filter == null || filter.sharedMesh == null) return 0f;
            var bounds = filter.sharedMesh.bounds;
            // Starts at MinValue so that a mesh lying wholly behind the origin still gives its
            // true, negative, reach.
            float nose = float.MinValue;
            // The bits of i pick min or max on each axis, giving all eight corners of the bounds
            // box.
            for (int i = 0; i < 8; i++) {
                var corner = new UnityEngine.Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                // Measured in the round's own space, so whichever corner leads
                // along the muzzle sets the reach.
                nose = System.Math.Max(nose, round.transform.InverseTransformPoint(
                    filter.transform.TransformPoint(corner)).z);
            }
            return nose;
        }

        private UnityEngine.Transform Muzzle(int index) {
            // The rack maps a round index onto a tube, so callers may pass indexes past the number
            // of muzzles.
            return _muzzles[FrameRocketRack.Tube(index, _muzzles.Length)];
        }

        internal UnityEngine.Vector3 Origin(int index) {
            return Muzzle(index).position;
        }

        internal UnityEngine.Vector3 Facing(int index) {
            return Muzzle(index).forward;
        }

        internal void Salvo(float now) {
            _salvoAt = now;
        }

        // The muzzle flash, when its effect slot is loaded.
        internal void Fire(int index) {
            var muzzle = Muzzle(index);
            var handle = FramesFxSlots.RocketMuzzle;
            if (handle != null) ForgeVisual.Fx.Play(handle, muzzle.position, muzzle.forward);
        }

        internal void Tick(float now) {
            for (int i = 0; i < _seated.Length; i++) {
                var round = _seated[i];
                // A seat whose spawn failed stays null and is skipped, as is a round Unity has
                // already destroyed.
                if (round == null || round.WasCollected) continue;
                // Each seated round shows exactly when the rack counts its tube as loaded for this
                // salvo and cooldown. SetActive is only called on a change.
                bool loaded = FrameRocketRack.Loaded(i, _seated.Length, _spec.Salvo,
                                                      _spec.Cooldown, _salvoAt, now);
                if (round.activeSelf != loaded) round.SetActive(loaded);
            }
        }

        internal void ShadowOnly(bool shadowOnly) {
            // Returns early on an unchanged flag, so each renderer is touched only on a real
            // switch.
            if (shadowOnly == _shadowOnly) return;
            _shadowOnly = shadowOnly;
            foreach (var renderer in _renderers) {
                if (renderer != null && !renderer.WasCollected)
                    ForgeVisual.SurfaceLook.SetShadowOnly(renderer, shadowOnly);
            }
        }
    }
}
