// Stand-in for the game's assemblies (host game): gear (gear id ranges, guns with archetypes, clips and reloads,
// throwables) and the special item kinds that lie in the level (glow sticks, fog repellers, resource packs).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Gear
{
    /// <summary>The parts a gear names: BaseItem is its ItemDataBlock (slot, name), Archetype its ArchetypeDataBlock.</summary>
    public enum eGearComponent { None = 0, BaseItem = 1, Category = 2, Archetype = 3 }

    /// <summary>
    /// A gear's identity read from its GearJSON, here the plain form
    /// {"Name":"Sentry Gun","Comps":{"BaseItem":97,"Archetype":3}} (component names as in eGearComponent).
    /// </summary>
    public class GearIDRange : Il2CppObjectBase
    {
        readonly SortedDictionary<eGearComponent, uint> _comps = new();

        public GearIDRange(string json)
        {
            using var doc = JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            if (root.TryGetProperty("Name", out var n) && n.ValueKind == JsonValueKind.String) PublicGearName = n.GetString() ?? "";
            if (root.TryGetProperty("Comps", out var comps) && comps.ValueKind == JsonValueKind.Object)
                foreach (var c in comps.EnumerateObject())
                    if (Enum.TryParse<eGearComponent>(c.Name, out var kind) && c.Value.TryGetUInt32(out var v)) _comps[kind] = v;
        }

        public string PublicGearName { get; set; } = "";
        public uint GetCompID(eGearComponent comp) => _comps.TryGetValue(comp, out var v) ? v : 0u;

        public string ToJSON()
        {
            var sb = new StringBuilder("{\"Name\":").Append(JsonSerializer.Serialize(PublicGearName)).Append(",\"Comps\":{");
            var first = true;
            foreach (var (k, v) in _comps)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(k).Append("\":").Append(v);
            }
            return sb.Append("}}").ToString();
        }

        /// <summary>FNV-1a over the gear's JSON: equal gears (name and parts) share a checksum.</summary>
        public uint GetChecksum()
        {
            uint h = 2166136261;
            foreach (var b in Encoding.UTF8.GetBytes(ToJSON())) { h ^= b; h *= 16777619; }
            return h;
        }

        /// <summary>The gear as sent in spawn data.</summary>
        public pGearIDRange ToPacket() => new() { publicName = new pPublicName { data = PublicGearName }, json = ToJSON() };
    }

    /// <summary>A gun's (or tool's) parts; they are built over a few frames after the gear is equipped.</summary>
    public class GearPartHolder : MonoBehaviour
    {
        public GearIDRange GearIDRange;
        public int PartsTotal = 3;
        public int PartsBuilt;
        public bool Loaded => PartsBuilt >= PartsTotal;
    }

    /// <summary>An item that can be wielded.</summary>
    public class ItemEquippable : Item
    {
        public GearIDRange GearIDRange;
        public GearPartHolder GearPartHolder;
        public Transform MuzzleAlign;
        internal float m_reloadDoneAt = -1f;
        public bool IsReloading => m_reloadDoneAt >= 0f;
        /// <summary>The pack pool a reload draws from.</summary>
        public Player.AmmoType AmmoType = Player.AmmoType.Standard;
        public virtual int GetCurrentClip() => 0;
        public virtual int GetMaxClip() => 0;
        public virtual void SetCurrentClip(int clip) { }
        public virtual float ReloadTime => 2f;

        /// <summary>The reload key: starts a reload when the clip is not full and the pack has a bullet.</summary>
        public void TryTriggerReload() => StandIn.World.Reload.Run(this, item => item.StartReload());

        internal virtual void StartReload()
        {
            if (IsReloading || GetCurrentClip() >= GetMaxClip() || Owner == null) return;
            if (!Player.PlayerBackpackManager.TryGetBackpack(Owner.Owner, out var bag) || bag.AmmoStorage.Get(AmmoType).BulletsInPack <= 0) return;
            var time = StandIn.World.ReloadTimeOf(this);
            m_reloadDoneAt = Time.time + time;
            StandIn.World.PlayWeaponSound(this, "Reload", $"{PublicName} reload ({time:0.##} s)");
        }

        /// <summary>World side: a running reload ends when its time is up; the clip fills from the pack.</summary>
        internal void TickReload()
        {
            if (!IsReloading || Time.time < m_reloadDoneAt) return;
            m_reloadDoneAt = -1f;
            if (Owner == null || !Player.PlayerBackpackManager.TryGetBackpack(Owner.Owner, out var bag)) return;
            var pool = bag.AmmoStorage.Get(AmmoType);
            var take = Math.Min(GetMaxClip() - GetCurrentClip(), pool.BulletsInPack);
            if (take <= 0) return;
            pool.AmmoInPack -= take * pool.CostOfBullet;
            SetCurrentClip(GetCurrentClip() + take);
            StandIn.World.PlayWeaponSound(this, "ReloadDone", $"{PublicName} reloaded");
            Console.WriteLine($"[hud] {PublicName} {GetCurrentClip()}/{pool.BulletsInPack}");
        }
    }

    /// <summary>A gun that fires bullets, shot by shot, paced by its archetype.</summary>
    public class BulletWeapon : ItemEquippable
    {
        public BulletWeaponArchetype m_archeType;
        public GameData.ArchetypeDataBlock ArchetypeData;
        public GameData.RecoilDataBlock RecoilData;
        internal int m_clip;

        public override int GetCurrentClip() => m_clip;
        public override int GetMaxClip() => ArchetypeData?.DefaultClipSize ?? 0;
        public override void SetCurrentClip(int clip) => m_clip = Math.Max(0, clip);
        public override float ReloadTime => ArchetypeData?.DefaultReloadTime ?? 2f;

        /// <summary>One shot: a bullet leaves the muzzle along the eye's aim and hits the first thing on the way.</summary>
        internal void Fire()
        {
            m_clip--;
            var eye = Owner != null && Owner.FPSCamera != null ? Owner.FPSCamera.transform : transform;
            StandIn.World.Shoot(this, Owner, eye.position, eye.forward, ArchetypeData);
            StandIn.World.Kick(Owner, RecoilData ?? m_archeType?.m_recoilData);
        }
    }

    /// <summary>A gun's firing logic: the trigger, the shot and burst timers.</summary>
    public class BulletWeaponArchetype : Il2CppObjectBase
    {
        public BulletWeapon m_weapon;
        public GameData.ArchetypeDataBlock m_archetypeData;
        public GameData.RecoilDataBlock m_recoilData;
        /// <summary>Game time of the next allowed shot, and of the next allowed burst.</summary>
        public float m_nextShotTimer;
        public float m_nextBurstTimer;
        public int m_burstCount;
        /// <summary>The trigger is held.</summary>
        public bool m_firing;
        bool _dryClicked;

        public float ShotDelay() => m_archetypeData?.ShotDelay ?? 0.1f;
        public float BurstDelay() => m_archetypeData?.BurstDelay ?? 0f;

        /// <summary>Whether a shot may leave now: a bullet in the clip, no reload, a living owner.</summary>
        public bool PreFireCheck() => m_weapon != null && m_weapon.GetCurrentClip() > 0 && !m_weapon.IsReloading
            && m_weapon.Owner != null && m_weapon.Owner.Alive;

        public void OnFireShot() => StandIn.World.BulletWeaponFire.Run(m_weapon, w => w.Fire());

        /// <summary>After each shot: the timers for the next shot and burst.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PostFireCheck()
        {
            m_nextShotTimer = Time.time + ShotDelay();
            var burst = m_archetypeData?.BurstShotCount ?? 1;
            if (burst > 1 && ++m_burstCount >= burst)
            {
                m_burstCount = 0;
                m_nextBurstTimer = Time.time + BurstDelay();
            }
        }

        /// <summary>World side, each frame: fires while the trigger is held and the timers allow.</summary>
        internal void Update()
        {
            if (!m_firing) _dryClicked = false;
            if (!m_firing || m_weapon == null) return;
            var now = Time.time;
            if (now < m_nextShotTimer || now < m_nextBurstTimer) return;
            if (!PreFireCheck())
            {
                if (m_weapon.GetCurrentClip() <= 0 && !_dryClicked) { _dryClicked = true; StandIn.World.PlayWeaponSound(m_weapon, "DryFire", $"{m_weapon.PublicName} dry fire"); }
                return;
            }
            OnFireShot();
            PostFireCheck();
        }
    }
}

/// <summary>The name part of a gear packet.</summary>
public struct pPublicName { public string data; }

/// <summary>A gear as sent over the network.</summary>
public struct pGearIDRange
{
    public pPublicName publicName;
    public string json;
}

/// <summary>What a placed gear item (a sentry) is, who placed it and where.</summary>
public struct pGearSpawnData
{
    public pGearIDRange gearIDRange;
    public SNetwork.SNetStructs.pPlayer owner;
    public Vector3 position;
    public Quaternion rotation;
    public int nodeId;
    public float ammo;
}

public class Weapon
{
    /// <summary>One bullet's hit, as the game applies it.</summary>
    public class WeaponHitData : Il2CppObjectBase
    {
        public Player.PlayerAgent owner;
        public float damage;
        public Vector2 damageFalloff;
        public float staggerMulti = 1f;
        public float precisionMulti = 1f;
        public Vector3 sourcePos;
        public Vector3 fireDir;
        public float maxRayDist;
        public RaycastHit rayHit;
    }
}

/// <summary>A throwable held in the hand: thrown, it flies and lands.</summary>
public class ThrowingWeapon : Gear.ItemEquippable
{
    public string m_throwSoundEvent = "";

    /// <summary>Throws one from the stack along the eye's aim (strength 0..1 scales the speed).</summary>
    public void Throw(float strength = 1f) => StandIn.World.ThrowableThrown.Run(this, w => StandIn.World.ReleaseThrow(w, strength));
}

/// <summary>A glow stick lying in the level: its light eases to a colour.</summary>
public class GlowstickInstance : LevelGeneration.ItemInLevel
{
    public Color m_LightColorTarget = new(0.2f, 1f, 0.2f, 1f);
    public Light m_light;
}

/// <summary>The sphere a fog repeller clears: its range and how long it lasts.</summary>
public class FogRepeller_Sphere : MonoBehaviour
{
    float _range = 5f, _life = 60f;
    /// <summary>Metres of fog it clears; a change is what the players see.</summary>
    public float Range { get => _range; set { _range = value; System.Console.WriteLine($"[world] fog repeller clears fog within {value:0.#} m"); } }
    public float LifeDuration { get => _life; set { _life = value; System.Console.WriteLine($"[world] fog repeller lasts {value:0.#} s"); } }
}

public class FogRepellerInstance : LevelGeneration.ItemInLevel
{
    public FogRepeller_Sphere m_repellerSphere;
}

/// <summary>A resource pack lying in the level.</summary>
public class ResourcePackPickup : LevelGeneration.ItemInLevel { }
