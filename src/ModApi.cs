using System;
using System.Collections.Generic;
using ForgeAudio;
using ForgeCore;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// Another mod's registration of a turret's presentation. Register from your mod's
/// <c>Load</c>, before the definitions are loaded. Events then carry your <c>lookId</c>.
/// </summary>
public static class OrdnanceTurrets
{
    private static readonly TurretLookBook Book = new();
    /// <summary>
    /// Keyed by look id with ordinal comparison, so ids are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, ModelHandle> LookModels = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, TurretLookShow> Shows = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the sentry's native pointer, which allows at most one tracked hum per sentry.
    /// </summary>
    private static readonly Dictionary<nint, AudioSustain> Humming = new();

    /// <summary>
    /// A registered turret has deployed; <c>shell</c> is the transform it deployed from.
    /// </summary>
    public static event Action<string, Transform>? Deployed;

    /// <summary>
    /// A registered turret switched on; the transform passed is the sentry's own.
    /// </summary>
    public static event Action<string, SentryGunInstance, Transform>? Online;

    /// <summary>The turret's uptime is up and it is going for good (still standing).</summary>
    public static event Action<string, SentryGunInstance, Vector3>? Expiring;

    /// <summary>
    /// Declare a turret's look: the model it deploys as, and the parts of it the spec names.
    /// Returns false, logged once, if the spec does not fit the model or registration is
    /// closed.
    /// </summary>
    public static bool RegisterLook(string lookId, ModelHandle model, TurretLookSpec spec)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        string? refusal = null;
        // Once definitions are loaded, every new look is refused, even one that would otherwise be
        // valid.
        if (OrdnanceApi.DefinitionsLoaded)
            refusal = "definitions are already loaded; register from your plugin's Load";
        else if (spec == null)
            refusal = "no spec was given";
        else
        {
            // Empty part names are optional and skipped. Only named parts must exist in the model.
            foreach (var part in new[] { spec.Base, spec.Yaw, spec.Head, spec.Muzzle })
                if (!string.IsNullOrEmpty(part) && !model.HasNode(path => path == part))
                {
                    refusal = "the model " + model.Name + " has no part '" + part + "'";
                    break;
                }
            // The look goes into Book only after every part has been checked, so a model that does
            // not fit never claims the id.
            refusal ??= Book.Register(lookId, spec);
        }
        if (refusal != null)
        {
            Plugin.Logger.ErrorOnce("Turret look '" + lookId + "' refused: " + refusal + ".");
            return false;
        }
        // Reached only when Book accepted the id, so the model and the spec are always stored
        // together.
        LookModels.Add(lookId, model);
        return true;
    }

    internal static bool RegisterLook(string lookId, ModelHandle model, TurretLookSpec spec, TurretLookShow show)
    {
        if (!RegisterLook(lookId, model, spec)) return false;
        // The show is stored only after the public registration succeeds. A refused look never
        // gets sounds.
        Shows.Add(lookId, show);
        return true;
    }

    internal static TurretLookShow? ShowOf(string lookId) =>
        Shows.TryGetValue(lookId, out var show) ? show : null;

    /// <summary>
    /// Forget the hums being tracked.
    /// </summary>
    internal static void Clear() => Humming.Clear();

    /// <summary>
    /// The look a placed turret carries, through the registry key in its gear identity.
    /// </summary>
    /// <param name="lookId">The look on file, or empty.</param>
    /// <returns>True when the sentry has an identity, even one whose look is not registered here.</returns>
    public static bool TryLook(SentryGunInstance sentry, out string lookId)
    {
        lookId = "";
        if (!GearPayload.TryIdentity(sentry, out _, out var key)) return false;
        // Key 0 means no look. The method still returns true with an empty id, because the sentry
        // has an identity.
        if (key != 0 && Book.TryGetByKey(key, out var found)) lookId = found;
        return true;
    }

    internal static bool IsRegistered(string lookId) => Book.IsRegistered(lookId);

    /// <summary>The registry key of a look, or 0 for no look.</summary>
    internal static uint KeyOf(string lookId) =>
        lookId.Length == 0 ? 0 : TurretLookBook.KeyOf(lookId);

    internal static string IdOf(uint key) =>
        key != 0 && Book.TryGetByKey(key, out var id) ? id : "";

    internal static bool TryGet(string lookId, out ModelHandle? model, out TurretLookSpec? spec)
    {
        spec = null;
        model = null;
        // Succeeds only when both the model and the spec are on file for the id.
        return LookModels.TryGetValue(lookId, out model) && Book.TryGet(lookId, out spec);
    }

    internal static void RaiseDeployed(string lookId, Transform? shell)
    {
        try
        {
            // The look's own sound plays before subscribers are called. If the sound throws, the
            // subscribers are skipped for that event.
            if (ShowOf(lookId) is { } show)
                show.Sounds()?.Play(show.Deploy, shell!.gameObject);
            Deployed?.Invoke(lookId, shell!);
        }
        catch (Exception error)
        {
            // Handler errors are caught and logged once, so another mod's exception never escapes
            // into the game's deploy path.
            Failed("Deployed", error);
        }
    }

    internal static void RaiseOnline(string lookId, SentryGunInstance sentry)
    {
        try
        {
            // The hum is started before subscribers run, and Hum does nothing if this sentry is
            // already humming.
            if (ShowOf(lookId) is { } show)
                Hum(show, sentry);
            Online?.Invoke(lookId, sentry, sentry.transform);
        }
        catch (Exception error)
        {
            Failed("Online", error);
        }
    }

    internal static void RaiseExpiring(string lookId, SentryGunInstance sentry, Vector3 at)
    {
        try
        {
            if (ShowOf(lookId) is { } show)
                show.Sounds()?.Play(show.Expire, at);
            Expiring?.Invoke(lookId, sentry, at);
        }
        catch (Exception error)
        {
            Failed("Expiring", error);
        }
    }

    /// <summary>
    /// Start the look's idle hum on this sentry unless one is already sounding there; it keeps
    /// sounding while the sentry still has an identity.
    /// </summary>
    private static void Hum(TurretLookShow show, SentryGunInstance sentry)
    {
        // A sentry with no entry, or with a hum that has stopped, counts as silent and may start a
        // new one.
        var gone = true;
        if (Humming.TryGetValue(sentry.Pointer, out var held))
            gone = !held.IsActive;
        if (gone is false) return;
        // The sustain keeps playing only while the sentry still resolves an identity through
        // TryLook.
        var started = show.Sounds()?.Sustain(show.Idle, sentry.gameObject, null,
            () => TryLook(sentry, out _));
        // If no hum started, nothing is tracked and the map is not pruned.
        if (started == null || !started.IsActive) return;
        // Killed sentries leave the map with nothing to unhook the entry against.
        foreach (var (pointer, sustain) in Humming)
            if (!sustain.IsActive) Humming.Remove(pointer);
        // This overwrites any stale entry for the same pointer.
        Humming[sentry.Pointer] = started;
    }

    private static void Failed(string what, Exception error) =>
        Plugin.Logger.ErrorOnce("A turret " + what + " handler failed: " + error);
}

/// <summary>
/// A registered look's presentation: its muzzle effect and the sounds it plays on deploy,
/// while idle and on expiry.
/// </summary>
internal sealed class TurretLookShow
{
    internal FxHandle? Muzzle;
    /// <summary>
    /// By default there is no library, so each sound call is skipped.
    /// </summary>
    internal Func<AudioLibrary?> Sounds = () => null;
    internal string Deploy = "", Idle = "", Expire = "";
}
