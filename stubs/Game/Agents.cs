// Stand-in for the game's assemblies (host game): agents (players and enemies), their health and damage, and the
// player's parts (camera, inventory, locomotion, stamina).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Agents
{
    /// <summary>Anything that moves and fights in the level.</summary>
    public class Agent : MonoBehaviour
    {
        public virtual Vector3 Position => transform.position;
        public virtual bool Alive => true;
        public AIGraph.AIG_CourseNode CourseNode;
    }
}

namespace GameData
{
    public class EnemyBalancingDataBlock : GameDataBlockBase<EnemyBalancingDataBlock>
    {
        public float Health = 20f;
        public bool CanBePushed = true;
    }

    public class PlayerDataBlock : GameDataBlockBase<PlayerDataBlock>
    {
        public float health = 25f;
        public float walkMoveSpeed = 2f;
        public float runMoveSpeed = 4f;
        public float jumpVelInitial = 4f;
        public float eyeHeight = 1.6f;
    }
}

namespace Enemies
{
    /// <summary>How roused an enemy is.</summary>
    public enum EnemyAlertState { Hibernating = 0, Sighted = 1, Combat = 2 }

    public class EnemyAgent : Agents.Agent
    {
        public Dam_EnemyDamageBase Damage;
        public GameData.EnemyBalancingDataBlock EnemyBalancingData;
        public bool IsTagged;
        public EnemyAlertState AlertState;
        /// <summary>Slowing effects scale the enemy's move speed by this.</summary>
        public float MoveSpeedMultiplier = 1f;
        public override bool Alive => Damage != null && Damage.Health > 0f;
    }

    /// <summary>An enemy's health and the ways it is hurt.</summary>
    public class Dam_EnemyDamageBase : MonoBehaviour
    {
        public EnemyAgent Owner;
        public float Health;
        public float HealthMax;
        public bool IsImortal;

        public void BulletDamage(float dam, Agents.Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal) => Hurt(dam, "bullet", sourceAgent);
        public void MeleeDamage(float dam, Agents.Agent sourceAgent, Vector3 position, Vector3 direction) => Hurt(dam, "melee", sourceAgent);
        public void ExplosionDamage(float dam, Vector3 sourcePos, Vector3 force) => Hurt(dam, "explosion", null);
        public void FireDamage(float dam, Agents.Agent sourceAgent) => Hurt(dam, "fire", sourceAgent);

        /// <summary>Pushes the enemy along `force` (metres) unless it cannot be pushed.</summary>
        public void Push(Vector3 force)
        {
            if (Owner == null || !Owner.Alive || Owner.EnemyBalancingData is { CanBePushed: false }) return;
            force.y = 0f;
            Owner.transform.position += force;
            Owner.CourseNode = StandIn.World.CourseNodeAt(Owner.transform.position) ?? Owner.CourseNode;
            Console.WriteLine($"[world] {Owner.name} is pushed {force.magnitude:0.##} m");
        }

        void Hurt(float dam, string kind, Agents.Agent source)
        {
            if (Owner == null || Health <= 0f || !(dam > 0f)) return;
            if (IsImortal) { Console.WriteLine($"[world] {Owner.name} shrugs off {kind} damage"); return; }
            Health = Math.Max(0f, Health - dam);
            Owner.AlertState = EnemyAlertState.Combat;
            Console.WriteLine($"[world] {Owner.name} takes {dam:0.##} {kind} damage, {Health:0.##}/{HealthMax:0.##} left");
            if (Health <= 0f) StandIn.World.EnemyDied(Owner);
        }
    }
}

/// <summary>How much infection a hit brings.</summary>
public struct pInfection
{
    public float amount;
}

/// <summary>A player's health: hits and infection go through here.</summary>
public class Dam_PlayerDamageBase : MonoBehaviour
{
    public Player.PlayerAgent Owner;
    public float Health;
    public float HealthMax;
    public float Infection;

    public Agents.Agent GetBaseAgent() => Owner;

    /// <summary>A hit from an enemy (or anything): listeners may change the damage first.</summary>
    public void ReceiveDamage(float damage, Agents.Agent sourceAgent)
    {
        if (Owner == null || Health <= 0f) return;
        damage = StandIn.World.PlayerHit.Ask((this, sourceAgent), damage);
        if (!(damage > 0f)) return;
        Health = Math.Max(0f, Health - damage);
        Console.WriteLine($"[hud] {Owner.Owner?.NickName} health {Health:0.#}/{HealthMax:0.#}");
        if (StandIn.World.Flinch.Ask(Owner, true)) Console.WriteLine("[fx] the view flinches");
        if (Health <= 0f)
        {
            Owner.Locomotion.m_currentStateEnum = Player.PlayerLocomotion.PLOC_State.Downed;
            Console.WriteLine($"[world] {Owner.Owner?.NickName} is down");
        }
    }
}

/// <summary>One hit zone of a player's body; here hits reach the player's damage base directly, not through it.</summary>
public class Dam_PlayerDamageLimb : MonoBehaviour
{
    public float m_damageMultiplier = 1f;
    public void SetBaseDamagable(Dam_PlayerDamageBase damageBase) { }
}

/// <summary>The first-person camera at the player's eyes.</summary>
public class FPSCamera : MonoBehaviour
{
    public Player.PlayerAgent Owner;
    /// <summary>Where the player aims up or down (degrees, down positive).</summary>
    public float Pitch;
    /// <summary>Recoil's kick on top of the aim (x up, y right, degrees); it settles back over a moment.</summary>
    public Vector2 RecoilOffset;
    public Camera m_camera;

    /// <summary>Turns the view to look along a direction: the body takes the yaw, the eye the pitch.</summary>
    public void SetLookDirection(Vector3 direction)
    {
        if (Owner == null || direction.sqrMagnitude < 1e-8f) return;
        var d = direction.normalized;
        var yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        var pitch = -Mathf.Asin(Math.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg;
        Owner.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        Pitch = pitch;
        RecoilOffset = Vector2.zero;
        transform.localRotation = Quaternion.Euler(Pitch, 0f, 0f);
    }
}

/// <summary>The arms and held item in first person.</summary>
public class FirstPersonItemHolder : MonoBehaviour
{
    public GameObject FPSArms;
}

/// <summary>The hands' IK of the player's synced body.</summary>
public class PlayerSyncIK : MonoBehaviour { }

/// <summary>A marker in the HUD that follows an object.</summary>
public class NavMarker : MonoBehaviour
{
    public GameObject m_trackingObj;
    public void SetTrackingObject(GameObject obj) => m_trackingObj = obj;
}

public class PlayerNavMarker : MonoBehaviour
{
    public NavMarker m_marker;
}

/// <summary>What a player holds and can wield.</summary>
public class PlayerInventoryBase : MonoBehaviour
{
    public Player.PlayerAgent Owner;
    /// <summary>The player's lamp; the flashlight key turns it on and off.</summary>
    public Light m_flashlight;
    public Player.InventorySlot WieldedSlot { get; internal set; }
    public Gear.ItemEquippable WieldedItem { get; internal set; }

    /// <summary>Wields the item of a slot, unless carrying blocks it (a listener may release the block).</summary>
    internal bool DoWield(Player.InventorySlot slot)
    {
        if (slot == WieldedSlot && WieldedItem != null) return true;
        var blocked = WieldedSlot == Player.InventorySlot.InLevelCarry && slot != Player.InventorySlot.InLevelCarry;
        if (blocked && StandIn.World.WieldBlocked.Ask(this, true)) { Console.WriteLine("[hud] hands full"); return false; }
        if (Owner == null || !Player.PlayerBackpackManager.TryGetBackpack(Owner.Owner, out var bag)) return false;
        if (!bag.TryGetBackpackItem(slot, out var item) || item.Instance == null) return false;
        if (WieldedItem != null) WieldedItem.gameObject.SetActive(false);
        WieldedSlot = slot;
        WieldedItem = item.Instance as Gear.ItemEquippable;
        if (WieldedItem != null) WieldedItem.gameObject.SetActive(true);
        Console.WriteLine($"[hud] wields {item.Instance.PublicName} ({slot})");
        if (WieldedItem is Gear.BulletWeapon gun) StandIn.World.Wielded.Run(gun, _ => { });
        return true;
    }
}

public class PlayerInventoryLocal : PlayerInventoryBase
{
    /// <summary>A slot key: wields that slot when its action is pressed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckAndWield(InputAction action, Player.InventorySlot slot)
    {
        if (InputMapper.GetButtonDown != null && InputMapper.GetButtonDown(action, eFocusState.FPS)) DoWield(slot);
    }
}

namespace Player
{
    public enum InventorySlot
    {
        None = 0, GearStandard = 1, GearSpecial = 2, GearMelee = 3, GearClass = 4, ResourcePack = 5,
        Consumable = 6, ConsumableHeavy = 7, InLevelCarry = 8, InPocket = 9, Pickup = 10, HackingTool = 11,
    }

    public enum AmmoType { Standard = 0, Special = 1, Class = 2, ResourcePackRel = 3, CurrentConsumable = 4 }

    /// <summary>An item as sent over the network: its id and custom data.</summary>
    public struct pItemData
    {
        public uint itemID_gearCRC;
        public InventorySlot slot;
        public pItemData_Custom custom;
        public SNetwork.SNetStructs.pReplicator replicatorRef;
    }

    /// <summary>An item's own data: its ammo (uses, charges).</summary>
    public struct pItemData_Custom
    {
        public float ammo;
    }

    /// <summary>One player in the level.</summary>
    public class PlayerAgent : Agents.Agent
    {
        public SNetwork.SNet_Player Owner;
        public FPSCamera FPSCamera;
        public PlayerInventoryBase Inventory;
        public PlayerSync Sync;
        public PlayerLocomotion Locomotion;
        public PlayerCharacterController PlayerCharacterController;
        public PlayerStamina Stamina;
        public GameData.PlayerDataBlock PlayerData;
        public Dam_PlayerDamageBase Damage;
        public FirstPersonItemHolder FPItemHolder;
        public Animator AnimatorBody;
        public PlayerSyncIK SyncIK;
        public PlayerNavMarker NavMarker;
        public eDimensionIndex DimensionIndex;

        public override bool Alive => Damage != null && Damage.Health > 0f;
        /// <summary>Which way the body faces (yaw only).</summary>
        public Quaternion Rotation => transform.rotation;
        public Vector3 EyePosition => FPSCamera != null ? FPSCamera.transform.position : Position + Vector3.up * 1.6f;
        public bool IsLocallyOwned => Owner != null && Owner.IsLocal;
        public int PlayerSlotIndex => Owner?.PlayerSlotIndex() ?? -1;
        public string PlayerName => Owner?.NickName ?? name;
    }

    public class PlayerSync : MonoBehaviour
    {
        public PlayerAgent m_agent;
        public void WantsToWieldSlot(InventorySlot slot, bool broadcastOnly = false)
        {
            if (!broadcastOnly) m_agent?.Inventory?.DoWield(slot);
        }
    }

    public class PlayerLocomotion : Il2CppObjectBase
    {
        public enum PLOC_State
        {
            Stand = 0, Crouch = 1, Run = 2, Jump = 3, Fall = 4, Land = 5, ClimbLadder = 6, Downed = 7,
            InElevator = 8, Revive = 9, Ledge = 10, Stagger = 11, Grabbed = 12, Pinned = 13, OnTerminal = 14,
            Sprint = 15, Stuck = 16, Stunned = 17,
        }
        public PLOC_State m_currentStateEnum;
        public Vector3 VerticalVelocity;
    }

    public class PlayerCharacterController : MonoBehaviour
    {
        /// <summary>The feet's position, smoothed for showing.</summary>
        public Vector3 SmoothPosition;
        /// <summary>The last frame's move (metres).</summary>
        public Vector3 LastMove;
    }

    public class PlayerStamina : MonoBehaviour
    {
        public static float MaxStamina = 1f;
        public float m_currentStamina = 1f;
    }

    public static class PlayerManager
    {
        public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel { get; } = new();
    }

    /// <summary>One slot's content in a backpack.</summary>
    public class BackpackItem : Il2CppObjectBase
    {
        public uint ItemID;
        public Item Instance;
        public Gear.GearIDRange GearIDRange;
        public bool IsLoaded => Instance != null && (Instance is not Gear.ItemEquippable eq || eq.GearPartHolder == null || eq.GearPartHolder.Loaded);
    }

    /// <summary>The ammo of one pool: points in the pack, what one bullet costs.</summary>
    public class InventorySlotAmmo : Il2CppObjectBase
    {
        public AmmoType AmmoType;
        public float AmmoInPack;
        public float AmmoMaxCap = 100f;
        public float CostOfBullet = 1f;
        public int BulletsInPack => CostOfBullet > 0f ? (int)Math.Floor(AmmoInPack / CostOfBullet + 1e-4f) : 0;
        public int BulletsMaxCap => CostOfBullet > 0f ? (int)Math.Floor(AmmoMaxCap / CostOfBullet + 1e-4f) : 0;
    }

    public class PlayerAmmoStorage : Il2CppObjectBase
    {
        public InventorySlotAmmo StandardAmmo = new() { AmmoType = AmmoType.Standard };
        public InventorySlotAmmo SpecialAmmo = new() { AmmoType = AmmoType.Special };
        public InventorySlotAmmo ClassAmmo = new() { AmmoType = AmmoType.Class };
        public InventorySlotAmmo ResourcePackAmmo = new() { AmmoType = AmmoType.ResourcePackRel };
        public InventorySlotAmmo ConsumableAmmo = new() { AmmoType = AmmoType.CurrentConsumable };

        public InventorySlotAmmo Get(AmmoType type) => type switch
        {
            AmmoType.Standard => StandardAmmo,
            AmmoType.Special => SpecialAmmo,
            AmmoType.Class => ClassAmmo,
            AmmoType.ResourcePackRel => ResourcePackAmmo,
            _ => ConsumableAmmo,
        };

        public float GetAmmoInPack(AmmoType type) => Get(type).AmmoInPack;
        public void SetAmmo(AmmoType type, float ammo) => Get(type).AmmoInPack = Math.Clamp(ammo, 0f, Get(type).AmmoMaxCap);

        public static AmmoType AmmoTypeOf(InventorySlot slot) => slot switch
        {
            InventorySlot.GearStandard => AmmoType.Standard,
            InventorySlot.GearSpecial => AmmoType.Special,
            InventorySlot.GearClass => AmmoType.Class,
            InventorySlot.ResourcePack => AmmoType.ResourcePackRel,
            _ => AmmoType.CurrentConsumable,
        };

        public void UpdateSlotAmmoUI(InventorySlot slot)
        {
            var pool = Get(AmmoTypeOf(slot));
            Console.WriteLine($"[hud] {slot} ammo {pool.BulletsInPack} ({pool.AmmoInPack:0.##}/{pool.AmmoMaxCap:0.##})");
        }
    }

    public class PlayerBackpack : Il2CppObjectBase
    {
        public SNetwork.SNet_Player Owner;
        public PlayerAmmoStorage AmmoStorage = new();
        public readonly Dictionary<InventorySlot, BackpackItem> Slots = new();

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item)
        {
            if (Slots.TryGetValue(slot, out item!) && item != null) return true;
            item = null!;
            return false;
        }
    }

    public static class PlayerBackpackManager
    {
        static readonly Dictionary<ulong, PlayerBackpack> Backpacks = new();

        public static PlayerBackpack LocalBackpack =>
            SNetwork.SNet.LocalPlayer != null && Backpacks.TryGetValue(SNetwork.SNet.LocalPlayer.Lookup, out var b) ? b : null!;

        public static bool TryGetBackpack(SNetwork.SNet_Player player, out PlayerBackpack backpack)
        {
            if (player != null && Backpacks.TryGetValue(player.Lookup, out backpack!)) return true;
            backpack = null!;
            return false;
        }

        /// <summary>Puts an item of that block into its slot with that many ammo points (what it held is dropped), in hand.</summary>
        public static void AddDebugItem(uint itemID, float ammo)
        {
            StandIn.World.GiveItem(itemID, ammo);
            var block = GameData.ItemDataBlock.GetBlock(itemID);
            if (block != null) StandIn.World.Local?.Inventory?.DoWield(block.inventorySlot);
        }

        /// <summary>Empties a local slot (dropping the item on the floor if asked).</summary>
        public static void ClearLocalSlot(InventorySlot slot, bool drop, bool safeMode) => StandIn.World.ClearSlot(slot, drop);

        public static void ForceLocalAmmoStorageUpdate()
        {
            var bag = LocalBackpack;
            if (bag == null) return;
            foreach (var slot in bag.Slots.Keys) bag.AmmoStorage.UpdateSlotAmmoUI(slot);
        }

        internal static PlayerBackpack Create(SNetwork.SNet_Player owner) => Backpacks[owner.Lookup] = new PlayerBackpack { Owner = owner };
        internal static void Reset() => Backpacks.Clear();
    }
}
