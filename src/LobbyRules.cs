using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;
using SNetwork;

namespace ForgeOrdnance;

internal static class LobbyRules
{
    private static readonly List<uint> NoKeys = new List<uint>();

    private static NetLobbyValue _rules;
    private static bool _wasMaster, _contentReady, _reread, _dirty = true;
    private static ulong _master, _setHash;
    private static string _localSelection = "";
    private static int _readVersion;
    private static float _retryAt;
    private const float RetrySeconds = 0.5f;
    private static HostRulesSnapshot _current;
    // The effective settings object, set at the same instant as _current.
    private static OrdnanceLevelRules _currentSettings;
    // The local settings a host last published from.
    private static OrdnanceLevelRules _hostRulesSource;
    // Bytes of the current rules; equal bytes do not notify again.
    private static byte[] _currentCanonical;

    internal static event Action Changed;

    internal static void Register()
    {
        if (_rules != null) return;
        _rules = OrdnanceNetwork.Channel.Lobby("rules");
        // Only a change from the current master's player triggers a reread.
        _rules.Changed += player => { if (player == _master) { _reread = true; _dirty = true; } };
        GameEvents.MasterChanged += Invalidate;
        GameEvents.ExpeditionSelected += (_, _, _) => Invalidate();
    }

    internal static void Invalidate() => _dirty = true;

    internal static void Tick()
    {
        if (_rules == null) return;
        // While no rules are known, retry every RetrySeconds.
        if (!_dirty && _current == null && Frame.UnscaledTime >= _retryAt) _dirty = true;
        if (!_dirty) return;
        // The retry time is set before refreshing, so a failing refresh is retried at most twice a
        // second.
        _retryAt = Frame.UnscaledTime + RetrySeconds;
        try { RefreshContext(); }
        catch (Exception e) { Plugin.Logger.ErrorOnce("Host level rules could not be " +
            "synchronized: " + e); }
    }

    // False means the exact effective rules are not currently proven.
    // Callers may still use their own local content.
    internal static bool TryCurrent(out OrdnanceLevelRules rules,
                                    out string levelKey)
    {
        if (_dirty)
        {
            try { RefreshContext(); }
            catch (Exception e) { Plugin.Logger.ErrorOnce("Host level rules could not be " +
                "read: " + e); }
        }
        // Rules count as current only when they match this content's hash and this player's
        // selected level.
        if (_current is null || _currentSettings is null ||
            _current.DefinitionHash != OrdnanceContent.Set.Hash ||
            _current.LevelKey != _localSelection)
        { rules = null; levelKey = ""; return false; }
        rules = _currentSettings;
        levelKey = _current.LevelKey;
        return true;
    }

    // Keys are offered only when the host's rules enable the lobby picker.
    internal static bool TrySubmissionKeys(out List<uint> keys)
    {
        // When the rules are not proven or the picker is off, an empty shared list is returned;
        // callers must not modify it.
        if (TryCurrent(out var rules, out _) && rules.LobbyPicker)
        { keys = LoadoutStore.KeysFor(rules); return true; }
        keys = NoKeys;
        return false;
    }

    private static void RefreshContext()
    {
        if (_rules == null) return;
        // The flag is cleared first, so an event raised during the refresh can mark it dirty
        // again.
        _dirty = false;
        ulong localPlayer = SNet.LocalPlayer?.Lookup ?? 0UL;
        // Bootstrap the host's own value when no remote publisher exists.
        ulong master = SNet.Master?.Lookup ?? (Session.IsHost ? localPlayer : 0UL);
        string levelKey = Level.ActiveKey ?? "";
        ulong setHash = OrdnanceContent.Set.Hash;
        bool isMaster = Session.IsHost;
        bool contentReady = OrdnanceApi.DefinitionsLoaded;
        // Host publication also depends on the local effective rules source
        // instance.
        var hostSource = isMaster && contentReady
            ? OrdnanceContent.Settings.For(levelKey) : null;
        // A change in master, level, content hash, role, content readiness or host settings
        // instance starts over from no rules.
        if (master != _master || levelKey != _localSelection || setHash != _setHash ||
            isMaster != _wasMaster || contentReady != _contentReady ||
            (isMaster && !ReferenceEquals(hostSource, _hostRulesSource)))
        {
            // Content/level/role edge: clear the public view and force a fresh read.
            _master = master; _localSelection = levelKey; _setHash = setHash;
            _wasMaster = isMaster; _contentReady = contentReady;
            _hostRulesSource = hostSource; _reread = true;
            // A host recreates its copy below; a follower waits for the new channel.
            SetCurrent(null, null, null);
            // A former host's value must not outlive its role.
            if (!isMaster) _rules.Set(null);
        }
        // Nothing is read or published until the master, local player and content are all known.
        if (master == 0UL || localPlayer == 0UL || !contentReady) return;
        if (isMaster)
        {
            // Host applies its own settings locally and publishes one value.
            if (_current != null) return;
            var published = HostRulesSnapshot.From(levelKey,
                OrdnanceContent.Set, hostSource);
            byte[] encoded = HostRulesWire.Encode(published);
            // The bytes are encoded before SetCurrent, so an encoding failure leaves no
            // half-committed state.
            SetCurrent(published, encoded, hostSource);   // commit after bytes
            _rules.Set(encoded);
            return;
        }
        // Follower path. Versions avoid every-tick byte copies.
        int version = _rules.VersionOf(master);
        // A reread request or a new version from the master forces a read; otherwise the read is
        // skipped.
        if (!_reread && version == _readVersion) return;
        _reread = false;
        _readVersion = version;
        // A missing, malformed, other-level or unknown-key value clears the current rules instead
        // of keeping old ones.
        if (!_rules.TryGet(master, out byte[] bytes)) { SetCurrent(null, null, null); return; }
        if (!HostRulesWire.TryDecode(bytes, out HostRulesSnapshot decoded) ||
            decoded == null)
        { SetCurrent(null, null, null);
          Plugin.Logger.ErrorOnce("The host sent malformed level rules; they were ignored."); return; }
        // Rules for another level are not applied to the local one.
        if (decoded.LevelKey != _localSelection)
        { SetCurrent(null, null, null); return; }
        // Every allowed key must resolve in our current content.
        if (decoded.AllowedKeys != null &&
            decoded.AllowedKeys.Any(key =>
            !OrdnanceContent.Set.TryGet(key, out _)))
        { SetCurrent(null, null, null);
          Plugin.Logger.ErrorOnce("The host sent level rules containing an " +
            "unknown call-in; the rules were ignored."); return; }
        SetCurrent(decoded, bytes, decoded.ToSettings(OrdnanceContent.Set));
    }

    // Public consumers observe the projection, not the last byte read.
    private static void SetCurrent(HostRulesSnapshot snapshot, byte[] canonical,
                                   OrdnanceLevelRules settings)
    {
        // Identical bytes, or null twice, do not notify; this stops ticks from firing repeated
        // Changed events.
        if (_currentCanonical == null && canonical == null) return;
        if (_currentCanonical is not null && canonical is not null &&
            _currentCanonical.SequenceEqual(canonical)) return;
        // The snapshot, settings and bytes are replaced together, so TryCurrent never sees a mix
        // of old and new.
        _current = snapshot; _currentSettings = settings;
        _currentCanonical = canonical;
        var changed = Changed;
        if (changed == null) return;
        // Each handler runs on its own, so one throwing handler does not stop the others.
        foreach (var handler in changed.GetInvocationList())
            try { ((Action)handler)(); }
            catch (Exception e) { Plugin.Logger.ErrorOnce(
                "Applying synchronized host level rules failed: " + e); }
    }
}
