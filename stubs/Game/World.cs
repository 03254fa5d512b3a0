// Stand-in for the game's assemblies (host game): the one small world underneath them all.
//
// How to use StandIn.World (host program, tests, ForgeCore's stand-in):
//   - Build:  World.Reset(); add data blocks (GameData.*.AddBlock); World.SetupItems() once the data is ready (the game's
//             ItemSpawnManager.Setup, which plug-in patches see); World.BuildLevel(...) makes a dimension, a zone and a row
//             of square areas on a flat floor (y = 0), each with a course node; World.AddLocalPlayer(...) puts the local
//             player (this peer: network host and master) on the floor; AddPlayer / AddEnemy / SpawnItem /
//             SpawnSentry / GiveItem / EquipGear fill it; World.Assets holds loaded assets by path.
//   - Run:    each frame the host advances UnityEngine.Time, feeds UnityEngine.Input, then calls World.Step(dt). Step reads
//             the game's input (InputMapper: WASD, LeftShift run, Space jump, Mouse0 fire/throw, R reload, E interact,
//             F flashlight, Alpha1..6 and Q slots), moves the player, fires and reloads guns, builds gear parts, flies
//             thrown items until they rest on the floor, runs sentries and enemy projectiles, and runs what was scheduled
//             with World.After. Aim with World.Aim; ThrowHeld, PickUp, FireWardenEvent, MakeNoise, EnemyShoot,
//             Warp, BuildParts, SetMaster, ReachCheckpoint / ReloadCheckpoint (pickups recalled: isRecall) do
//             those acts directly (MasterChanged, CheckpointReached, CheckpointReloaded tell of them).
//   - Hook:   every act the game does runs through a GameAct (ItemCreated, SentrySetup, SentryStep, SentryFired,
//             PickupState, ThrowableThrown, BulletWeaponFire, SyncedFire, Reload, BulletHit, GearPartsBuilt, Wielded,
//             IkSolved): Before (may Skip), After (call.Ran), Failed. ItemSpawned fires for every replicated item.
//             Values the game computes are asked through a Question (WalkVelocity, CarrySlowdown, JumpSpeed, StaminaDrain,
//             Flinch, ReloadTime, PlayerNoise, PlayerHit, WieldBlocked, HideOnBack, ToolSlotPickup): listeners
//             change asked.Value. CameraPlaced runs after the eye camera is placed; BodySound / WeaponSound let a mod
//             play its own footstep, landing, reload and dry-fire sounds (return true).
//   - Read:   World.Local, Players, Enemies, Items, Sentries, Dimensions, Areas, CourseNodes, LevelKey,
//             FloorY, AreaAt / CourseNodeAt / FloorAt, GearLoadable; the game's own statics (SNet, PlayerManager,
//             PlayerBackpackManager, InputMapper, FocusStateManager, GameDataBlockBase<T>) read the same world.
// The five methods src patches (ItemSpawnManager.Setup/SetupItemPrefabs, ItemReplicationManager.ThrowItem,
// WardenObjectiveManager.CheckAndExecuteEventsOnTrigger, Gear.BulletWeaponArchetype.PostFireCheck) and
// PlayerInventoryLocal.CheckAndWield are called from here (and from the objects here) where the game calls them.
using System;
using System.Collections.Generic;
using AIGraph;
using Enemies;
using Gear;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace StandIn
{
    public static class World
    {
        // ------------------------------------------------------------------ acts and questions

        public static readonly GameAct<(uint ItemId, Item Item, ItemMode Mode)> ItemCreated = new();
        public static readonly GameAct<(SentryGunInstance Sentry, pGearSpawnData Data)> SentrySetup = new();
        /// <summary>A sentry's life steps: "Spawn" (set up), "AssembledLocal" (parts built), "Despawn".</summary>
        public static readonly GameAct<(SentryGunInstance Sentry, string Step)> SentryStep = new();
        public static readonly GameAct<SentryGunInstance_Firing_Bullets> SentryFired = new();
        public static readonly GameAct<(LG_PickupItem_Sync Sync, pPickupItemState Old, pPickupItemState New, bool IsRecall)> PickupState = new();
        public static readonly GameAct<ThrowingWeapon> ThrowableThrown = new();
        public static readonly GameAct<BulletWeapon> BulletWeaponFire = new();
        /// <summary>Another player's gun fires (shown only).</summary>
        public static readonly GameAct<ItemEquippable> SyncedFire = new();
        public static readonly GameAct<ItemEquippable> Reload = new();
        public static readonly GameAct<Weapon.WeaponHitData> BulletHit = new();
        public static readonly GameAct<GearPartHolder> GearPartsBuilt = new();
        public static readonly GameAct<BulletWeapon> Wielded = new();
        public static readonly GameAct<PlayerSyncIK> IkSolved = new();

        /// <summary>Every replicated item spawn (pickups, placed and thrown items).</summary>
        public static event Action<pItemSpawnData, ItemReplicator>? ItemSpawned;
        public static event Action<SNet_Player>? MasterChanged;
        public static event Action? CheckpointReached;
        public static event Action? CheckpointReloaded;
        /// <summary>After the local eye camera was placed this frame.</summary>
        public static event Action<FPSCamera>? CameraPlaced;
        /// <summary>A player's body makes a sound ("Footstep", "Land") at a point; a handler returning true played its own.</summary>
        public static event Func<PlayerAgent, string, Vector3, bool>? BodySound;
        /// <summary>A gun makes a sound ("Reload", "ReloadDone", "DryFire"); a handler returning true played its own.</summary>
        public static event Func<Item, string, bool>? WeaponSound;

        public static readonly Question<PlayerAgent, Vector3> WalkVelocity = new();
        /// <summary>Whether carrying an InLevelCarry item slows the walk (value true = slowed).</summary>
        public static readonly Question<PlayerAgent, bool> CarrySlowdown = new();
        public static readonly Question<PlayerAgent, float> JumpSpeed = new();
        /// <summary>Whether running drains stamina (value true = drains).</summary>
        public static readonly Question<PlayerAgent, bool> StaminaDrain = new();
        /// <summary>Whether a hit flinches the view (value true = flinches).</summary>
        public static readonly Question<PlayerAgent, bool> Flinch = new();
        /// <summary>How long a reload lasts, in seconds.</summary>
        public static readonly Question<ItemEquippable, float> ReloadTime = new();
        /// <summary>The radius of the noise a player's move makes.</summary>
        public static readonly Question<PlayerAgent, float> PlayerNoise = new();
        /// <summary>The damage a hit does to a player, before health drops.</summary>
        public static readonly Question<(Dam_PlayerDamageBase Receiver, Agents.Agent Source), float> PlayerHit = new();
        /// <summary>Whether wielding is blocked while carrying (value true = blocked).</summary>
        public static readonly Question<PlayerInventoryBase, bool> WieldBlocked = new();
        /// <summary>Whether the local player's held item of a slot is hidden (value true = hidden).</summary>
        public static readonly Question<InventorySlot, bool> HideOnBack = new();
        /// <summary>Picking up a sentry of that public gear name: whether the tool slot keeps its own gear.</summary>
        public static readonly Question<string, bool> ToolSlotPickup = new();

        // ------------------------------------------------------------------ state

        public static string LevelKey = "";
        public const float FloorY = 0f;
        public static readonly List<Dimension> Dimensions = new();
        public static readonly List<LG_Area> Areas = new();
        public static readonly List<AIG_CourseNode> CourseNodes = new();
        public static readonly List<PlayerAgent> Players = new();
        public static readonly List<EnemyAgent> Enemies = new();
        public static readonly List<Item> Items = new();
        public static readonly List<SentryGunInstance> Sentries = new();
        public static PlayerAgent Local { get; private set; }
        /// <summary>The game's loaded assets by path (prefabs, effects); the host puts placeholders here.</summary>
        public static readonly Dictionary<string, UnityEngine.Object> Assets = new(StringComparer.Ordinal);

        static readonly List<(float At, Action Act)> Scheduled = new();
        static readonly Dictionary<LG_PickupItem_Sync, pPickupItemState> CheckpointStates = new();
        static readonly List<GearPartHolder> Building = new();
        static readonly List<(Rigidbody Body, float Radius)> Flying = new();
        static readonly List<(GameObject Blob, Vector3 Velocity, PlayerAgent Owner)> Glue = new();
        static float _noiseAt;
        static int _nextNode;

        // ------------------------------------------------------------------ setup

        /// <summary>Empties the world (not the data block tables).</summary>
        public static void Reset()
        {
            foreach (var list in new System.Collections.IList[] { Items, Sentries, Enemies, Players, Areas })
                foreach (var o in list) if (o is Component c && c != null) UnityEngine.Object.Destroy(c.gameObject);
            Dimensions.Clear(); Areas.Clear(); CourseNodes.Clear(); Players.Clear(); Enemies.Clear();
            Items.Clear(); Sentries.Clear(); Scheduled.Clear(); CheckpointStates.Clear(); Building.Clear(); Flying.Clear(); Glue.Clear();
            Local = null!;
            LevelKey = "";
            _nextNode = 0;
            SNet.Reset();
            SNet_Replication.Reset();
            PlayerManager.PlayerAgentsInLevel.Clear();
            PlayerBackpackManager.Reset();
            CellMenu.CM_PlayerLobbyBar.Bars.Clear();
            Dimension.Warpables.Clear();
            ItemSpawnManager.Reset();
            GameStateManager.CurrentStateName = eGameStateName.NoLobby;
            ElevatorRide.ElevatorRideInProgress = false;
            FocusStateManager.CurrentState = eFocusState.FPS;
            InputMapper.Blocked.Clear();
            InputMapper.Steer = null;
            var pm = new GameObject("ProjectileManager");
            ProjectileManager.Current = pm.AddComponent<ProjectileManager>();
            LayerManager.Setup();
        }

        /// <summary>The game's data is ready: item spawning is set up (ItemSpawnManager.Setup builds the item prefabs).</summary>
        public static void SetupItems() => ItemSpawnManager.Setup();

        /// <summary>
        /// Builds the level: dimension 0 (Reality), one zone (main layer, local index 0, shown as ZONE zoneAlias) and
        /// `areas` square areas of `size` metres in a row along +z from the origin, each with a floor collider (top at
        /// y = 0) on the world layer and a course node at its centre. Items are set up first if they were not yet.
        /// </summary>
        public static LG_Zone BuildLevel(string key = "A1", int areas = 3, float size = 16f, int zoneAlias = 49)
        {
            if (!ItemSpawnManager.ReadyToSpawnItems) SetupItems();
            LevelKey = key;
            GameStateManager.CurrentStateName = eGameStateName.Generating;
            var dimension = new Dimension { DimensionIndex = eDimensionIndex.Reality };
            Dimensions.Add(dimension);
            var zone = new LG_Zone { m_dimension = dimension, DimensionIndex = dimension.DimensionIndex, m_layer = new LG_Layer { m_type = LG_LayerType.MainLayer }, LocalIndex = eLocalZoneIndex.Zone_0, Alias = zoneAlias };
            dimension.Zones.Add(zone);
            for (var i = 0; i < areas; i++)
            {
                var centre = new Vector3(0f, FloorY, i * size);
                var go = new GameObject($"Area {(char)('A' + i)}") { layer = LayerManager.LAYER_DEFAULT };
                go.transform.position = centre;
                var area = go.AddComponent<LG_Area>();
                var floor = go.AddComponent<BoxCollider>();
                floor.center = new Vector3(0f, -0.5f, 0f);
                floor.size = new Vector3(size, 1f, size);
                area.m_floor = floor;
                area.m_zone = zone;
                area.m_bounds = new Bounds(centre + Vector3.up * 4f, new Vector3(size, 8f, size));
                var node = new AIG_CourseNode { NodeID = _nextNode++, m_area = area, m_zone = zone, m_dimension = dimension, Position = centre };
                area.m_courseNode = node;
                zone.m_areas.Add(area);
                Areas.Add(area);
                CourseNodes.Add(node);
            }
            GameStateManager.CurrentStateName = eGameStateName.InLevel;
            Console.WriteLine($"[world] level {key} built: ZONE {zoneAlias} with {areas} areas");
            return zone;
        }

        /// <summary>The area whose floor is under a point (null outside every area).</summary>
        public static LG_Area AreaAt(Vector3 position)
        {
            foreach (var a in Areas) if (a != null && a.Contains(position)) return a;
            return null!;
        }

        public static AIG_CourseNode CourseNodeAt(Vector3 position) => AreaAt(position)?.m_courseNode!;

        /// <summary>The floor's height under a point (negative infinity over the void).</summary>
        public static float FloorAt(Vector3 position) => AreaAt(position) != null ? FloorY : float.NegativeInfinity;

        // ------------------------------------------------------------------ players

        /// <summary>Adds the local player (this peer, the master) standing at `position`, facing `yaw` degrees.</summary>
        public static PlayerAgent AddLocalPlayer(string nickName = "Local", ulong lookup = 76561190000000001UL, Vector3? position = null, float yaw = 0f)
            => AddPlayer(nickName, lookup, true, false, position ?? new Vector3(0f, FloorY, 0f), yaw);

        public static PlayerAgent AddPlayer(string nickName, ulong lookup, bool local, bool bot, Vector3 position, float yaw = 0f)
        {
            var owner = SNet.Join(lookup, nickName, local, bot);
            var data = GameData.PlayerDataBlock.GetBlock(1u) ?? new GameData.PlayerDataBlock { persistentID = 1, name = "Default" };
            var go = new GameObject("PlayerAgent " + nickName) { layer = LayerManager.LAYER_PLAYER };
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            var agent = go.AddComponent<PlayerAgent>();
            agent.Owner = owner;
            owner.PlayerAgent = agent;
            agent.PlayerData = data;
            agent.DimensionIndex = eDimensionIndex.Reality;
            agent.CourseNode = CourseNodeAt(position);
            var eye = new GameObject("FPSCamera");
            eye.transform.SetParent(go.transform, false);
            eye.transform.localPosition = new Vector3(0f, data.eyeHeight, 0f);
            agent.FPSCamera = eye.AddComponent<FPSCamera>();
            agent.FPSCamera.Owner = agent;
            agent.FPSCamera.m_camera = eye.AddComponent<Camera>();
            // Camera.main is assigned directly here; in Unity it has no setter and instead returns
            // the first enabled camera tagged MainCamera.
            if (local) Camera.main = agent.FPSCamera.m_camera;
            var damage = go.AddComponent<Dam_PlayerDamageBase>();
            damage.Owner = agent;
            damage.Health = damage.HealthMax = data.health;
            agent.Damage = damage;
            var body = new GameObject("Body") { layer = LayerManager.LAYER_PLAYER_SYNCED };
            body.transform.SetParent(go.transform, false);
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.direction = 1; capsule.height = 1.8f; capsule.radius = 0.4f; capsule.center = new Vector3(0f, 0.9f, 0f);
            body.AddComponent<Dam_PlayerDamageLimb>();
            var inventory = local ? go.AddComponent<PlayerInventoryLocal>() : go.AddComponent<PlayerInventoryBase>();
            inventory.Owner = agent;
            var lamp = new GameObject("Flashlight");
            lamp.transform.SetParent(eye.transform, false);
            inventory.m_flashlight = lamp.AddComponent<Light>();
            inventory.m_flashlight.enabled = false;
            agent.Inventory = inventory;
            agent.Sync = go.AddComponent<PlayerSync>();
            agent.Sync.m_agent = agent;
            agent.Locomotion = new PlayerLocomotion();
            agent.PlayerCharacterController = go.AddComponent<PlayerCharacterController>();
            agent.PlayerCharacterController.SmoothPosition = position;
            agent.Stamina = go.AddComponent<PlayerStamina>();
            agent.Stamina.m_currentStamina = PlayerStamina.MaxStamina;
            var holder = new GameObject("FPItemHolder");
            holder.transform.SetParent(eye.transform, false);
            agent.FPItemHolder = holder.AddComponent<FirstPersonItemHolder>();
            var arms = new GameObject("FPSArms");
            arms.transform.SetParent(holder.transform, false);
            agent.FPItemHolder.FPSArms = arms;
            agent.AnimatorBody = go.AddComponent<Animator>();
            agent.SyncIK = go.AddComponent<PlayerSyncIK>();
            agent.NavMarker = go.AddComponent<PlayerNavMarker>();
            var marker = new GameObject("NavMarker " + nickName);
            agent.NavMarker.m_marker = marker.AddComponent<NavMarker>();
            agent.NavMarker.m_marker.m_trackingObj = go;
            PlayerBackpackManager.Create(owner);
            var bar = new GameObject("LobbyBar " + nickName).AddComponent<CellMenu.CM_PlayerLobbyBar>();
            bar.m_player = owner;
            CellMenu.CM_PlayerLobbyBar.Bars.Add(bar);
            Players.Add(agent);
            PlayerManager.PlayerAgentsInLevel.Add(agent);
            if (local) Local = agent;
            Console.WriteLine($"[world] {nickName} enters at {Fmt(position)}");
            return agent;
        }

        /// <summary>Host: another peer becomes master (this one is then a client, or the master again).</summary>
        public static void SetMaster(SNet_Player player)
        {
            if (player == null || SNet.Master == player) return;
            SNet.SetMaster(player);
            Console.WriteLine($"[world] {player.NickName} is now the host");
            MasterChanged?.Invoke(player);
        }

        /// <summary>Host: the players reach a checkpoint: every pickup's state is remembered.</summary>
        public static void ReachCheckpoint()
        {
            CheckpointStates.Clear();
            foreach (var item in Items)
                if (item is ItemInLevel { m_sync: { } sync }) CheckpointStates[sync] = sync.GetCurrentState();
            Console.WriteLine("[hud] checkpoint reached");
            CheckpointReached?.Invoke();
        }

        /// <summary>Host: the level goes back to the last checkpoint: pickups are recalled to their remembered state.</summary>
        public static void ReloadCheckpoint()
        {
            foreach (var (sync, state) in CheckpointStates)
                if (sync != null && sync && !sync.WasCollected) sync.SetState(state, true);
            Console.WriteLine("[hud] checkpoint reloaded");
            CheckpointReloaded?.Invoke();
        }

        /// <summary>Points the local player's view: body yaw and eye pitch (degrees, down positive).</summary>
        public static void Aim(float yaw, float pitch)
        {
            var agent = Local;
            if (agent == null) return;
            agent.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            agent.FPSCamera.Pitch = Math.Clamp(pitch, -89f, 89f);
            PlaceCamera(agent);
        }

        /// <summary>Puts a player at a point of a dimension, the body turned to `facing` (its yaw; the eye keeps its pitch).</summary>
        public static void Warp(PlayerAgent agent, eDimensionIndex dimension, Vector3 position, Quaternion facing)
        {
            if (agent == null) return;
            agent.DimensionIndex = dimension;
            agent.transform.position = position;
            var flat = facing * Vector3.forward;
            flat.y = 0f;
            if (flat.sqrMagnitude > 1e-6f) agent.transform.rotation = Quaternion.LookRotation(flat);
            agent.CourseNode = CourseNodeAt(position) ?? agent.CourseNode;
            agent.PlayerCharacterController.SmoothPosition = position;
            PlaceCamera(agent);
            Console.WriteLine($"[world] {agent.PlayerName} warps to {Fmt(position)}");
        }

        static void PlaceCamera(PlayerAgent agent)
        {
            var eye = agent.FPSCamera.transform;
            eye.localPosition = new Vector3(0f, agent.PlayerData?.eyeHeight ?? 1.6f, 0f);
            var kick = agent.FPSCamera.RecoilOffset;
            eye.localRotation = Quaternion.Euler(Math.Clamp(agent.FPSCamera.Pitch - kick.x, -89f, 89f), kick.y, 0f);
        }

        /// <summary>Recoil settles back at 20 degrees a second.</summary>
        static void SettleRecoil(PlayerAgent agent, float dt)
        {
            var kick = agent.FPSCamera.RecoilOffset;
            var m = kick.magnitude;
            agent.FPSCamera.RecoilOffset = m <= 20f * dt ? Vector2.zero : kick * (1f - 20f * dt / m);
        }

        // ------------------------------------------------------------------ enemies and doors

        /// <summary>Adds an enemy standing at `position` with that much health (asleep until noise or damage).</summary>
        public static EnemyAgent AddEnemy(string name, Vector3 position, float health = 20f)
        {
            var go = new GameObject(name) { layer = LayerManager.LAYER_ENEMY };
            go.transform.position = position;
            var enemy = go.AddComponent<EnemyAgent>();
            enemy.CourseNode = CourseNodeAt(position);
            enemy.EnemyBalancingData = new GameData.EnemyBalancingDataBlock { Health = health };
            var damage = go.AddComponent<Dam_EnemyDamageBase>();
            damage.Owner = enemy;
            damage.Health = damage.HealthMax = health;
            enemy.Damage = damage;
            var body = new GameObject("Body") { layer = LayerManager.LAYER_ENEMY_DAMAGABLE };
            body.transform.SetParent(go.transform, false);
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.direction = 1; capsule.height = 1.8f; capsule.radius = 0.4f; capsule.center = new Vector3(0f, 0.9f, 0f);
            var aim = new GameObject("aim");
            aim.transform.SetParent(go.transform, false);
            aim.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            Enemies.Add(enemy);
            Console.WriteLine($"[world] {name} appears at {Fmt(position)} ({health:0.#} health)");
            return enemy;
        }

        internal static void EnemyDied(EnemyAgent enemy)
        {
            foreach (var c in enemy.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            Console.WriteLine($"[world] {enemy.name} dies");
        }

        /// <summary>A noise at a point: sleeping enemies within the radius wake up.</summary>
        public static void MakeNoise(Vector3 position, float radius, AIG_CourseNode node = null)
        {
            foreach (var e in Enemies)
            {
                if (e == null || !e.Alive || e.AlertState != EnemyAlertState.Hibernating) continue;
                if (Vector3.Distance(e.Position, position) > radius) continue;
                e.AlertState = EnemyAlertState.Sighted;
                Console.WriteLine($"[world] {e.name} wakes up");
            }
        }

        /// <summary>An enemy shoots a homing projectile at a target.</summary>
        public static ProjectileTargeting EnemyShoot(EnemyAgent from, Agents.Agent target, float damage = 2f, float life = 5f)
        {
            var go = new GameObject("Projectile");
            var start = from != null ? from.transform.position + Vector3.up * 1.2f : Vector3.zero;
            go.transform.position = start;
            var p = go.AddComponent<ProjectileTargeting>();
            p.m_myPos = start;
            p.m_targetAgent = target;
            p.m_maxDamage = damage;
            p.m_endLifeTime = Time.time + life;
            ProjectileManager.Current.m_projectiles.Add(p);
            return p;
        }

        // ------------------------------------------------------------------ items

        /// <summary>Spawns an item in the level (a pickup or an instance); null when items are not set up or the block is unknown.</summary>
        public static ItemReplicator SpawnItem(uint itemId, InventorySlot slot, pItemData_Custom custom, ItemMode mode,
            Vector3 position, Quaternion rotation, AIG_CourseNode node = null, ItemReplicationManager.delItemCallback callback = null)
        {
            var data = new pItemData { itemID_gearCRC = itemId, slot = slot, custom = custom };
            return ItemReplicationManager.SpawnItem(data, callback!, mode, position, rotation, node!, Local);
        }

        internal static ItemReplicator SpawnReplicated(pItemData data, ItemReplicationManager.delItemCallback callback, ItemMode mode,
            Vector3 position, Quaternion rotation, AIG_CourseNode node, PlayerAgent player, Vector3 velocity, bool thrown)
        {
            var block = GameData.ItemDataBlock.GetBlock(data.itemID_gearCRC);
            if (!ItemSpawnManager.ReadyToSpawnItems || block == null || !block.internalEnabled) return null!;
            var go = ItemSpawnManager.Instantiate(block.persistentID, mode, block.name);
            go.layer = LayerManager.LAYER_DYNAMIC;
            go.SetActive(false);
            ItemInLevel item = block.InstanceKind switch
            {
                "Glowstick" => go.AddComponent<GlowstickInstance>(),
                "FogRepeller" => go.AddComponent<FogRepellerInstance>(),
                "ResourcePack" => go.AddComponent<ResourcePackPickup>(),
                _ => go.AddComponent<ItemInLevel>(),
            };
            item.ItemDataBlock = block;
            item.Mode = mode;
            item.Owner = player;
            item.CourseNode = node ?? CourseNodeAt(position);
            if (item is GlowstickInstance glow)
            {
                var light = new GameObject("Light");
                light.transform.SetParent(go.transform, false);
                glow.m_light = light.AddComponent<Light>();
            }
            if (item is FogRepellerInstance fog)
            {
                var sphere = new GameObject("RepellerSphere");
                sphere.transform.SetParent(go.transform, false);
                fog.m_repellerSphere = sphere.AddComponent<FogRepeller_Sphere>();
                fog.m_repellerSphere.Range = block.FogRepellerRange > 0f ? block.FogRepellerRange : 5f;
                fog.m_repellerSphere.LifeDuration = block.FogRepellerLife > 0f ? block.FogRepellerLife : 60f;
            }
            // Under Unity's physics, this non-kinematic Rigidbody would fall by gravity on its
            // own, and its trigger box would not stop it at any floor. Here World moves it only
            // while it is listed in Flying, which StepFlying steps by hand until the body reaches
            // FloorAt.
            var body = go.AddComponent<Rigidbody>();
            body.velocity = velocity;
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0f, block.ModelSize * 0.5f, 0f);
            box.size = Vector3.one * block.ModelSize;
            var replicator = new ItemReplicator { Key = SNet_Replication.NextKey(), Item = item };
            SNet_Replication.Add(replicator);
            item.ReplicationWrapper = replicator;
            data.replicatorRef.SetID(replicator);
            item.pItemData = data;
            if (mode == ItemMode.Pickup)
            {
                var sync = go.AddComponent<LG_PickupItem_Sync>();
                sync.item = item;
                item.m_sync = sync;
                var interact = new GameObject("Interact") { layer = LayerManager.LAYER_INTERACTION };
                interact.transform.SetParent(go.transform, false);
                interact.AddComponent<Interact_Timed>().InteractionMessage = "Pick up " + item.PublicName;
                var state = new pPickupItemState { status = ePickupItemStatus.PlacedInLevel, custom = data.custom,
                    placement = new pPickupPlacement { position = position, rotation = rotation, nodeId = item.CourseNode?.NodeID ?? -1 } };
                state.pPlayer.SetPlayer(player?.Owner);
                sync.InitState(state);
            }
            ItemCreated.Run((block.persistentID, item, mode), a =>
            {
                a.Item.transform.SetPositionAndRotation(position, rotation);
                a.Item.gameObject.SetActive(true);
            });
            Items.Add(item);
            if (thrown || velocity.sqrMagnitude > 0f) Flying.Add((body, 0f));
            Console.WriteLine($"[world] {item.PublicName} {(thrown ? "thrown" : "spawned")} at {Fmt(position)} ({mode})");
            var spawn = new pItemSpawnData { itemData = data, mode = mode, Position = position, Rotation = rotation, nodeId = item.CourseNode?.NodeID ?? -1, isThrown = thrown };
            spawn.owner.SetPlayer(player?.Owner);
            callback?.Invoke(item, player);
            ItemSpawned?.Invoke(spawn, replicator); // after the builder's callback, as its postfix
            return replicator;
        }

        /// <summary>Removes a replicated item or sentry from the level.</summary>
        public static void Despawn(IReplicator replicator)
        {
            if (replicator == null) return;
            Component target = replicator switch
            {
                ItemReplicator ir => ir.Item,
                GearReplicator gr => gr.Item,
                _ => null!,
            };
            if (target is SentryGunInstance sentry)
            {
                SentryStep.Run((sentry, "Despawn"), _ => { });
                Sentries.Remove(sentry);
                Dimension.RemoveWarpable(sentry);
            }
            if (target is Item item) Items.Remove(item);
            SNet_Replication.Remove(replicator);
            if (target != null)
            {
                Console.WriteLine($"[world] {((Item)target).PublicName} despawned");
                UnityEngine.Object.Destroy(target.gameObject);
                target.Collect();
            }
            if (replicator is Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase o) o.Collect();
        }

        /// <summary>The local player takes a pickup (or a sentry) within reach, through the game's own interaction.</summary>
        public static bool PickUp(Item item)
        {
            var agent = Local;
            if (agent == null || item == null || !item || !agent.Alive) return false;
            if (Vector3.Distance(agent.Position, item.transform.position) > 2.5f) { Console.WriteLine("[hud] too far to pick up"); return false; }
            if (item is SentryGunInstance sentry)
            {
                if (sentry.m_interactPickup == null || !sentry.m_interactPickup.enabled) return false;
                var keep = ToolSlotPickup.Ask(sentry.GearIDRange?.PublicGearName ?? "", false);
                var bag = PlayerBackpackManager.LocalBackpack;
                if (bag != null) bag.AmmoStorage.ClassAmmo.AmmoInPack = Math.Min(bag.AmmoStorage.ClassAmmo.AmmoMaxCap, bag.AmmoStorage.ClassAmmo.AmmoInPack + sentry.Ammo);
                if (!keep && sentry.GearIDRange != null) EquipGear(InventorySlot.GearClass, sentry.GearIDRange);
                Console.WriteLine($"[world] {agent.PlayerName} picks up the sentry");
                Despawn(sentry.Replicator);
                return true;
            }
            if (item is not ItemInLevel pickup || pickup.GetSyncComponent() is not { } sync) return false;
            var interact = item.GetComponentInChildren<Interact_Timed>(true);
            if (interact == null || !interact.enabled) { Console.WriteLine("[hud] can't pick that up now"); return false; }
            var state = sync.GetCurrentState();
            if (state.status != ePickupItemStatus.PlacedInLevel) return false;
            sync.AttemptPickupInteraction(ePickupItemInteractionType.Pickup, agent.Owner, state.custom, item.transform.position,
                item.transform.rotation, pickup.CourseNode, false, false);
            GiveItem(item.ItemDataBlock.persistentID, state.custom.ammo);
            return true;
        }

        /// <summary>Puts an item into its slot of the local backpack with that many ammo points; the slot's old item is dropped.</summary>
        public static void GiveItem(uint itemId, float ammo)
        {
            var agent = Local;
            var bag = PlayerBackpackManager.LocalBackpack;
            var block = GameData.ItemDataBlock.GetBlock(itemId);
            if (agent == null || bag == null || block == null) return;
            var slot = block.inventorySlot;
            if (bag.TryGetBackpackItem(slot, out var old)) ClearSlot(slot, false);
            var go = new GameObject(block.name + " (held)");
            go.transform.SetParent(agent.FPSCamera.transform, false);
            go.transform.localPosition = new Vector3(0.2f, -0.2f, 0.4f);
            go.SetActive(false);
            ItemEquippable held = block.Throwable ? go.AddComponent<ThrowingWeapon>() : go.AddComponent<ItemEquippable>();
            held.ItemDataBlock = block;
            held.Owner = agent;
            held.Mode = ItemMode.ThirdPerson;
            held.pItemData = new pItemData { itemID_gearCRC = itemId, slot = slot, custom = new pItemData_Custom { ammo = ammo } };
            if (held is ThrowingWeapon thrower) thrower.m_throwSoundEvent = block.ThrowSoundEvent;
            ItemCreated.Run((itemId, held, ItemMode.ThirdPerson), _ => { });
            bag.Slots[slot] = new BackpackItem { ItemID = itemId, Instance = held };
            var pool = bag.AmmoStorage.Get(PlayerAmmoStorage.AmmoTypeOf(slot));
            pool.CostOfBullet = 1f;
            pool.AmmoMaxCap = Math.Max(1, block.ConsumableAmmoMax);
            pool.AmmoInPack = Math.Clamp(ammo, 0f, pool.AmmoMaxCap);
            Console.WriteLine($"[hud] {block.publicName} in {slot} ({pool.BulletsInPack})");
        }

        /// <summary>Empties a local slot; with `drop` the item is put on the floor in front of the player as a pickup.</summary>
        public static void ClearSlot(InventorySlot slot, bool drop)
        {
            var agent = Local;
            var bag = PlayerBackpackManager.LocalBackpack;
            if (agent == null || bag == null || !bag.TryGetBackpackItem(slot, out var item)) return;
            var pool = bag.AmmoStorage.Get(PlayerAmmoStorage.AmmoTypeOf(slot));
            var ammo = pool.AmmoInPack;
            bag.Slots.Remove(slot);
            if (item.Instance != null)
            {
                if (agent.Inventory.WieldedItem == item.Instance) { agent.Inventory.WieldedItem = null!; agent.Inventory.WieldedSlot = InventorySlot.None; }
                UnityEngine.Object.Destroy(item.Instance.gameObject);
            }
            if (slot is InventorySlot.Consumable or InventorySlot.ResourcePack or InventorySlot.ConsumableHeavy) pool.AmmoInPack = 0f;
            if (drop && ammo > 0f)
            {
                var at = agent.Position + agent.Rotation * Vector3.forward * 0.8f;
                at.y = FloorAt(at) > float.NegativeInfinity ? FloorY : at.y;
                SpawnItem(item.ItemID, slot, new pItemData_Custom { ammo = ammo }, ItemMode.Pickup, at, agent.Rotation, CourseNodeAt(at));
            }
        }

        /// <summary>
        /// Equips a gear in a local slot: a gun in a weapon slot when its GearJSON names an Archetype (clip full, the
        /// slot's pack pool priced by the archetype), else a plain tool. Its parts build over the next frames.
        /// </summary>
        public static BackpackItem EquipGear(InventorySlot slot, GearIDRange gear, float packAmmo = -1f)
        {
            var agent = Local;
            var bag = PlayerBackpackManager.LocalBackpack;
            if (agent == null || bag == null || gear == null) return null!;
            // A gear put in the slot the player holds is held in its place.
            var held = agent.Inventory.WieldedSlot == slot && agent.Inventory.WieldedItem != null;
            if (bag.TryGetBackpackItem(slot, out _)) ClearSlot(slot, false);
            var go = new GameObject(gear.PublicGearName);
            go.transform.SetParent(agent.FPSCamera.transform, false);
            go.SetActive(false);
            var archetype = GameData.ArchetypeDataBlock.GetBlock(gear.GetCompID(eGearComponent.Archetype));
            var isGun = archetype != null && slot is InventorySlot.GearStandard or InventorySlot.GearSpecial;
            ItemEquippable item = isGun ? go.AddComponent<BulletWeapon>() : go.AddComponent<ItemEquippable>();
            item.Owner = agent;
            item.GearIDRange = gear;
            item.ItemDataBlock = GameData.ItemDataBlock.GetBlock(gear.GetCompID(eGearComponent.BaseItem)) ?? new GameData.ItemDataBlock { name = gear.PublicGearName, publicName = gear.PublicGearName, inventorySlot = slot };
            item.AmmoType = PlayerAmmoStorage.AmmoTypeOf(slot);
            var muzzle = new GameObject("Muzzle");
            muzzle.transform.SetParent(go.transform, false);
            muzzle.transform.localPosition = new Vector3(0f, 0f, 0.6f);
            item.MuzzleAlign = muzzle.transform;
            var parts = new GameObject("Parts");
            parts.transform.SetParent(go.transform, false);
            item.GearPartHolder = parts.AddComponent<GearPartHolder>();
            item.GearPartHolder.GearIDRange = gear;
            Building.Add(item.GearPartHolder);
            var pool = bag.AmmoStorage.Get(item.AmmoType);
            if (item is BulletWeapon gun)
            {
                gun.ArchetypeData = archetype;
                gun.RecoilData = GameData.RecoilDataBlock.GetBlock(archetype.RecoilDataID);
                gun.m_archeType = new BulletWeaponArchetype { m_weapon = gun, m_archetypeData = archetype, m_recoilData = gun.RecoilData };
                gun.m_clip = archetype.DefaultClipSize;
                pool.CostOfBullet = archetype.CostOfBullet;
            }
            if (packAmmo >= 0f) pool.AmmoInPack = Math.Min(packAmmo, pool.AmmoMaxCap);
            var entry = new BackpackItem { ItemID = gear.GetCompID(eGearComponent.BaseItem), Instance = item, GearIDRange = gear };
            bag.Slots[slot] = entry;
            Console.WriteLine($"[hud] {gear.PublicGearName} in {slot}");
            if (held) agent.Inventory.DoWield(slot);
            return entry;
        }

        /// <summary>Throws the local player's wielded throwable, if it holds one.</summary>
        public static bool ThrowHeld(float strength = 1f)
        {
            if (Local?.Inventory?.WieldedItem is not ThrowingWeapon thrower) return false;
            thrower.Throw(strength);
            return true;
        }

        /// <summary>The throw itself: one use leaves the stack and the item flies from the eye along the aim.</summary>
        internal static void ReleaseThrow(ThrowingWeapon weapon, float strength)
        {
            var agent = weapon.Owner;
            var bag = agent != null && PlayerBackpackManager.TryGetBackpack(agent.Owner, out var b) ? b : null;
            if (agent == null || bag == null || weapon.ItemDataBlock == null) return;
            var slot = weapon.ItemDataBlock.inventorySlot;
            var pool = bag.AmmoStorage.Get(PlayerAmmoStorage.AmmoTypeOf(slot));
            if (pool.BulletsInPack <= 0) { Console.WriteLine("[hud] nothing left to throw"); return; }
            if (!string.IsNullOrEmpty(weapon.m_throwSoundEvent)) Console.WriteLine($"[sound] {weapon.m_throwSoundEvent}");
            pool.AmmoInPack -= pool.CostOfBullet;
            var eye = agent.FPSCamera.transform;
            var data = new pItemData { itemID_gearCRC = weapon.ItemDataBlock.persistentID, slot = slot, custom = new pItemData_Custom { ammo = 1f } };
            var velocity = eye.forward * (12f * Math.Clamp(strength, 0.1f, 1f)) + Vector3.up * 2f;
            ItemReplicationManager.ThrowItem(data, ItemMode.Instance, eye.position + eye.forward * 0.3f, eye.rotation, velocity,
                agent.CourseNode ?? CourseNodeAt(agent.Position), agent, null!);
            if (pool.BulletsInPack <= 0) ClearSlot(slot, false);
        }

        // ------------------------------------------------------------------ sentries

        /// <summary>
        /// Places a sentry gun (gear with an Archetype part) for `owner` with that much ammo (holding up to ammoCap): it sets itself up from its
        /// spawn data, its parts are built over the next frames ("AssembledLocal"), then `callback` gets it.
        /// </summary>
        public static SentryGunInstance SpawnSentry(GearIDRange gear, ItemReplicationManager.delItemCallback callback, Vector3 position,
            Quaternion rotation, AIG_CourseNode node, PlayerAgent owner, float ammo, float ammoCap = 100f)
        {
            var go = new GameObject("SentryGun") { layer = LayerManager.LAYER_DYNAMIC };
            go.transform.SetPositionAndRotation(position, rotation);
            var sentry = go.AddComponent<SentryGunInstance>();
            sentry.Owner = owner;
            sentry.GearIDRange = gear;
            sentry.Mode = ItemMode.Instance;
            sentry.AmmoMaxCap = ammoCap;
            var body = new GameObject("Body");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<MeshRenderer>();
            var rotationRig = new GameObject("Rotation");
            rotationRig.transform.SetParent(go.transform, false);
            rotationRig.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            sentry.m_rotationAnimator = rotationRig.AddComponent<Animator>();
            var yaw = new GameObject("a_yaw");
            yaw.transform.SetParent(rotationRig.transform, false);
            var pitch = new GameObject("a_pitch");
            pitch.transform.SetParent(yaw.transform, false);
            pitch.transform.localPosition = new Vector3(0f, 0.2f, 0f);
            var muzzle = new GameObject("Muzzle");
            muzzle.transform.SetParent(pitch.transform, false);
            muzzle.transform.localPosition = new Vector3(0f, 0f, 0.5f);
            var eject = new GameObject("ShellEject");
            eject.transform.SetParent(pitch.transform, false);
            var firing = go.AddComponent<SentryGunInstance_Firing_Bullets>();
            firing.m_core = sentry;
            firing.MuzzleAlign = muzzle.transform;
            firing.ShellEjectAlign = eject.transform;
            sentry.m_firing = sentry.m_firingComp = firing;
            sentry.m_detection = go.AddComponent<SentryGunInstance_Detection>();
            sentry.m_detection.m_core = sentry;
            sentry.m_sync = go.AddComponent<SentryGunInstance_Sync>();
            var interact = new GameObject("Interact") { layer = LayerManager.LAYER_INTERACTION };
            interact.transform.SetParent(go.transform, false);
            sentry.m_interactPickup = interact.AddComponent<Interact_Timed>();
            sentry.m_interactPickup.InteractionMessage = "Pick up sentry";
            var parts = new GameObject("Parts");
            parts.transform.SetParent(pitch.transform, false);
            sentry.GearPartHolder = parts.AddComponent<GearPartHolder>();
            sentry.GearPartHolder.GearIDRange = gear;
            sentry.MuzzleAlign = muzzle.transform;
            var replicator = new GearReplicator { Key = SNet_Replication.NextKey(), Item = sentry };
            SNet_Replication.Add(replicator);
            sentry.Replicator = replicator;
            var data = new pGearSpawnData { gearIDRange = gear.ToPacket(), position = position, rotation = rotation, nodeId = node?.NodeID ?? -1, ammo = ammo };
            data.owner.SetPlayer(owner?.Owner);
            sentry.Setup(data);
            SentryStep.Run((sentry, "Spawn"), _ => { });
            Sentries.Add(sentry);
            Building.Add(sentry.GearPartHolder);
            Console.WriteLine($"[world] sentry {gear.PublicGearName} placed at {Fmt(position)} ({ammo:0.#} ammo)");
            callback?.Invoke(sentry, owner!);
            return sentry;
        }

        // ------------------------------------------------------------------ combat

        internal static float ReloadTimeOf(ItemEquippable item) => ReloadTime.Ask(item, item.ReloadTime);

        internal static void Shoot(BulletWeapon weapon, PlayerAgent owner, Vector3 origin, Vector3 direction, GameData.ArchetypeDataBlock data)
        {
            Console.WriteLine($"[sound] {weapon.PublicName} fires ({weapon.GetCurrentClip()} left)");
            ShootRay(weapon, owner, origin, direction, data?.Damage ?? 1f, data?.DamageFalloff ?? new Vector2(10f, 100f), 200f,
                data?.StaggerDamageMulti ?? 1f, data?.PrecisionDamageMulti ?? 1f);
        }

        /// <summary>One bullet from `origin` along `direction`: the first world or enemy collider it meets is hit.</summary>
        internal static void ShootRay(Item source, PlayerAgent owner, Vector3 origin, Vector3 direction, float damage, Vector2 falloff,
            float maxDist, float stagger = 1f, float precision = 1f)
        {
            var mask = LayerManager.MASK_WORLD | LayerManager.MASK_ENEMY_DAMAGABLE;
            if (!Physics.Raycast(origin, direction, out var hit, maxDist, mask, QueryTriggerInteraction.Ignore)) return;
            var data = new Weapon.WeaponHitData
            {
                owner = owner, damage = damage, damageFalloff = falloff, staggerMulti = stagger, precisionMulti = precision,
                sourcePos = origin, fireDir = direction.normalized, maxRayDist = maxDist, rayHit = hit,
            };
            BulletHit.Run(data, ApplyHit);
        }

        /// <summary>The game's bullet hit: full damage up to falloff.x metres, none beyond falloff.y.</summary>
        static void ApplyHit(Weapon.WeaponHitData data)
        {
            var hit = data.rayHit;
            var enemy = hit.collider != null ? hit.collider.GetComponentInParent<EnemyAgent>() : null;
            if (enemy == null || !enemy.Alive) { Console.WriteLine($"[fx] bullet impact at {Fmt(hit.point)}"); return; }
            var d = hit.distance;
            var f = data.damageFalloff;
            var scale = d <= f.x ? 1f : d >= f.y ? 0f : 1f - (d - f.x) / Math.Max(1e-3f, f.y - f.x);
            enemy.Damage.BulletDamage(data.damage * scale, data.owner, hit.point, data.fireDir, hit.normal);
        }

        /// <summary>A shot's recoil kicks the shooter's view up (and a little sideways).</summary>
        internal static void Kick(PlayerAgent owner, GameData.RecoilDataBlock recoil)
        {
            if (owner == null || recoil == null || owner.FPSCamera == null) return;
            owner.FPSCamera.RecoilOffset += new Vector2(UnityEngine.Random.Range(recoil.verticalScale.x, recoil.verticalScale.y),
                UnityEngine.Random.Range(recoil.horizontalScale.x, recoil.horizontalScale.y)) * recoil.power;
            PlaceCamera(owner);
        }

        internal static void FireGlue(PlayerAgent owner, Vector3 position, Vector3 velocity)
        {
            var blob = new GameObject("GlueBlob");
            blob.transform.position = position;
            Glue.Add((blob, velocity, owner));
        }

        /// <summary>Host: a warden event is triggered (the game checks its trigger, then runs it after its delay).</summary>
        public static void FireWardenEvent(GameData.WardenObjectiveEventData data, GameData.eWardenObjectiveEventTrigger trigger,
            bool ignoreTrigger = false, float currentDuration = 0f)
            => WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(data, trigger, ignoreTrigger, currentDuration);

        /// <summary>Runs `act` once `delay` seconds of game time have passed (during a later Step).</summary>
        public static void After(float delay, Action act) => Scheduled.Add((Time.time + Math.Max(0f, delay), act));

        // ------------------------------------------------------------------ the frame

        static readonly (InputAction Action, InventorySlot Slot)[] SlotKeys =
        {
            (InputAction.WeaponPrimary, InventorySlot.GearStandard), (InputAction.WeaponSecondary, InventorySlot.GearSpecial),
            (InputAction.WeaponTertiary, InventorySlot.GearClass), (InputAction.WeaponMelee, InventorySlot.GearMelee),
            (InputAction.SelectResourcePack, InventorySlot.ResourcePack), (InputAction.SelectConsumable, InventorySlot.Consumable),
            (InputAction.Ability1, InventorySlot.GearSpecial),
        };

        /// <summary>One frame of the game, after the host advanced UnityEngine.Time by dt and set this frame's input.</summary>
        public static void Step(float dt)
        {
            var now = Time.time;
            RunScheduled(now);
            if (Local != null && Local.Alive) StepLocal(Local, dt);
            foreach (var p in Players.ToArray()) if (p != null && p.SyncIK != null) IkSolved.Run(p.SyncIK, _ => { });
            StepParts();
            StepFlying(dt);
            StepGlue(dt);
            foreach (var s in Sentries.ToArray()) if (s != null && !s.WasCollected) s.Tick(dt);
            StepProjectiles(dt);
        }

        static void RunScheduled(float now)
        {
            for (var i = 0; i < Scheduled.Count; i++)
            {
                if (Scheduled[i].At > now) continue;
                var act = Scheduled[i].Act;
                Scheduled.RemoveAt(i--);
                act();
            }
        }

        static void StepLocal(PlayerAgent agent, float dt)
        {
            if (agent.Inventory.m_flashlight != null && InputMapper.GetButtonDown(InputAction.Flashlight, eFocusState.FPS))
            {
                agent.Inventory.m_flashlight.enabled = !agent.Inventory.m_flashlight.enabled;
                Console.WriteLine($"[fx] flashlight {(agent.Inventory.m_flashlight.enabled ? "on" : "off")}");
            }
            var inventory = agent.Inventory as PlayerInventoryLocal;
            if (inventory != null)
                foreach (var (action, slot) in SlotKeys) inventory.CheckAndWield(action, slot);

            var held = agent.Inventory.WieldedItem;
            if (held != null && held)
            {
                held.gameObject.SetActive(!HideOnBack.Ask(agent.Inventory.WieldedSlot, false));
                if (held is BulletWeapon gun && gun.m_archeType != null)
                {
                    gun.m_archeType.m_firing = InputMapper.GetButton(InputAction.Fire, eFocusState.FPS);
                    gun.m_archeType.Update();
                }
                if (held is ThrowingWeapon thrower && InputMapper.GetButtonDown(InputAction.Fire, eFocusState.FPS)) thrower.Throw(1f);
                if (InputMapper.GetButtonDown(InputAction.Reload, eFocusState.FPS)) held.TryTriggerReload();
            }
            if (PlayerBackpackManager.LocalBackpack is { } bag)
                foreach (var entry in bag.Slots.Values) if (entry.Instance is ItemEquippable eq) eq.TickReload();

            if (InputMapper.GetButtonDown(InputAction.Interact, eFocusState.FPS))
            {
                Item nearest = null;
                var best = 2.5f;
                foreach (var item in Items)
                    if (item != null && item.gameObject.activeSelf && Vector3.Distance(item.transform.position, agent.Position) < best
                        && item is ItemInLevel { m_sync: not null })
                    { nearest = item; best = Vector3.Distance(item.transform.position, agent.Position); }
                if (nearest != null) PickUp(nearest);
            }

            Move(agent, dt);
            SettleRecoil(agent, dt);
            PlaceCamera(agent);
            CameraPlaced?.Invoke(agent.FPSCamera);
        }

        static void Move(PlayerAgent agent, float dt)
        {
            var data = agent.PlayerData;
            var loco = agent.Locomotion;
            var h = InputMapper.GetAxis(InputAction.MoveHorizontal, eFocusState.FPS);
            var v = InputMapper.GetAxis(InputAction.MoveVertical, eFocusState.FPS);
            var run = InputMapper.GetButton(InputAction.Run, eFocusState.FPS);
            var input = new Vector3(h, 0f, v);
            if (input.sqrMagnitude > 1f) input = input.normalized;
            var moving = input.sqrMagnitude > 1e-4f;
            var stamina = agent.Stamina;
            var canRun = run && moving && stamina.m_currentStamina > 0.05f;
            var speed = canRun ? data.runMoveSpeed : data.walkMoveSpeed;
            if (agent.Inventory.WieldedSlot == InventorySlot.InLevelCarry && CarrySlowdown.Ask(agent, true)) speed *= 0.6f;
            var velocity = WalkVelocity.Ask(agent, agent.Rotation * input * speed);
            var pos = agent.transform.position;
            var step = velocity * dt;
            step.y = 0f;
            pos += step;

            var airborne = loco.m_currentStateEnum is PlayerLocomotion.PLOC_State.Jump or PlayerLocomotion.PLOC_State.Fall;
            if (!airborne && InputMapper.GetButtonDown(InputAction.Jump, eFocusState.FPS))
            {
                loco.VerticalVelocity = Vector3.up * (data.jumpVelInitial * JumpSpeed.Ask(agent, 1f));
                loco.m_currentStateEnum = PlayerLocomotion.PLOC_State.Jump;
                airborne = true;
                PlayBodySound(agent, "Jump", pos);
            }
            var floor = FloorAt(pos);
            if (airborne)
            {
                loco.VerticalVelocity += Physics.gravity * dt;
                pos.y += loco.VerticalVelocity.y * dt;
                if (loco.VerticalVelocity.y < 0f) loco.m_currentStateEnum = PlayerLocomotion.PLOC_State.Fall;
                if (pos.y <= floor)
                {
                    pos.y = floor;
                    loco.VerticalVelocity = Vector3.zero;
                    loco.m_currentStateEnum = PlayerLocomotion.PLOC_State.Land;
                    PlayBodySound(agent, "Land", pos);
                }
            }
            else
            {
                if (floor > float.NegativeInfinity) pos.y = floor;
                if (loco.m_currentStateEnum is PlayerLocomotion.PLOC_State.Stand or PlayerLocomotion.PLOC_State.Run or PlayerLocomotion.PLOC_State.Land)
                    loco.m_currentStateEnum = canRun ? PlayerLocomotion.PLOC_State.Run : PlayerLocomotion.PLOC_State.Stand;
            }
            var moved = pos - agent.transform.position;
            agent.transform.position = pos;
            agent.PlayerCharacterController.LastMove = moved;
            agent.PlayerCharacterController.SmoothPosition = pos;
            agent.CourseNode = CourseNodeAt(pos) ?? agent.CourseNode;

            if (canRun && StaminaDrain.Ask(agent, true)) stamina.m_currentStamina = Math.Max(0f, stamina.m_currentStamina - 0.1f * dt);
            else stamina.m_currentStamina = Math.Min(PlayerStamina.MaxStamina, stamina.m_currentStamina + 0.2f * dt);

            if (moving && !airborne && Time.time >= _noiseAt)
            {
                _noiseAt = Time.time + 0.5f;
                PlayBodySound(agent, "Footstep", pos);
                var radius = PlayerNoise.Ask(agent, canRun ? 6f : 2f);
                if (radius > 0f) MakeNoise(pos, radius, agent.CourseNode);
            }
        }

        static void StepParts()
        {
            foreach (var parts in Building.ToArray()) BuildPart(parts);
        }

        /// <summary>One part of a gear is built; the last one finishes the gear.</summary>
        static void BuildPart(GearPartHolder parts)
        {
            if (parts == null || !parts) { Building.Remove(parts!); return; }
            parts.PartsBuilt++;
            var mesh = new GameObject("Part " + parts.PartsBuilt);
            mesh.transform.SetParent(parts.transform, false);
            mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "part", vertices = new[] { new Vector3(-0.05f, -0.05f, -0.1f), new Vector3(0.05f, 0.05f, 0.1f) } };
            mesh.AddComponent<MeshRenderer>();
            if (!parts.Loaded) return;
            Building.Remove(parts);
            GearPartsBuilt.Run(parts, _ => { });
            var sentry = parts.GetComponentInParent<SentryGunInstance>();
            if (sentry != null) SentryStep.Run((sentry, "AssembledLocal"), _ => { });
        }

        static void StepFlying(float dt)
        {
            for (var i = 0; i < Flying.Count; i++)
            {
                var body = Flying[i].Body;
                if (body == null || !body) { Flying.RemoveAt(i--); continue; }
                var t = body.transform;
                var v = body.velocity + Physics.gravity * dt;
                var p = t.position + v * dt;
                var floor = FloorAt(p);
                if (p.y <= floor)
                {
                    p.y = floor;
                    t.position = p;
                    body.Sleep();
                    Flying.RemoveAt(i--);
                    var item = body.GetComponent<Item>();
                    if (item is ItemInLevel lying) lying.CourseNode = CourseNodeAt(p) ?? lying.CourseNode;
                    Console.WriteLine($"[world] {item?.PublicName ?? body.name} comes to rest at {Fmt(p)}");
                    continue;
                }
                if (p.y < -500f) { body.Sleep(); Flying.RemoveAt(i--); }
                t.position = p;
                body.velocity = v;
            }
        }

        static void StepGlue(float dt)
        {
            for (var i = 0; i < Glue.Count; i++)
            {
                var (blob, velocity, owner) = Glue[i];
                velocity += Physics.gravity * dt;
                var p = blob.transform.position + velocity * dt;
                if (p.y > FloorAt(p) && p.y > -500f) { blob.transform.position = p; Glue[i] = (blob, velocity, owner); continue; }
                p.y = Math.Max(FloorAt(p), -500f);
                blob.transform.position = p;
                Glue.RemoveAt(i--);
                Console.WriteLine($"[fx] glue lands at {Fmt(p)}");
                foreach (var e in Enemies)
                    if (e != null && e.Alive && Vector3.Distance(e.Position, p) <= 1.5f)
                    {
                        e.MoveSpeedMultiplier = 0f;
                        Console.WriteLine($"[world] {e.name} is glued");
                    }
            }
        }

        static void StepProjectiles(float dt)
        {
            var list = ProjectileManager.Current?.m_projectiles;
            if (list == null) return;
            for (var i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p == null || !p || !p.m_active || Time.time >= p.m_endLifeTime)
                {
                    if (p != null && p) UnityEngine.Object.Destroy(p.gameObject);
                    list.RemoveAt(i--);
                    continue;
                }
                var target = p.m_targetAgent;
                if (target == null || !target || !target.Alive) { p.m_active = false; continue; }
                var aim = target.Position + Vector3.up * 1f;
                var to = aim - p.m_myPos;
                var step = p.m_speed * dt;
                if (to.magnitude <= Math.Max(step, 0.5f))
                {
                    p.m_active = false;
                    if (target is PlayerAgent player) player.Damage.ReceiveDamage(p.m_maxDamage, null!);
                    continue;
                }
                p.m_myPos += to.normalized * step;
                p.transform.position = p.m_myPos;
            }
        }

        static bool Claimed<T>(Delegate? handlers, Func<T, bool> ask) where T : Delegate
        {
            if (handlers == null) return false;
            var claimed = false;
            foreach (var h in handlers.GetInvocationList()) claimed |= ask((T)h);
            return claimed;
        }

        internal static void PlayBodySound(PlayerAgent agent, string sound, Vector3 at)
        {
            if (!Claimed<Func<PlayerAgent, string, Vector3, bool>>(BodySound, h => h(agent, sound, at)))
                Console.WriteLine($"[sound] {sound.ToLowerInvariant()} ({agent.PlayerName})");
        }

        internal static void PlayWeaponSound(Item item, string sound, string line)
        {
            if (!Claimed<Func<Item, string, bool>>(WeaponSound, h => h(item, sound))) Console.WriteLine("[sound] " + line);
        }

        /// <summary>Finishes up to `count` of a gear's unbuilt parts now (as if that many frames passed for it).</summary>
        public static void BuildParts(GearPartHolder parts, int count = int.MaxValue)
        {
            if (parts == null || !Building.Contains(parts)) return;
            while (count-- > 0 && Building.Contains(parts)) BuildPart(parts);
        }

        /// <summary>Whether a gear's parts can be built here: every part it names must exist in the data.</summary>
        public static bool GearLoadable(GearIDRange gear, out string why)
        {
            why = "";
            if (gear == null) { why = "no gear"; return false; }
            var archetype = gear.GetCompID(eGearComponent.Archetype);
            if (archetype != 0 && GameData.ArchetypeDataBlock.GetBlock(archetype) == null) { why = "archetype " + archetype + " is missing"; return false; }
            var item = gear.GetCompID(eGearComponent.BaseItem);
            if (item == 0) { why = "the gear names no base item"; return false; }
            if (GameData.ItemDataBlock.GetBlock(item) == null) { why = "base item " + item + " is missing"; return false; }
            return true;
        }

        static string Fmt(Vector3 v) => $"({v.x:0.##}, {v.y:0.##}, {v.z:0.##})";
    }
}
