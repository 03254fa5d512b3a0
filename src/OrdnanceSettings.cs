using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance;

/// The Settings.forge scoping. Rundown-wide applies everywhere; each level block overrides it within that level, each absent key
/// falls back to rundown-wide. The resolved per-level rules are pre-resolved once a load settles (WithDeclared, WithLevelsOf),
/// never a chain walked per lookup.
internal sealed class OrdnanceSettings
{
    /// <summary>
    /// LoadoutSize is bounded 1..8 both when read from JSON and again in Check, so a composed scope
    /// cannot slip past the limit.
    /// </summary>
    public const int DefaultLoadoutSize = 4;
    public const double DefaultMaxThrowDistance = 80.0;
    private const double MaxMultiplier = 10.0;
    private const double MinThrowDistance = 5.0;
    private const double MaxThrowDistanceLimit = 500.0;

    private readonly OrdnanceLevelRules _global;
    private readonly Dictionary<string, OrdnanceLevelRules> _levels;
    private readonly HashSet<string> _declared;

    private OrdnanceSettings(OrdnanceLevelRules global, Dictionary<string, OrdnanceLevelRules> levels, HashSet<string> declared = null)
    {
        _global = global;
        _levels = levels;
        // Ordinal, matching the level tables, so level keys differing only in case are distinct
        // levels.
        _declared = declared ?? new HashSet<string>(StringComparer.Ordinal);
    }

    /// The rundown-wide defaults with no per-level blocks, for when no settings are present.
    public static OrdnanceSettings Default { get; } = new(new OrdnanceLevelRules(), new Dictionary<string, OrdnanceLevelRules>());

    /// The outcome of Settings.forge being present but wrong is left to the caller: the faults go into errors, and null is
    /// returned when the text is not a JSON object at all.
    public static OrdnanceSettings Parse(string json, List<string> errors, bool levelsOnly = false)
    {
        JsonDocument document;
        try
        {
            // Comments and trailing commas are accepted, so a hand-edited file with either still
            // parses.
            document = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (JsonException ex)
        {
            errors.Add("Settings.forge: invalid JSON: " + ex.Message);
            return null;
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                errors.Add("Settings.forge: must be a JSON object.");
                return null;
            }

            // levelsOnly is a rundown package's Settings.forge: its only job is its own levels. Anything else in it is reported,
            // not ignored.
            var rundown = new OrdnanceLevelRules();
            if (!levelsOnly)
            {
                // Only the root scope may name Levels; a level block reads LevelFields, so a
                // nested Levels inside a level is reported as unknown.
                rundown = Read(root, rundown, RootFields, "Settings.forge", errors);
            }
            else
            {
                foreach (var property in root.EnumerateObject())
                {
                    if (property.Name != "Levels")
                    {
                        errors.Add("Settings.forge " + property.Name + ": ignored; a rundown package's Settings.forge sets its own levels only (Levels).");
                    }
                }
            }

            var levels = new Dictionary<string, OrdnanceLevelRules>(StringComparer.Ordinal);
            if (root.TryGetProperty("Levels", out var levelBlocks))
            {
                if (levelBlocks.ValueKind != JsonValueKind.Object)
                {
                    errors.Add("Settings.forge Levels: must be an object keyed by level.");
                }
                else
                {
                    foreach (var level in levelBlocks.EnumerateObject())
                    {
                        if (level.Value.ValueKind != JsonValueKind.Object)
                        {
                            errors.Add("Settings.forge Levels." + level.Name + ": must be an object.");
                            continue;
                        }
                        // Each level inherits from the rundown scope just read, never from another
                        // level. A key repeated in Levels overwrites the earlier block, so the
                        // last one wins.
                        levels[level.Name] = Read(level.Value, rundown, LevelFields, "Settings.forge Levels." + level.Name, errors);
                    }
                }
            }

            // The declared set starts empty here; only WithDeclared adds to it, and it decides
            // which label Where gives in error messages.
            return new OrdnanceSettings(rundown, levels);
        }
    }

    private static readonly string[] LevelFields =
        ["LoadoutSize", "Allowed", "CooldownMultiplier", "UsesMultiplier", "MaxThrowDistance", "LobbyPicker", "CallMenu", "Loadouts", "Drops"];
    /// <summary>
    /// Levels is only legal at the root, which is why it is appended to LevelFields rather than
    /// kept in it.
    /// </summary>
    private static readonly string[] RootFields = [.. LevelFields, "Levels"];

    /// Reads one scope's fields, falling back to the inherited value per absent key so a level block only names what it overrides.
    private static OrdnanceLevelRules Read(JsonElement owner, OrdnanceLevelRules inherited, string[] known, string where, List<string> errors)
    {
        foreach (var property in owner.EnumerateObject())
        {
            // An unknown field is reported, but reading continues, so one typo does not discard
            // the valid keys around it.
            if (Array.IndexOf(known, property.Name) < 0)
            {
                errors.Add(where + " " + property.Name + ": unknown field.");
            }
        }

        // On a bad or out-of-range value, Collect records the fault and falls back to the
        // inherited size rather than failing the scope.
        var loadoutSize = StrictRead.Collect(() => (int)StrictJson.Integer(owner, "", "LoadoutSize", inherited.LoadoutSize, 1, OrdnanceId.MaxLoadout), where, errors, inherited.LoadoutSize);

        IReadOnlyList<string> allowed = inherited.Allowed;
        if (owner.TryGetProperty("Allowed", out var list))
        {
            if (list.ValueKind == JsonValueKind.Null)
            {
                // An explicit null means every definition is allowed and overrides an inherited
                // list; an absent key keeps the inherited one.
                allowed = null;
            }
            else if (list.ValueKind != JsonValueKind.Array || list.EnumerateArray().Any(e => e.ValueKind != JsonValueKind.String))
            {
                // On a malformed list, the inherited list stays in force rather than becoming
                // empty or null.
                errors.Add(where + " Allowed: must be an array of definition Ids, or null for all.");
            }
            else
            {
                allowed = [.. list.EnumerateArray().Select(e => e.GetString())];
            }
        }

        var callMenu = inherited.CallMenu;
        var callMenuSet = false;
        if (owner.TryGetProperty("CallMenu", out var menu))
        {
            if (menu.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                callMenu = menu.GetBoolean();
                callMenuSet = true;
            }
            else
            {
                errors.Add(where + " CallMenu: must be true or false.");
            }
        }
        // When CallMenu is set in this scope, LobbyPicker follows it unless LobbyPicker is also
        // given here. For example, CallMenu false alone gives lobby false, while adding
        // LobbyPicker true gives lobby true.
        var lobby = callMenuSet ? callMenu : inherited.LobbyPicker;
        if (owner.TryGetProperty("LobbyPicker", out var picker))
        {
            if (picker.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                lobby = picker.GetBoolean();
            }
            else
            {
                errors.Add(where + " LobbyPicker: must be true or false.");
            }
        }

        // Loadouts and Drops are replaced whole when present, never merged with the inherited
        // lists.
        var loadouts = owner.TryGetProperty("Loadouts", out var loadoutElement) ? AuthoredLoadouts.Parse(loadoutElement, where, errors) : inherited.Loadouts;
        var drops = owner.TryGetProperty("Drops", out var dropElement) ? DeveloperDrops.Parse(dropElement, where, errors) : inherited.Drops;

        return new OrdnanceLevelRules
        {
            LoadoutSize = loadoutSize,
            Allowed = allowed,
            LobbyPicker = lobby,
            CallMenu = callMenu,
            Loadouts = loadouts,
            Drops = drops,
            CooldownMultiplier = Finite(owner, "CooldownMultiplier", 0, MaxMultiplier, inherited.CooldownMultiplier, where, errors),
            UsesMultiplier = Finite(owner, "UsesMultiplier", 0, MaxMultiplier, inherited.UsesMultiplier, where, errors),
            MaxThrowDistance = Finite(owner, "MaxThrowDistance", MinThrowDistance, MaxThrowDistanceLimit, inherited.MaxThrowDistance, where, errors),
        };
    }

    private static double Finite(JsonElement owner, string field, double min, double max, double fallback, string where, List<string> errors) =>
        StrictRead.Collect(() => StrictJson.Number(owner, "", field, fallback, min, max), where, errors, fallback);

    /// <summary>
    /// A null key or a level without its own block gets the rundown-wide rules.
    /// </summary>
    public OrdnanceLevelRules For(string levelKey) => levelKey != null && _levels.TryGetValue(levelKey, out var rules) ? rules : _global;

    /// Folds the rundown's DeclareLevel set in: a level Settings.forge already sets wins the clash. Returns this unchanged when
    /// nothing was declared; otherwise a new resolved table.
    public OrdnanceSettings WithDeclared(IReadOnlyDictionary<string, OrdnanceLevelRules> declared, List<string> errors)
    {
        // Returning the same instance keeps reference identity, which WithUsable relies on when it
        // deduplicates drop lists.
        if (declared.Count == 0)
        {
            return this;
        }
        var levels = new Dictionary<string, OrdnanceLevelRules>(_levels, StringComparer.Ordinal);
        var keys = new HashSet<string>(_declared, StringComparer.Ordinal);
        foreach (var (level, rules) in declared)
        {
            // Only levels from the file are in the table at this point, so a repeated DeclareLevel
            // key is the one case that is not reported here.
            if (levels.ContainsKey(level))
            {
                errors.Add("DeclareLevel '" + level + "' ignored: Settings.forge Levels." + level + " already sets this level; the file wins.");
                continue;
            }
            // A declared level's rules are taken as given; they are not merged onto the
            // rundown-wide scope here.
            levels[level] = rules;
            keys.Add(level);
        }
        return new OrdnanceSettings(_global, levels, keys);
    }

    /// The range and shape of one scope's numbers, whatever layer composed it.
    public static void Check(OrdnanceLevelRules rules, string where, List<string> errors)
    {
        // Unlike the JSON reader, this sees scopes composed by any layer, so the same ranges are
        // enforced a second time.
        if (rules.LoadoutSize is < 1 or > OrdnanceId.MaxLoadout)
        {
            errors.Add(where + " LoadoutSize: must be a whole number 1.." + OrdnanceId.MaxLoadout + ".");
        }
        if (rules.Allowed != null && rules.Allowed.Any(string.IsNullOrWhiteSpace))
        {
            errors.Add(where + " Allowed: must hold definition Ids only.");
        }
        CheckRange(rules.CooldownMultiplier, 0, MaxMultiplier, "CooldownMultiplier", where, errors);
        CheckRange(rules.UsesMultiplier, 0, MaxMultiplier, "UsesMultiplier", where, errors);
        CheckRange(rules.MaxThrowDistance, MinThrowDistance, MaxThrowDistanceLimit, "MaxThrowDistance", where, errors);
        AuthoredLoadouts.Check(rules.Loadouts, where, errors);
        DeveloperDrops.Check(rules.Drops, where, errors);
    }

    private static void CheckRange(double value, double min, double max, string field, string where, List<string> errors)
    {
        // Negated comparisons would let NaN through, so finiteness is tested first. Infinities
        // also fail here.
        if (!double.IsFinite(value) || value < min || value > max)
        {
            errors.Add(where + " " + field + ": must be a finite number " + min.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".." + max.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
        }
    }

    /// Every id a scope names that the pool does not hold, across all levels, each named once.
    public IEnumerable<string> UnknownAllowed(DefinitionSet set)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The rundown scope is visited first, so its unknown ids come out before any level's.
        foreach (var scope in _levels.Values.Prepend(_global))
        {
            if (scope.Allowed == null) continue;
            foreach (var id in scope.Allowed)
            {
                if (!set.TryGetById(id, out _) && seen.Add(id))
                {
                    yield return id;
                }
            }
        }
    }

    /// The resolved table passed through Usable once, reused for every identical list. Reference identity is the whole key:
    /// two scopes sharing one drop list instance are checked once.
    public OrdnanceSettings WithUsable(DefinitionSet set, Func<string, bool> supportsDirect, Func<OrdnanceDefinition, IReadOnlyDictionary<string, double>, string> checkOverrides, List<string> errors)
    {
        var checkedLists = new Dictionary<IReadOnlyList<OrdnanceLevelDrop>, IReadOnlyList<OrdnanceLevelDrop>>(ReferenceEqualityComparer.Instance);
        // This local Check shadows the static Check only inside WithUsable.
        OrdnanceLevelRules Check(OrdnanceLevelRules rules, string where)
        {
            var drops = rules.Drops;
            // An empty drop list is passed through unchecked. When the lookup misses, it sets
            // drops to null, and the next line overwrites it with the checked list.
            if (drops.Count != 0 && !checkedLists.TryGetValue(rules.Drops, out drops))
            {
                checkedLists[rules.Drops] = drops = DeveloperDrops.Usable(rules.Drops, set, supportsDirect, checkOverrides, where, errors);
            }
            // Loadouts are checked per scope on every call; only drops are shared through the
            // cache.
            return rules with { Drops = drops, Loadouts = AuthoredLoadouts.Usable(rules, set, where, errors) };
        }
        string Where(string key) => _declared.Contains(key) ? "DeclareLevel " + key : "Settings.forge Levels." + key;
        var rundown = Check(_global, "Settings.forge");
        var levels = new Dictionary<string, OrdnanceLevelRules>(StringComparer.Ordinal);
        foreach (var (level, rules) in _levels)
        {
            levels[level] = Check(rules, Where(level));
        }
        // _declared is carried over so later error labels still tell DeclareLevel levels apart
        // from file levels.
        return new OrdnanceSettings(rundown, levels, _declared);
    }

    /// Takes in every level the package sets that this one does not; a level set on both keeps this one's and is reported.
    /// Returns this unchanged when the package sets no levels.
    public OrdnanceSettings WithLevelsOf(OrdnanceSettings package, string where, List<string> errors)
    {
        if (package._levels.Count == 0)
        {
            return this;
        }
        var levels = new Dictionary<string, OrdnanceLevelRules>(_levels, StringComparer.Ordinal);
        foreach (var (level, rules) in package._levels)
        {
            // The first settings to claim a level keeps it; the package's copy is dropped and
            // reported.
            if (levels.ContainsKey(level))
            {
                errors.Add(where + " Levels." + level + ": ignored; another Settings.forge already sets this level.");
                continue;
            }
            levels[level] = rules;
        }
        // The package's rundown-wide rules and declared set are not taken; only its levels are.
        return new OrdnanceSettings(_global, levels, _declared);
    }
}
