using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeUI;
using SNetwork;
using UnityEngine;

namespace ForgeOrdnance;

internal static class LobbySync
{
    private static NetLobbyValue _picks;

    internal static void Register()
    {
        // Register is idempotent: a second call would subscribe every handler again and add a
        // second lobby strip.
        if (_picks != null) return;
        _picks = OrdnanceNetwork.Channel.Lobby("picks");
        _picks.Changed += Received;
        LoadoutStore.Changed += MarkDirty;
        LobbyRules.Changed += MarkDirty;

        // The strip cache and PickedParameters results both depend on the lobby rules, so a rules
        // change must drop the cache and notify listeners even when no picks changed.
        LobbyRules.Changed += Cache.Clear;
        LobbyRules.Changed += OrdnanceApi.RaisePickedParametersChanged;

        UIKit.Mod("EvtaNix.ForgeOrdnance").AddLobbyStrip("Loadouts", ItemsOf, OrdnanceId.MaxLoadout);
    }

    /// <summary>
    /// Reused buffer for the local submission; only the first count entries are encoded, so stale
    /// tail entries from a longer earlier loadout are never sent.
    /// </summary>
    private static readonly uint[] LocalKeys = new uint[OrdnanceId.MaxLoadout];

    private static bool _dirty = true;

    private static void MarkDirty() => _dirty = true;

    internal static void Tick()
    {
        if (_picks == null || !_dirty) return;
        // Cleared before publishing: a failure is logged once and not retried every frame until
        // the next change marks it dirty again.
        _dirty = false;

        // Publish once per change, not once per frame.
        try
        {
            // Without submission keys, the local value is cleared so peers stop showing an
            // outdated loadout.
            if (!LobbyRules.TrySubmissionKeys(out var keys))
            {
                _picks.Set(null);
                return;
            }

            // Keys beyond MaxLoadout are dropped rather than overflowing LocalKeys.
            var count = Math.Min(keys.Count, OrdnanceId.MaxLoadout);
            for (var i = 0; i < count; i++) LocalKeys[i] = keys[i];
            _picks.Set(LobbyPicks.Encode(LocalKeys.AsSpan(0, count)));
            OrdnanceApi.RaisePickedParametersChanged();
        }
        catch (Exception ex) { Plugin.Logger.ErrorOnce("Lobby loadouts could not be published: " + ex); }
    }

    private static void Received(ulong player)
    {
        // The entry is removed, not rebuilt here; ItemsOf rebuilds it lazily on the next draw.
        Cache.Remove(player);
        OrdnanceApi.RaisePickedParametersChanged();

        // One receive-time check names the whole loadout. Draw-time code
        // tolerates a peer's bad picks, but it must not be the only place a
        // malformed loadout is ever seen.
        if (_picks.TryGet(player, out var bytes) && LobbyPicks.Decode(bytes, Scratch) < 0)
            Plugin.Logger.ErrorOnce("Malformed lobby picks from player " + player + " ignored.");
    }

    /// <summary>Parameters of one payload type in play this round: every
    /// definition that cannot be called directly, the current level's drops,
    /// its authored loadouts when the call menu is on without a lobby picker,
    /// and the lobby members' own picks.</summary>
    internal static void PickedParameters(string type, List<object> into)
    {
        into.Clear();
        var definitions = OrdnanceContent.Set;

        foreach (var definition in definitions.Definitions)
        {
            // Parameters are added at most once across all sources; the Contains check compares by
            // the list's default equality for object.
            if (definition.Callable || definition.PayloadType != type || into.Contains(definition.Parameters)) continue;
            into.Add(definition.Parameters);
        }

        // Without current rules, drops and authored loadouts are skipped, but lobby picks are
        // still gathered below.
        var hasRules = LobbyRules.TryCurrent(out var rules, out var level);
        if (hasRules)
        {
            var settings = OrdnanceContent.Settings.For(level);

            // What this level drops.
            foreach (var drop in settings.Drops)
            {
                if (!definitions.TryGetById(drop.Ordnance, out var definition)) continue;
                if (definition.PayloadType != type || into.Contains(definition.Parameters)) continue;
                into.Add(definition.Parameters);
            }

            // Authored loadouts apply when the call menu is on but players do
            // not pick their own.
            if (!rules.LobbyPicker && rules.CallMenu)
            {
                foreach (var loadout in settings.Loadouts.Values)
                {
                    foreach (var id in loadout)
                    {
                        if (!definitions.TryGetById(id, out var definition)) continue;
                        if (definition.PayloadType != type || into.Contains(definition.Parameters)) continue;
                        into.Add(definition.Parameters);
                    }
                }
            }
        }

        // Picks count only when the call menu and the lobby picker are both on; with no rules
        // known, picks are always included.
        if (_picks == null || hasRules && (!rules.CallMenu || !rules.LobbyPicker)) return;
        AddPicked(_picks.Local, definitions, type, into);

        var players = SNet.LobbyPlayers;
        if (players == null) return;
        foreach (var candidate in players)
        {
            // The local player is covered by _picks.Local above, so it is skipped here to avoid a
            // second lookup.
            if (candidate == null || candidate.IsLocal) continue;
            if (_picks.TryGet(candidate.Lookup, out var theirs))
                AddPicked(theirs, definitions, type, into);
        }
    }

    private static void AddPicked(byte[] bytes, DefinitionSet definitions, string type, List<object> into)
    {
        // A null or malformed value (Decode below zero) adds nothing; keys with no definition in
        // the current set are skipped one by one.
        var count = bytes == null ? -1 : LobbyPicks.Decode(bytes, Scratch);
        for (var i = 0; i < count; i++)
        {
            if (!definitions.TryGet(Scratch[i], out var definition)) continue;
            if (definition.PayloadType != type || into.Contains(definition.Parameters)) continue;
            into.Add(definition.Parameters);
        }
    }

    // Decoded strip items per player, rebuilt only when that player's picks
    // version changes.
    private sealed class Shown
    {
        public int Version;
        public readonly List<LobbyStripItem> Items = new(OrdnanceId.MaxLoadout);
    }

    private static readonly Dictionary<ulong, Shown> Cache = new();
    /// <summary>
    /// Shared decode buffer for Received, AddPicked and ItemsOf; these run one at a time, so its
    /// contents are only valid until the next Decode.
    /// </summary>
    private static readonly uint[] Scratch = new uint[OrdnanceId.MaxLoadout];
    private static DefinitionSet _cacheDefinitions;

    private static IReadOnlyList<LobbyStripItem> ItemsOf(SNet_Player player)
    {
        if (_picks == null || player == null || OrdnanceLoadout.PickerOff) return null;
        var lookup = player.Lookup;
        var version = player.IsLocal ? _picks.LocalVersion : _picks.VersionOf(lookup);
        // Version 0 means this player has published nothing, so no strip is drawn for them.
        if (version == 0) return null;              // nothing published yet

        // Definitions can reload while a player's picks stay unchanged, so the
        // cache is tied to the definition set it was built from.
        var definitions = OrdnanceContent.Set;
        if (!ReferenceEquals(definitions, _cacheDefinitions))
        {
            Cache.Clear();
            _cacheDefinitions = definitions;
        }
        var cached = Cache.GetValueOrDefault(lookup);
        if (cached != null && cached.Version == version) return cached.Items;

        // The local player's picks come from Local; a peer with no value yields null and is
        // treated like malformed data.
        var bytes = player.IsLocal ? _picks.Local : _picks.TryGet(lookup, out var theirs) ? theirs : null;
        var count = bytes == null ? -1 : LobbyPicks.Decode(bytes, Scratch);
        if (count < 0) return null;                 // missing or malformed

        // Reuses the player's existing entry when its version is stale, so its Items list is
        // refilled in place, not reallocated.
        cached ??= Cache[lookup] = new Shown();
        cached.Version = version;
        cached.Items.Clear();
        for (var i = 0; i < count; i++)
        {
            // Unknown keys are left out rather than shown as empty, so a peer's picks from another
            // definition set shrink the row.
            if (!definitions.TryGet(Scratch[i], out var definition)) continue;
            var sprite = OrdnanceContent.TryGetIconPath(definition, out var path) ? UIKit.LoadIcon(path) : null;

            // Without an icon, the slot shows the definition's name instead.
            cached.Items.Add(new LobbyStripItem(sprite,
                sprite != null ? "" : OrdnanceApi.DisplayName(definition).ToUpperInvariant()));
        }

        // Fixed-size slots with empty placeholders: the strip must not change
        // width as choices arrive.
        var slotCount = LobbyRules.TryCurrent(out var rules, out _) ? Math.Min(rules.LoadoutSize, OrdnanceId.MaxLoadout) : 0;
        while (cached.Items.Count < slotCount) cached.Items.Add(LobbyStripItem.Empty);
        // The host's loadout size caps the padding at MaxLoadout; a player with more decoded items
        // than that size keeps them all.
        return cached.Items;
    }
}
