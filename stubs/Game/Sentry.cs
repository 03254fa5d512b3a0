// Stand-in for the game's assemblies (host game): the sentry gun (placed gear that finds enemies in range, turns to
// them and fires, paying ammo per bullet) and its parts.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A sentry gun standing in the level.</summary>
public class SentryGunInstance : Gear.ItemEquippable, IWarpableObject
{
    public SNetwork.IReplicator Replicator;
    public float Ammo;
    public float AmmoMaxCap = 100f;
    public float CostOfBullet = 1f;
    public SentryGunInstance_Firing m_firing;
    public SentryGunInstance_Firing m_firingComp;
    public SentryGunInstance_Detection m_detection;
    public SentryGunInstance_Sync m_sync;
    public Animator m_rotationAnimator;
    public Interact_Timed m_interactPickup;
    public pGearSpawnData SpawnData;
    internal float m_targetSince = -1f;

    /// <summary>The sentry sets itself up from its spawn data (gear, owner, ammo).</summary>
    public void Setup(pGearSpawnData spawnData) => StandIn.World.SentrySetup.Run((this, spawnData), a => a.Item1.ApplySpawnData(a.Item2));

    internal void ApplySpawnData(pGearSpawnData spawnData)
    {
        SpawnData = spawnData;
        Ammo = Math.Min(spawnData.ammo, AmmoMaxCap);
        if (!string.IsNullOrEmpty(spawnData.gearIDRange.json)) GearIDRange = new Gear.GearIDRange(spawnData.gearIDRange.json);
        if (GearIDRange != null) GearIDRange.PublicGearName = spawnData.gearIDRange.publicName.data ?? "";
        var archetype = GameData.ArchetypeDataBlock.GetBlock(GearIDRange?.GetCompID(Gear.eGearComponent.Archetype) ?? 0u);
        if (archetype != null)
        {
            CostOfBullet = archetype.CostOfBullet;
            if (m_firing is SentryGunInstance_Firing_Bullets bullets) bullets.m_archetypeData = archetype;
            if (m_detection != null) m_detection.m_archetypeData = archetype;
        }
        LevelGeneration.Dimension.AddWarpable(this);
    }

    /// <summary>World side, each frame: look for a target, turn to it, fire when laid on and ready.</summary>
    internal void Tick(float dt)
    {
        var detection = m_detection;
        var firing = m_firing as SentryGunInstance_Firing_Bullets;
        if (detection == null || firing == null) return;
        detection.Scan();
        var sync = m_sync;
        if (!detection.HasTarget)
        {
            m_targetSince = -1f;
            if (sync != null) sync.LastSyncData = default;
            return;
        }
        var aim = detection.TargetAimTrans.position;
        var yaw = m_rotationAnimator != null ? m_rotationAnimator.transform.Find("a_yaw") : null;
        var muzzle = firing.MuzzleAlign;
        var from = muzzle != null ? muzzle.position : transform.position + Vector3.up;
        var wanted = (aim - from).normalized;
        if (sync != null) sync.LastSyncData = new pSentrySyncData { hasTarget = true, targetDir = wanted };
        var speed = detection.m_archetypeData?.Sentry_RotationSpeed ?? 90f;
        if (yaw != null)
        {
            var flat = new Vector3(wanted.x, 0f, wanted.z);
            if (flat.sqrMagnitude > 1e-6f) yaw.rotation = Quaternion.RotateTowards(yaw.rotation, Quaternion.LookRotation(flat), speed * dt);
        }
        if (muzzle != null) muzzle.rotation = Quaternion.RotateTowards(muzzle.rotation, Quaternion.LookRotation(wanted), speed * dt);
        if (m_targetSince < 0f) m_targetSince = Time.time;
        var delay = firing.m_archetypeData?.Sentry_StartFireDelay ?? 0.5f;
        if (Time.time - m_targetSince < delay || Time.time < firing.m_nextShot) return;
        if (Ammo < CostOfBullet) return;
        firing.FireBullet();
    }
}

/// <summary>A sentry's firing part.</summary>
public class SentryGunInstance_Firing : MonoBehaviour
{
    public SentryGunInstance m_core;
}

public class SentryGunInstance_Firing_Bullets : SentryGunInstance_Firing
{
    public GameData.ArchetypeDataBlock m_archetypeData;
    public float MaxRayDist = 40f;
    public Transform MuzzleAlign;
    public Transform ShellEjectAlign;
    internal float m_nextShot;

    /// <summary>One bullet along the muzzle: pays ammo, hits the first thing on the way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireBullet() => StandIn.World.SentryFired.Run(this, f => f.Shoot());

    void Shoot()
    {
        var core = m_core;
        var data = m_archetypeData;
        if (core == null || data == null) return;
        core.Ammo = Math.Max(0f, core.Ammo - core.CostOfBullet);
        m_nextShot = Time.time + data.ShotDelay;
        var muzzle = MuzzleAlign != null ? MuzzleAlign : transform;
        Console.WriteLine($"[sound] sentry fires ({core.Ammo:0.#} ammo left)");
        StandIn.World.ShootRay(core, null, muzzle.position, muzzle.forward, data.Damage, data.DamageFalloff, MaxRayDist);
    }
}

/// <summary>A sentry's eyes: the nearest living enemy in range and in sight.</summary>
public class SentryGunInstance_Detection : MonoBehaviour
{
    public SentryGunInstance m_core;
    public GameData.ArchetypeDataBlock m_archetypeData;
    public Enemies.EnemyAgent Target;
    public bool HasTarget => Target != null && Target.Alive;
    public Transform TargetAimTrans => Target != null ? (Target.transform.Find("aim") ?? Target.transform) : null;

    internal void Scan()
    {
        var range = m_archetypeData?.Sentry_DetectionMaxRange ?? 20f;
        var eye = m_core != null ? m_core.transform.position + Vector3.up * 1f : transform.position;
        Enemies.EnemyAgent best = null;
        var bestDist = float.MaxValue;
        foreach (var enemy in StandIn.World.Enemies)
        {
            if (enemy == null || !enemy.Alive) continue;
            var aim = enemy.transform.Find("aim")?.position ?? enemy.Position;
            var d = Vector3.Distance(eye, aim);
            if (d > range || d >= bestDist) continue;
            if (Physics.Linecast(eye, aim, LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore)) continue;
            best = enemy;
            bestDist = d;
        }
        Target = best;
    }
}

/// <summary>What a sentry last told the other peers: whether it has a target and which way it lies.</summary>
public struct pSentrySyncData
{
    public bool hasTarget;
    public Vector3 targetDir;
}

public class SentryGunInstance_Sync : MonoBehaviour
{
    public pSentrySyncData LastSyncData;
}
