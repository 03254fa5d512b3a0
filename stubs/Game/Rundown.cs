// Stand-in for the game's assemblies (host game): the game's own data, one small rundown's data blocks.
using GameData;
using Player;
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// The data a small rundown ships with: items (glow stick, resource packs, fog repeller, gear base items), offline
    /// gear (a sentry gun and a few guns, GearJSON in GearIDRange's form), their archetypes and recoil, the player's
    /// data and the default enemy detection. The host adds them before loading the plug-in.
    /// </summary>
    public static class Rundown
    {
        public const uint GlowStick = 114, AmmoPack = 102, MediPack = 101, ToolRefill = 127, FogRepeller = 117, PowerCell = 131;
        public const uint SentryBase = 97, RifleBase = 20, HeavyRifleBase = 30, ShotgunBase = 31, MachineGunBase = 32;
        public const uint SentryGear = 1, RifleGear = 2, HeavyRifleGear = 3, ShotgunGear = 4, MachineGunGear = 5;

        /// <summary>Adds every block that is not in its table yet (calling it again changes nothing).</summary>
        public static void AddBlocks()
        {
            ItemMode[] held = { ItemMode.FirstPerson, ItemMode.ThirdPerson };
            Add(new ItemDataBlock { persistentID = GlowStick, name = "CONSUMABLE_GlowStick", publicName = "Glow Stick", inventorySlot = InventorySlot.Consumable,
                ConsumableAmmoMax = 4, ConsumableAmmoMin = 4, Throwable = true, ThrowSoundEvent = "glow stick throw", InstanceKind = "Glowstick", ModelSize = 0.2f });
            Add(new ItemDataBlock { persistentID = AmmoPack, name = "AmmoPackWeapon", publicName = "Ammo Pack", inventorySlot = InventorySlot.ResourcePack,
                ConsumableAmmoMax = 100, ConsumableAmmoMin = 20, InstanceKind = "ResourcePack", ModelSize = 0.4f });
            Add(new ItemDataBlock { persistentID = MediPack, name = "MediPack", publicName = "MediPack", inventorySlot = InventorySlot.ResourcePack,
                ConsumableAmmoMax = 100, ConsumableAmmoMin = 20, InstanceKind = "ResourcePack", ModelSize = 0.4f });
            Add(new ItemDataBlock { persistentID = ToolRefill, name = "ToolRefill", publicName = "Tool Refill Pack", inventorySlot = InventorySlot.ResourcePack,
                ConsumableAmmoMax = 100, ConsumableAmmoMin = 20, InstanceKind = "ResourcePack", ModelSize = 0.4f });
            Add(new ItemDataBlock { persistentID = FogRepeller, name = "CONSUMABLE_FogRepeller", publicName = "Fog Repeller", inventorySlot = InventorySlot.Consumable,
                ConsumableAmmoMax = 1, ConsumableAmmoMin = 1, InstanceKind = "FogRepeller", FogRepellerRange = 8f, FogRepellerLife = 120f, ModelSize = 0.3f });
            Add(new ItemDataBlock { persistentID = PowerCell, name = "Carry_Item_PowerCell", publicName = "Power Cell", inventorySlot = InventorySlot.InLevelCarry,
                ConsumableAmmoMax = 1, ConsumableAmmoMin = 1, InstanceKind = "Carry", ModelSize = 0.8f });
            Add(new ItemDataBlock { persistentID = SentryBase, name = "GEAR_SentryGun", publicName = "Sentry Gun", inventorySlot = InventorySlot.GearClass, Modes = held, ModelSize = 0.8f });
            Add(new ItemDataBlock { persistentID = RifleBase, name = "GEAR_Rifle", publicName = "Rifle", inventorySlot = InventorySlot.GearStandard, Modes = held, ModelSize = 0.7f });
            Add(new ItemDataBlock { persistentID = HeavyRifleBase, name = "GEAR_HeavyRifle", publicName = "Heavy Rifle", inventorySlot = InventorySlot.GearSpecial, Modes = held, ModelSize = 0.9f });
            Add(new ItemDataBlock { persistentID = ShotgunBase, name = "GEAR_Shotgun", publicName = "Shotgun", inventorySlot = InventorySlot.GearSpecial, Modes = held, ModelSize = 0.8f });
            Add(new ItemDataBlock { persistentID = MachineGunBase, name = "GEAR_MachineGun", publicName = "Machine Gun", inventorySlot = InventorySlot.GearSpecial, Modes = held, ModelSize = 1f });

            Add(new RecoilDataBlock { persistentID = 1, name = "Recoil_Light", verticalScale = new Vector2(0.5f, 1f), horizontalScale = new Vector2(-0.3f, 0.3f), power = 1f });
            Add(new RecoilDataBlock { persistentID = 2, name = "Recoil_Heavy", verticalScale = new Vector2(1.5f, 2.5f), horizontalScale = new Vector2(-0.8f, 0.8f), power = 1f });

            Add(new ArchetypeDataBlock { persistentID = 1, name = "Sentry_Auto", PublicName = "Sentry Gun", Damage = 2.5f, ShotDelay = 0.15f, CostOfBullet = 1.2f,
                DefaultClipSize = 0, DamageFalloff = new Vector2(15f, 60f), Sentry_DetectionMaxRange = 25f, Sentry_RotationSpeed = 120f, Sentry_StartFireDelay = 0.4f });
            Add(new ArchetypeDataBlock { persistentID = 2, name = "Rifle_Auto", PublicName = "Rifle", Damage = 3f, ShotDelay = 0.1f, DefaultClipSize = 30,
                DefaultReloadTime = 2f, CostOfBullet = 1f, PrecisionDamageMulti = 2f, DamageFalloff = new Vector2(20f, 80f), RecoilDataID = 1 });
            Add(new ArchetypeDataBlock { persistentID = 3, name = "HeavyRifle_Semi", PublicName = "Heavy Rifle", Damage = 9f, ShotDelay = 0.3f, DefaultClipSize = 12,
                DefaultReloadTime = 2.5f, CostOfBullet = 3f, PrecisionDamageMulti = 3f, StaggerDamageMulti = 2f, PiercingBullets = true, PiercingDamageCountLimit = 2,
                DamageFalloff = new Vector2(30f, 120f), RecoilDataID = 2 });
            Add(new ArchetypeDataBlock { persistentID = 4, name = "Shotgun_Pump", PublicName = "Shotgun", Damage = 15f, ShotDelay = 0.8f, DefaultClipSize = 4,
                DefaultReloadTime = 3f, CostOfBullet = 5f, StaggerDamageMulti = 3f, DamageFalloff = new Vector2(5f, 20f), RecoilDataID = 2 });
            Add(new ArchetypeDataBlock { persistentID = 5, name = "MachineGun_Auto", PublicName = "Machine Gun", Damage = 3.5f, ShotDelay = 0.08f, DefaultClipSize = 60,
                DefaultReloadTime = 4f, CostOfBullet = 1.5f, SpecialChargetupTime = 0.3f, DamageFalloff = new Vector2(20f, 90f), RecoilDataID = 2 });

            Add(new PlayerOfflineGearDataBlock { persistentID = SentryGear, name = "Sentry Gun", Type = InventorySlot.GearClass,
                GearJSON = "{\"Name\":\"Sentry Gun\",\"Comps\":{\"BaseItem\":97,\"Archetype\":1}}" });
            Add(new PlayerOfflineGearDataBlock { persistentID = RifleGear, name = "Rifle", Type = InventorySlot.GearStandard,
                GearJSON = "{\"Name\":\"Rifle\",\"Comps\":{\"BaseItem\":20,\"Archetype\":2}}" });
            Add(new PlayerOfflineGearDataBlock { persistentID = HeavyRifleGear, name = "Heavy Rifle", Type = InventorySlot.GearSpecial,
                GearJSON = "{\"Name\":\"Heavy Rifle\",\"Comps\":{\"BaseItem\":30,\"Archetype\":3}}" });
            Add(new PlayerOfflineGearDataBlock { persistentID = ShotgunGear, name = "Shotgun", Type = InventorySlot.GearSpecial,
                GearJSON = "{\"Name\":\"Shotgun\",\"Comps\":{\"BaseItem\":31,\"Archetype\":4}}" });
            Add(new PlayerOfflineGearDataBlock { persistentID = MachineGunGear, name = "Machine Gun", Type = InventorySlot.GearSpecial,
                GearJSON = "{\"Name\":\"Machine Gun\",\"Comps\":{\"BaseItem\":32,\"Archetype\":5}}" });

            Add(new EnemyDetectionDataBlock { persistentID = 1, name = "DefaultDetection", movementDetectionDistance = 6f });
            Add(new EnemyBalancingDataBlock { persistentID = 1, name = "Striker", Health = 20f, CanBePushed = true });
            Add(new PlayerDataBlock { persistentID = 1, name = "Default", health = 25f, walkMoveSpeed = 2f, runMoveSpeed = 4f, jumpVelInitial = 4f, eyeHeight = 1.6f });
        }

        static void Add<T>(T block) where T : GameDataBlockBase<T>, new()
        {
            if (!GameDataBlockBase<T>.HasBlock(block.persistentID)) GameDataBlockBase<T>.AddBlock(block);
        }
    }
}
