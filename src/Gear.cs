/*
 * Parses and runs a sentry-gun payload. Parse checks the JSON against an offline gear block whose
 * base item is the sentry id and returns GearParameters. Execute checks its preconditions, writes
 * an identity marker into the gear's public name, and spawns the sentry after the shell opens. The
 * spawn callback and SentryMarkerHook record each spawned sentry in a pointer-keyed identity
 * table, and on the host a positive lifetime also starts a timer keyed by replicator and mirrored
 * in network rows. Tick runs at most every 0.1 s to bind, announce and despawn timed sentries,
 * recall empty unpickable ones and drop gone ones, while Clear resets all of this shared static
 * state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;
using GameData;

namespace ForgeOrdnance;

/// <summary>
/// The sentry-gun payload. It reads the exact PlayerOfflineGearDataBlock
/// (persistent ID, else block name) and spawns the sentry once the shell has opened.
/// </summary>
internal sealed class GearPayload : IOrdnancePayload, IOrdnancePayloadParser
{
    internal const string TypeName = "Gear";

    // Base item id of sentry guns in the gear JSON.
    private const uint SentryItemId = 97;

    /// <summary>
    /// Timers keyed by the replicator's keyPlusOne. Sentry stays null when the entry came from a
    /// network row through ApplyExpiry, until Tick binds it.
    /// </summary>
    private static readonly Dictionary<ushort, Expiry> Expiring = new();
    /// <summary>
    /// Keyed by the native pointer of the sentry instance. Entries whose sentry was collected are
    /// pruned later, in TryIdentity and TakeBackShellsOfGoneSentries.
    /// </summary>
    private static readonly Dictionary<nint, MarkedSentry> Identities = new();
    /// <summary>
    /// Reused snapshot of the timer keys, so Tick can call EndTimer, which removes entries, while
    /// it walks them.
    /// </summary>
    private static readonly List<ushort> ExpiryKeys = new();
    /// <summary>
    /// Strength per sentry identity. OnArrived fills it and ApplyStrength reads it; only Clear
    /// removes entries.
    /// </summary>
    private static readonly Dictionary<ulong, SentryStrength> Strengths = new();
    /// <summary>
    /// Reused buffer that collects dead pointers first, because the dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    private static readonly List<nint> GonePointers = new();

    /// <summary>
    /// ExpiresAt is measured on UnityEngine.Time.time. Announced keeps the expiry effects to one
    /// run even when a failed despawn is retried on later checks.
    /// </summary>
    private sealed class Expiry
    {
        internal SentryGunInstance? Sentry;
        internal ulong Identity;
        internal float ExpiresAt;
        internal bool Announced;
    }

    /// <summary>
    /// Armed turns true the first time the sentry is seen with enough ammo for a shot, Recalled
    /// stops a second recall, and Strengthened stops the scaling from being applied twice.
    /// </summary>
    private sealed class MarkedSentry
    {
        internal SentryGunInstance Sentry = null!;
        internal ulong Identity;
        internal bool NoPickup;
        internal uint LookKey;
        internal bool Armed;
        internal bool Recalled;
        internal bool Strengthened;
    }

    private const string SentryFlashPath =
        "Assets/AssetPrefabs/Effects/Weapon/MuzzleFlash/Sentrygun_MuzzleFlash_3RD.prefab";

    private const string TracerPath = "Assets/AssetPrefabs/FX_Effects/FX_Tracer.prefab";
    private const float TimerCheckSeconds = 0.1f;
    private static float _nextTimerCheck;

    /// <summary>
    /// Defaults when a field is absent: AmmoRatio 1 (range 0 to 1), Lifetime 0 (range 0 to 3600,
    /// where 0 means no timer), Pickable true, and every scale 1. Look is checked against the
    /// registered turrets.
    /// </summary>
    public object Parse(JsonElement payload)
    {
        PayloadReader.OnlyKnown(payload, TypeName, "AmmoRatio", "Lifetime", "Pickable", "Look",
            "DamageScale", "FireRateScale", "AmmoScale", "RangeScale", "TurnScale",
            "AcquireScale");
        // The reference gives either a persistent ID or a block name; the ID is used when it is
        // present.
        var (persistentId, blockName) = StrictJson.Reference(payload, "", TypeName);
        var block = persistentId is { } blockId
            ? GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock(blockId)
            : GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock(blockName);
        if (block is null || block.WasCollected)
        {
            throw new PayloadParameterException(TypeName, "no offline gear block " +
                (persistentId is { } id ? id.ToString() : "'" + blockName + "'") +
                " in this install.");
        }

        if (string.IsNullOrEmpty(block.GearJSON))
            throw new PayloadParameterException(TypeName, "the gear block has no GearJSON.");
        // The base item component decides the kind of gear. Any value other than 97 is rejected,
        // so only sentry guns reach Execute.
        var itemId = new Gear.GearIDRange(block.GearJSON).GetCompID(Gear.eGearComponent.BaseItem);
        if (itemId != SentryItemId)
        {
            throw new PayloadParameterException(TypeName, "gear block " +
                block.persistentID.ToString() + " is not a sentry gun (base item " +
                itemId.ToString() + ", sentry guns use " + SentryItemId.ToString() + ").");
        }

        return new GearParameters(
            block.persistentID,
            (float)StrictJson.Number(payload, "", "AmmoRatio", 1,
                0, 1),
            (float)StrictJson.Number(payload, "", "Lifetime", 0,
                0, 3600),
            StrictJson.Bool(payload, "", "Pickable", true),
            new SentryStrength(
                Scale(payload, "DamageScale"),
                Scale(payload, "FireRateScale"),
                Scale(payload, "AmmoScale"),
                Scale(payload, "RangeScale"),
                Scale(payload, "TurnScale"),
                Scale(payload, "AcquireScale")),
            PayloadReader.Look(payload, OrdnanceTurrets.IsRegistered));
    }

    /// <summary>
    /// Reads a scale with default 1, bounded to 0.1 to 5. The lower bound keeps the divisions by
    /// FireRate and Acquire in ApplyStrength away from zero.
    /// </summary>
    private static float Scale(JsonElement payload, string field)
    {
        return (float)StrictJson.Number(payload, "", field, 1, 0.1, 5);
    }

    /// <summary>
    /// Every check that can fail runs synchronously here, before the spawn is scheduled: the block
    /// still exists, both effect assets are loaded, there is an owner, and that owner's ammo pool
    /// can be read.
    /// </summary>
    public void Execute(OrdnanceExecution execution)
    {
        var p = (GearParameters)execution.Parameters;
        var block = GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock(p.GearId);
        if (block is null)
            throw new InvalidOperationException("Offline gear block " + p.GearId + " is gone.");

        foreach (var path in new[] { SentryFlashPath, TracerPath })
        {
            if (GameAssets.Get<UnityEngine.Object>(path) == null)
                throw new InvalidOperationException("Effect asset not loaded, the sentry cannot be set up: " + path);
        }

        // A missing summoner falls back to the local player agent.
        var owner = execution.Summoner ?? Players.Local ??
            throw new InvalidOperationException("No player agent owns the spawn.");
        if (!ForgeCore.Gear.SentryAmmoReady(owner))
        {
            throw new InvalidOperationException(
                "The summoner's class ammunition pool cannot be read (no backpack, no class slot item, or an empty pool).");
        }

        // The gear and the values below are built once and captured by the delayed closure, so the
        // spawn later uses the state from the moment of execution.
        var gear = new Gear.GearIDRange(block.GearJSON);
        // The marker in the public gear name carries the identity, pickability and
        // look across replication, so every client can read them when the sentry spawns.
        var identity = SentryIdentity.For(execution.SummonerLookup, execution.ThrowId);
        gear.PublicGearName = SentryIdentity.Marker(identity, p.Pickable,
            OrdnanceTurrets.KeyOf(p.Look));

        var lifetime = p.Lifetime;
        var position = execution.Position;
        var rotation = execution.Rotation;
        var node = execution.CourseNode;
        var gearId = block.persistentID;

        // The sentry spawns once the shell has finished opening. If the owner
        // has left by then, the host's own agent takes the sentry over.
        Deliveries.HostAfter(OrdnanceDelivery.ShellReadyDelay(execution.Arrival, BurrowOf(p.Look)), () =>
        {
            try
            {
                // The owner is checked again because it may have been collected while the shell
                // was opening.
                var currentOwner = owner != null && !owner.WasCollected
                    ? owner
                    : Players.Local ??
                      throw new InvalidOperationException("The sentry's owner left before the shell opened and the host has no player agent.");
                if (node is null || node.WasCollected)
                    throw new InvalidOperationException("The landing course node is gone.");
                // The ammo fraction is scaled by the ammo strength, so AmmoRatio 0.5 with
                // AmmoScale 2 gives 1.0. The ammo scale itself is also passed as the last
                // argument.
                ForgeCore.Gear.SpawnSentry(gear, Spawned(lifetime, gearId, identity, p.Pickable, p.Look),
                    position, rotation, node, currentOwner, p.AmmoRatio * p.Strength.Ammo,
                    p.Strength.Ammo);
            }
            catch
            {
                // No sentry arrived: report the recall right away.
                Deliveries.ReportRecall(identity);
                // The exception is rethrown after the recall report, so the failure still reaches
                // the delivery code.
                throw;
            }
        });
    }

    public bool HasOwnArrival => true;

    public bool SupportsDirect => true;

    /// <summary>
    /// Records the strength under the same identity that Execute builds from SummonerLookup and
    /// ThrowId, so ApplyStrength can later find it from the sentry's mark.
    /// </summary>
    public void OnArrived(OrdnancePresentation presentation)
    {
        Strengths[SentryIdentity.For(presentation.SummonerLookup, presentation.ThrowId)] =
            ((GearParameters)presentation.Parameters).Strength;
        Deliveries.StartShell(presentation);
    }

    /// <summary>
    /// A look that is not registered falls back to a minimal burrow: rise height 0.1 and rise time
    /// 0.
    /// </summary>
    private static BurrowSpec BurrowOf(string look)
    {
        return OrdnanceTurrets.TryGet(look, out _, out var spec)
            ? spec!.Burrow
            : new BurrowSpec { RiseHeight = 0.1f, RiseSeconds = 0 };
    }

    /// <summary>
    /// Without a registered look the shell keeps only the burrow and lifetime. Otherwise it also
    /// gets the look's head model, scale and gun.
    /// </summary>
    public OrdnanceShellAppearance GetShellAppearance(OrdnanceDefinition definition)
    {
        var parameters = (GearParameters)definition.Parameters;
        var appearance = new OrdnanceShellAppearance(BurrowOf(parameters.Look), parameters.Lifetime);
        if (!OrdnanceTurrets.TryGet(parameters.Look, out var model, out var spec)) return appearance;
        appearance.Head = model;
        appearance.HeadScale = spec!.WorldScale;
        appearance.Gun = spec.Head;
        appearance.LookId = parameters.Look;
        return appearance;
    }

    /// <summary>
    /// The callback registers the new sentry under its identity. With a positive lifetime, the host
    /// then starts a timer with a deadline of now plus lifetime and publishes a row with the full
    /// lifetime for the other clients. Failures are logged once and are not propagated.
    /// </summary>
    private static ItemReplicationManager.delItemCallback Spawned(float lifetime, uint gearId,
        ulong identity, bool pickable, string look)
    {
        return new Action<ISyncedItem, Player.PlayerAgent>((item, _) =>
        {
            try
            {
                var sentry = item.TryCast<SentryGunInstance>();
                if (sentry == null)
                    throw new InvalidOperationException("Gear " + gearId + " spawned something that is not a sentry gun.");
                Register(sentry, identity, noPickup: !pickable, OrdnanceTurrets.KeyOf(look));

                if (lifetime > 0 && Session.IsHost)
                {
                    // Converts the sentry's replicator into the keyPlusOne form. That form is used
                    // as the key for both the timer table and the network rows.
                    var replicator = new global::SNetwork.SNetStructs.pReplicator();
                    replicator.SetID(sentry.Replicator);
                    Expiring[replicator.keyPlusOne] = new Expiry
                    {
                        Sentry = sentry,
                        Identity = identity,
                        ExpiresAt = UnityEngine.Time.time + lifetime,
                    };
                    OrdnanceNetwork.SentryRows.Set(replicator.keyPlusOne, new SentryRow
                    {
                        Identity = identity,
                        Remaining = lifetime,
                    });
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.ErrorOnce("Gear payload spawn callback failed: " + ex);
            }
        });
    }

    // -------------------------------------------------------------------------
    // Timed sentries
    // -------------------------------------------------------------------------

    internal static void ApplyExpiry(ushort replicator, SentryRow row)
    {
        // Turns a received row into a local deadline. Remaining 30 at time 100 gives ExpiresAt
        // 130. Rows with a zero key, a zero identity, or a non-finite or negative Remaining are
        // ignored.
        if (replicator == 0 || row.Identity == 0 || !float.IsFinite(row.Remaining) || row.Remaining < 0)
            return;
        var expires = UnityEngine.Time.time + row.Remaining;
        if (Expiring.TryGetValue(replicator, out var current))
        {
            if (current.Identity == row.Identity)
            {
                // min(), so a late or reordered row cannot extend a deadline.
                current.ExpiresAt = Math.Min(current.ExpiresAt, expires);
                return;
            }
            // A different identity means the replicator slot now holds another sentry. The old
            // timer is replaced, and its Sentry is left null so that Tick binds it again.
            Expiring[replicator] = new Expiry { Identity = row.Identity, ExpiresAt = expires };
            return;
        }
        Expiring[replicator] = new Expiry { Identity = row.Identity, ExpiresAt = expires };
    }

    /// <summary>
    /// Publishes the current remaining time of each timer, clamped at 0. A refresh that returns
    /// false falls back to Set.
    /// </summary>
    internal static void RefreshRows()
    {
        foreach (var (replicator, expiry) in Expiring)
        {
            var row = new SentryRow
            {
                Identity = expiry.Identity,
                Remaining = Math.Max(0, expiry.ExpiresAt - UnityEngine.Time.time),
            };
            if (!OrdnanceNetwork.SentryRows.Refresh(replicator, row))
                OrdnanceNetwork.SentryRows.Set(replicator, row);
        }
    }

    /// <summary>
    /// Only the host owns the network rows. Clients drop just their local timer.
    /// </summary>
    private static void EndTimer(ushort id)
    {
        Expiring.Remove(id);
        if (Session.IsHost) OrdnanceNetwork.SentryRows.Remove(id);
    }

    /// <summary>
    /// Checks the timed and marked sentries at most ten times a second.
    /// </summary>
    internal static void Tick(float now)
    {
        // Returns early when nothing is tracked, so the throttle below is not touched while idle.
        if (Expiring.Count == 0 && Identities.Count == 0) return;
        if (now < _nextTimerCheck) return;
        _nextTimerCheck = now + TimerCheckSeconds;

        // RecallEmpty runs before the timer loop. A recall it sets with a deadline of now is
        // therefore handled in this same check.
        if (Session.IsHost) RecallEmpty(now);
        TakeBackShellsOfGoneSentries();

        ExpiryKeys.Clear();
        ExpiryKeys.AddRange(Expiring.Keys);
        foreach (var id in ExpiryKeys)
        {
            if (!Expiring.TryGetValue(id, out var expiry)) continue;
            var sentry = expiry.Sentry;
            if (sentry is null)
            {
                // The handle can miss on the run the sentry spawns: resolve it by the
                // replicator it carries, and bind only to an instance whose gear
                // identity matches, so another replica's recycled slot cannot be
                // thrown away (and cannot keep this timer alive either).
                var replicatorId = new global::SNetwork.SNetStructs.pReplicator { keyPlusOne = id };
                ulong? observed = null;
                SentryGunInstance? found = null;
                if (replicatorId.TryGetID(out global::SNetwork.IReplicator replicator) && replicator is not null)
                {
                    found = replicator.TryCast<GearReplicator>()?.Item?.TryCast<SentryGunInstance>();
                    if (found != null && TryIdentity(found, out var foundIdentity)) observed = foundIdentity;
                }

                // ResolveTimer compares the expected identity with the observed one. Wait retries
                // on the next check, Bind attaches the found instance, and any other result drops
                // the timer.
                switch (SentryIdentity.ResolveTimer(expiry.Identity, observed, now, expiry.ExpiresAt))
                {
                    case SentryTimerResolution.Wait:
                        continue;
                    case SentryTimerResolution.Bind:
                        sentry = found ?? throw new InvalidOperationException("A sentry timer matched without a native sentry instance.");
                        break;
                    default:
                        EndTimer(id);
                        continue;
                }

                expiry.Sentry = sentry;
            }
            // A sentry that is gone ends its timer without announcing anything.
            if (sentry == null || sentry.WasCollected)
            {
                EndTimer(id);
                continue;
            }
            if (now < expiry.ExpiresAt) continue;

            // The expiry is announced once, while the gun is still standing.
            if (!expiry.Announced)
            {
                expiry.Announced = true;
                var at = sentry.transform;
                var look = OrdnanceTurrets.TryLook(sentry, out var placed) ? placed : "";
                OrdnanceTurrets.RaiseExpiring(look, sentry, at.position);
                OrdnanceFx.SentryExpired(at.position);
                Deliveries.RecallOf(expiry.Identity);
            }

            // Only the host despawns. If the despawn throws, the entry stays and the next check
            // retries it, and Announced keeps the effects from repeating. Clients end their timer
            // once the sentry is collected.
            if (Session.IsHost)
            {
                try
                {
                    // Report the recall before the sentry is despawned.
                    Deliveries.ReportRecall(expiry.Identity);
                    Items.Despawn(sentry.Replicator);
                    EndTimer(id);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.ErrorOnce("Sentry despawn failed: " + ex);
                }
            }
        }
    }

    /// <summary>
    /// Drops every marked sentry whose native object is gone and reports its recall.
    /// </summary>
    private static void TakeBackShellsOfGoneSentries()
    {
        // Collects the gone pointers first and removes them afterwards, then reports a recall for
        // each identity it removed.
        GonePointers.Clear();
        foreach (var (pointer, marked) in Identities)
            if (marked.Sentry == null || marked.Sentry.WasCollected) GonePointers.Add(pointer);
        foreach (var pointer in GonePointers)
        {
            var identity = Identities[pointer].Identity;
            Identities.Remove(pointer);
            Deliveries.RecallOf(identity);
        }
    }

    /// <summary>
    /// Only unpickable sentries that are not yet recalled are checked. A sentry must first be seen
    /// able to fire a shot (Armed) before running empty recalls it. With CostOfBullet 2, Ammo 1
    /// counts as empty. A sentry that never held enough ammo for one shot is never recalled here.
    /// </summary>
    private static void RecallEmpty(float now)
    {
        foreach (var marked in Identities.Values)
        {
            var sentry = marked.Sentry;
            if (!marked.NoPickup || marked.Recalled || sentry == null || sentry.WasCollected) continue;
            var cost = sentry.CostOfBullet;
            // A zero or negative bullet cost gives no meaningful empty test, so those sentries are
            // skipped.
            if (cost <= 0) continue;
            var hasAmmo = sentry.Ammo >= cost;
            if (!marked.Armed)
            {
                marked.Armed = hasAmmo;
                continue;
            }
            if (hasAmmo) continue;

            marked.Recalled = true;
            var replicator = new global::SNetwork.SNetStructs.pReplicator();
            replicator.SetID(sentry.Replicator);
            // An existing timer has its deadline pulled to now. Otherwise a new timer is created
            // that expires at once, and the row tells clients that no time remains.
            if (Expiring.TryGetValue(replicator.keyPlusOne, out var expiry))
            {
                expiry.Sentry = sentry;
                expiry.ExpiresAt = now;
            }
            else
            {
                Expiring[replicator.keyPlusOne] = new Expiry
                {
                    Sentry = sentry,
                    Identity = marked.Identity,
                    ExpiresAt = now,
                };
            }
            OrdnanceNetwork.SentryRows.Set(replicator.keyPlusOne, new SentryRow
            {
                Identity = marked.Identity,
                Remaining = 0,
            });
        }
    }

    /// <summary>
    /// Merges the new mark with the current mark of a live sentry at the same pointer. Armed and
    /// Recalled start false again. Strengthened carries over only when the merged identity is
    /// unchanged, so a reused pointer does not skip strengthening.
    /// </summary>
    internal static void Register(SentryGunInstance sentry, ulong identity, bool noPickup = false,
        uint lookKey = 0)
    {
        var old = Identities.TryGetValue(sentry.Pointer, out var previous) &&
                  previous.Sentry != null && !previous.Sentry.WasCollected
            ? previous
            : null;
        var merged = SentryIdentity.Merge(
            old is null ? null : new SentryIdentity.SentryMark(old.Identity, old.NoPickup, old.LookKey),
            new SentryIdentity.SentryMark(identity, noPickup, lookKey));
        Identities[sentry.Pointer] = new MarkedSentry
        {
            Sentry = sentry,
            Identity = merged.Identity,
            NoPickup = merged.NoPickup,
            LookKey = merged.LookKey,
            Strengthened = old is not null && old.Identity == merged.Identity && old.Strengthened,
        };
    }

    /// <summary>
    /// Called when this client becomes host. It arms every live sentry so that empty ones can be
    /// recalled at once, and it applies any strength not yet applied, logging failures per sentry.
    /// </summary>
    internal static void TakeOver()
    {
        foreach (var marked in Identities.Values)
            if (marked.Sentry != null && !marked.Sentry.WasCollected)
            {
                marked.Armed = true;
                // A new host applies any strength that was not applied yet.
                if (!marked.Strengthened)
                {
                    try { ApplyStrength(marked.Sentry); }
                    catch (Exception ex)
                    {
                        Plugin.Logger.ErrorOnce(
                            "Applying a sentry's strength after the host changed failed: " + ex);
                    }
                }
            }
    }

    /// <summary>
    /// Drops the mark for a pointer, so a reused native object does not keep a stale identity.
    /// </summary>
    internal static void Forget(SentryGunInstance sentry)
    {
        Identities.Remove(sentry.Pointer);
    }

    internal static bool TryIdentity(SentryGunInstance sentry, out ulong identity)
    {
        return TryIdentity(sentry, out identity, out _);
    }

    /// <summary>
    /// Returns false with zeros when the sentry is unmarked or its mark belongs to a collected
    /// object. In the second case that mark is also removed.
    /// </summary>
    internal static bool TryIdentity(SentryGunInstance sentry, out ulong identity, out uint lookKey)
    {
        identity = 0;
        lookKey = 0;
        if (!Identities.TryGetValue(sentry.Pointer, out var marked)) return false;
        if (marked.Sentry == null || marked.Sentry.WasCollected)
        {
            Identities.Remove(sentry.Pointer);
            return false;
        }
        identity = marked.Identity;
        lookKey = marked.LookKey;
        return true;
    }

    /// <summary>
    /// Runs only on the host, and only for a marked sentry that has a recorded strength. Delays are
    /// divided by the scale and everything else is multiplied by it. For example, FireRate 2 turns
    /// ShotDelay 0.2 into 0.1, and Range 1.5 turns a detection range of 20 into 30. The scaled
    /// values go to the object from CopyArchetype, which is then assigned to both the firing and
    /// the detection component.
    /// </summary>
    internal static void ApplyStrength(SentryGunInstance sentry)
    {
        if (!Session.IsHost || !TryIdentity(sentry, out var identity) ||
            !Strengths.TryGetValue(identity, out var strength))
            return;

        if (Identities.TryGetValue(sentry.Pointer, out var marked))
        {
            // Applied once per sentry; the scaling would compound otherwise.
            if (marked.Strengthened) return;
            marked.Strengthened = true;
        }

        var firing = sentry.m_firing?.TryCast<SentryGunInstance_Firing_Bullets>() ??
                     throw new InvalidOperationException("The sentry has no bullet firing component.");
        var detection = sentry.m_detection?.TryCast<SentryGunInstance_Detection>() ??
                        throw new InvalidOperationException("The sentry has no detection component.");
        var archetype = firing.m_archetypeData ??
                        throw new InvalidOperationException("The sentry firing component has no archetype.");
        var strengthened = ForgeCore.Gear.CopyArchetype(archetype);
        strengthened.Damage = archetype.Damage * strength.Damage;
        strengthened.StaggerDamageMulti = archetype.StaggerDamageMulti * strength.Damage;
        strengthened.ShotDelay = archetype.ShotDelay / strength.FireRate;
        strengthened.BurstDelay = archetype.BurstDelay / strength.FireRate;
        strengthened.Sentry_DetectionMaxRange = archetype.Sentry_DetectionMaxRange * strength.Range;
        strengthened.DamageFalloff = new UnityEngine.Vector2(
            archetype.DamageFalloff.x * strength.Range,
            archetype.DamageFalloff.y * strength.Range);
        // MaxRayDist is scaled on the component itself, starting from its current value. That is
        // why the Strengthened guard above must run first.
        firing.MaxRayDist = firing.MaxRayDist * strength.Range;
        strengthened.Sentry_RotationSpeed = archetype.Sentry_RotationSpeed * strength.Turn;
        strengthened.Sentry_StartFireDelay = archetype.Sentry_StartFireDelay / strength.Acquire;
        firing.m_archetypeData = strengthened;
        detection.m_archetypeData = strengthened;
    }

    /// <summary>
    /// Resets all static state, including the throttle. Only the host clears the network rows.
    /// </summary>
    internal static void Clear()
    {
        Strengths.Clear();
        _nextTimerCheck = 0;
        Expiring.Clear();
        if (OrdnanceNetwork.Channel.IsHost) OrdnanceNetwork.SentryRows.Clear();
        Identities.Clear();
    }
}

/// <summary>
/// Hooks into sentry spawning on every client. Each sentry's identity, look and pickability are
/// read from the marker in its replicated gear name.
/// </summary>
internal static class SentryMarkerHook
{
    internal static void Subscribe()
    {
        GameHooks.SentrySpawned.Before(call => Prefix(call.Item1, call.Item2));
        GameHooks.SentrySpawned.After((call, _) => Postfix(call.Item1, call.Item2));
    }

    /// <summary>
    /// Runs before the spawn. It clears any mark left at this pointer, then registers the marker's
    /// identity with pickup allowed, so the sentry is identified during spawning.
    /// </summary>
    private static void Prefix(SentryGunInstance __instance, pGearSpawnData spawnData)
    {
        try
        {
            GearPayload.Forget(__instance);
            if (SentryIdentity.TryMarker(spawnData.gearIDRange.publicName.data,
                    out var identity, out _, out var lookKey))
            {
                GearPayload.Register(__instance, identity, noPickup: false, lookKey);
            }
        }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("Could not read an Ordnance sentry marker: " + ex); }
    }

    /// <summary>
    /// Runs after the spawn. It registers again with the marker's real pickability and announces
    /// the look as online. For unpickable sentries it then disables the pickup interaction and
    /// removes the sentry from the warpable objects.
    /// </summary>
    private static void Postfix(SentryGunInstance __instance, pGearSpawnData spawnData)
    {
        try
        {
            if (!SentryIdentity.TryMarker(spawnData.gearIDRange.publicName.data,
                    out var identity, out var pickable, out var lookKey))
            {
                return;
            }

            GearPayload.Register(__instance, identity, !pickable, lookKey);
            OrdnanceTurrets.RaiseOnline(OrdnanceTurrets.IdOf(lookKey), __instance);
            if (pickable) return;
            HoldPoint.Disable(__instance.m_interactPickup ??
                              throw new InvalidOperationException("The sentry has no pickup interaction to disable."));
            LevelGeneration.Dimension.RemoveWarpable(__instance.TryCast<IWarpableObject>() ??
                                                     throw new InvalidOperationException("The sentry is not a warpable object."));
        }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("Could not make the sentry unpickable: " + ex); }
    }
}
