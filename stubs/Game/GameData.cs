// Stand-in for the game's assemblies (host game): data blocks (items, offline gear, archetypes, recoil, detection,
// warden events) as plain tables the host fills.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace GameData
{
    /// <summary>A block type's table, keyed by persistent id and by name.</summary>
    public class GameDataBlockBase<T> : Il2CppObjectBase where T : GameDataBlockBase<T>, new()
    {
        static readonly Dictionary<uint, T> ById = new();
        static readonly Dictionary<string, T> ByName = new(StringComparer.Ordinal);

        public uint persistentID;
        public string name = "";
        public bool internalEnabled = true;

        public static T GetBlock(uint persistentID) => ById.TryGetValue(persistentID, out var b) ? b : null!;
        public static T GetBlock(string name) => name != null && ByName.TryGetValue(name, out var b) ? b : null!;
        public static bool HasBlock(uint persistentID) => ById.ContainsKey(persistentID);
        public static T[] GetAllBlocks() { var all = new T[ById.Count]; ById.Values.CopyTo(all, 0); return all; }

        /// <summary>Host: puts a block in its table (replacing one with the same id).</summary>
        public static T AddBlock(T block)
        {
            if (ById.TryGetValue(block.persistentID, out var old)) ByName.Remove(old.name);
            ById[block.persistentID] = block;
            if (!string.IsNullOrEmpty(block.name)) ByName[block.name] = block;
            return block;
        }

        /// <summary>Adds a block at a place in the table order (-1: at the end); the order is not kept here.</summary>
        public static void AddBlock(T block, int index) => AddBlock(block);

        /// <summary>A new block (its own native object) with every field of this one; not put in the table.</summary>
        public T Copy()
        {
            var copy = new T();
            for (var type = GetType(); type != null && type != typeof(Il2CppObjectBase); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    field.SetValue(copy, field.GetValue(this));
            return copy;
        }
    }

    public class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public string publicName = "";
        public Player.InventorySlot inventorySlot;
        /// <summary>Ammo points a full consumable holds (uses for a throwable).</summary>
        public int ConsumableAmmoMax = 1;
        public int ConsumableAmmoMin = 1;
        /// <summary>The ways the item can exist (which prefabs the spawn manager builds for it).</summary>
        public ItemMode[] Modes = { ItemMode.Pickup, ItemMode.Instance, ItemMode.FirstPerson, ItemMode.ThirdPerson };
        /// <summary>A throwable: wielded from the consumable slot it flies when thrown.</summary>
        public bool Throwable;
        /// <summary>Sound event played when thrown (throwables).</summary>
        public string ThrowSoundEvent = "";
        /// <summary>A deployable that works by itself once placed (e.g. a fog repeller): range and lifetime.</summary>
        public float FogRepellerRange;
        public float FogRepellerLife;
        /// <summary>Edge of the item's model box (the prefabs' mesh), in metres.</summary>
        public float ModelSize = 0.1f;
        /// <summary>What a placed instance of it is: "" (a plain item), "Glowstick", "FogRepeller", "ResourcePack".</summary>
        public string InstanceKind = "";
    }

    public class PlayerOfflineGearDataBlock : GameDataBlockBase<PlayerOfflineGearDataBlock>
    {
        public string GearJSON = "";
        public Player.InventorySlot Type;
    }

    public class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
    {
        public string PublicName = "";
        public float Damage = 1f;
        public float ShotDelay = 0.1f;
        public float BurstDelay;
        public int BurstShotCount = 1;
        public float SpecialCooldownTime;
        public float SpecialChargetupTime;
        public int DefaultClipSize = 10;
        public float DefaultReloadTime = 2f;
        public float PrecisionDamageMulti = 1f;
        public float StaggerDamageMulti = 1f;
        public bool PiercingBullets;
        public int PiercingDamageCountLimit;
        public float CostOfBullet = 1f;
        /// <summary>Full damage up to x metres, none beyond y.</summary>
        public Vector2 DamageFalloff = new(10f, 100f);
        public float Sentry_DetectionMaxRange = 20f;
        public float Sentry_RotationSpeed = 90f;
        public float Sentry_StartFireDelay = 0.5f;
        public uint RecoilDataID;
    }

    public class RecoilDataBlock : GameDataBlockBase<RecoilDataBlock>
    {
        /// <summary>Degrees the view kicks up per shot (from x to y).</summary>
        public Vector2 verticalScale = new(1f, 1f);
        /// <summary>Degrees the view kicks sideways per shot (from x to y).</summary>
        public Vector2 horizontalScale = new(-0.5f, 0.5f);
        public float power = 1f;
    }

    public class EnemyDetectionDataBlock : GameDataBlockBase<EnemyDetectionDataBlock>
    {
        public float movementDetectionDistance = 6f;
    }

    public enum eWardenObjectiveEventType { None = 0, OpenSecurityDoor = 1, SpawnEnemyWave = 9 }
    public enum eWardenObjectiveEventTrigger { None = 0 }

    /// <summary>One warden event: what it is, when it fires, where.</summary>
    public class WardenObjectiveEventData : Il2CppObjectBase
    {
        public eWardenObjectiveEventType Type;
        public eWardenObjectiveEventTrigger Trigger;
        public float Delay;
        public eDimensionIndex DimensionIndex;
        public LG_LayerType Layer;
        public eLocalZoneIndex LocalIndex;
        public Vector3 Position;
        public string WorldEventObjectFilter = "";
    }
}

public enum eDimensionIndex { Reality = 0 }
public enum LG_LayerType { MainLayer = 0 }
public enum eLocalZoneIndex { Zone_0 = 0 }
