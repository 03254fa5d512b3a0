using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ForgeOrdnance;

// An authored level's own loadouts: who may be handed which call-ins, keyed by player
// slot ("0".."3") or "All". A slot's own list replaces "All"'s. Checking and cleaning
// are pure.
internal static class AuthoredLoadouts
{
    /// <summary>
    /// The shared key for every slot; a slot's own entry replaces it.
    /// </summary>
    internal const string All = "All";
    internal const int PlayerSlots = 4;

    internal static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> None =
        new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>
    /// Accepts exactly "All" or one digit from '0' to '3'; "00", "4" or "all" are not keys.
    /// </summary>
    private static bool IsKey(string key) =>
        key == All || (key.Length == 1 && key[0] >= '0' && key[0] < '0' + PlayerSlots);

    // One player's effective list: their own entry when the file names their slot, else
    // "All"'s when the file names one, else null.
    internal static IReadOnlyList<string>? For(
        IReadOnlyDictionary<string, IReadOnlyList<string>> loadouts, int slot)
    {
        // An out-of-range slot, -1 or 4, skips straight to "All", then null when there is none.
        return slot is >= 0 and < PlayerSlots &&
               loadouts.TryGetValue(slot.ToString(CultureInfo.InvariantCulture), out var mine) ? mine
             : loadouts.TryGetValue(All, out var everyone) ? everyone : null;
    }

    // Reads the loadouts object: a key is a player slot or "All", a value is a list of up to
    // eight call-in Ids. Errors accumulate; none added means valid.
    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> Parse(
        JsonElement element, string where, List<string> errors)
    {
        // Ordinal comparison, so "ALL" stays an unknown key rather than matching "All".
        Dictionary<string, IReadOnlyList<string>> loadouts = new(StringComparer.Ordinal);
        if (element.ValueKind != JsonValueKind.Object)
        {
            errors.Add(where + " Loadouts: must be an object keyed by player slot (\"0\"..\"" +
                       (PlayerSlots - 1).ToString(CultureInfo.InvariantCulture) + "\") or \"All\".");
            return loadouts;
        }
        // A bad entry is reported and skipped; the rest still parse.
        foreach (JsonProperty property in element.EnumerateObject())
        {
            string entry = where + " Loadouts." + property.Name;
            if (!IsKey(property.Name))
                errors.Add(entry + ": unknown key; use \"All\" or a player slot \"0\"..\"" +
                           (PlayerSlots - 1).ToString(CultureInfo.InvariantCulture) + "\".");
            else if (property.Value.ValueKind != JsonValueKind.Array ||
                     property.Value.EnumerateArray().Any(e => e.ValueKind != JsonValueKind.String ||
                                                              string.IsNullOrWhiteSpace(e.GetString())))
                errors.Add(entry + ": must be an array of call-in Ids.");
            else
            {
                string?[] ids = property.Value.EnumerateArray().Select(e => e.GetString()).ToArray();
                // Nine Ids drop the whole entry, not the ninth alone.
                if (ids.Length > OrdnanceId.MaxLoadout)
                    errors.Add(entry + ": at most " + OrdnanceId.MaxLoadout + " call-ins.");
                else
                    loadouts[property.Name] = ids!; // ids: no nulls past the any-check above
            }
        }
        return loadouts;
    }

    // Every problem in loadouts built outside Parse: keys outside the convention, a missing
    // list, more than eight Ids or a blank one.
    internal static void Check(
        IReadOnlyDictionary<string, IReadOnlyList<string>> loadouts, string where, List<string> errors)
    {
        foreach ((string slot, IReadOnlyList<string>? list) in loadouts)
        {
            string entry = where + " Loadouts." + slot;
            if (!IsKey(slot))
                errors.Add(entry + ": unknown key; use \"All\" or a player slot \"0\"..\"" +
                           (PlayerSlots - 1).ToString(CultureInfo.InvariantCulture) + "\".");
            else if (list is not { Count: <= OrdnanceId.MaxLoadout } ||
                     list.Any(string.IsNullOrWhiteSpace))
                errors.Add(entry + ": must be 0.." + OrdnanceId.MaxLoadout + " call-in Ids.");
        }
    }

    // The loadouts a level hands out, cleaned against its loaded definitions: entries that
    // are not loaded call-ins or that the loadout validator refuses are left out of the
    // returned map and named in errors — the level still plays with everything that checks out.
    internal static IReadOnlyDictionary<string, IReadOnlyList<string>> Usable(
        OrdnanceLevelRules rules, DefinitionSet set, string where, List<string> errors)
    {
        // An empty map is handed back as it is, with no warnings.
        if (rules.Loadouts.Count == 0)
            return rules.Loadouts;
        // The map is still cleaned and returned below; these lines only warn that it will not be
        // used.
        if (rules.LobbyPicker)
            errors.Add(where + " Loadouts: ignored while LobbyPicker is true (players " +
                       "choose in the lobby); set LobbyPicker to false to give them these.");
        else if (!rules.CallMenu)
            errors.Add(where + " Loadouts: have no effect while CallMenu is false (no " +
                       "call list, no calls).");
        Dictionary<string, IReadOnlyList<string>> usable = new(StringComparer.Ordinal);
        foreach ((string slot, IReadOnlyList<string> ids) in rules.Loadouts)
        {
            List<OrdnanceDefinition> accepted = new(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                string entry = where + " Loadouts." + slot + "[" + i + "]";
                if (!set.TryGetById(ids[i], out OrdnanceDefinition definition))
                    errors.Add(entry + ": '" + ids[i] + "' is not a loaded call-in; left out.");
                else
                {
                    // Each Id is checked together with those already accepted, so a limit breaks
                    // on the first that exceeds it and later ones can still fit.
                    LoadoutResult verdict = LoadoutValidator.Validate(
                        accepted.Select(d => d.Key).Append(definition.Key).ToList(), set, rules);
                    if (!verdict.Ok)
                        errors.Add(entry + ": " + verdict.Detail + " Left out.");
                    else
                        accepted.Add(definition);
                }
            }
            // A slot whose Ids all fail stays as an empty list, which still replaces "All"'s for
            // that slot.
            usable[slot] = accepted.Select(d => d.Id).ToArray();
        }
        return usable;
    }
}
