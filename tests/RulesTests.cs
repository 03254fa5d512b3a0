/*
 * Checks the readers that turn authored JSON into definitions, level rules, loadouts and drops,
 * calling them directly with small inputs. Definition tests parse through a PayloadRegistry
 * holding only Box. Loadout and drop tests check against Set, four definitions built the same way.
 * Each bad-input case asserts how the message begins, naming the file or level, the entry and the
 * field, and checks that the rest of the input still loads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ForgeCore;
using Xunit;

namespace ForgeOrdnance.Tests;

/// <summary>The readers and checks of what level authors write: definitions, Settings.forge, loadouts and drops.</summary>
public class RulesTests
{
    // A payload type that reads a Size 0..10 and gives nothing back when asked to.
    private sealed class Box : IOrdnancePayloadParser
    {
        /// <summary>
        /// Returns null when a Nothing field is present, so the parser's no-parameters message can
        /// be reached. Otherwise Size becomes the parameters, for example 2.0 for Size 2 further
        /// down.
        /// </summary>
        public object Parse(JsonElement payload) =>
            payload.TryGetProperty("Nothing", out _) ? null! : StrictJson.Number(payload, "", "Size", 1, 0, 10);
    }

    private static readonly PayloadRegistry Payloads = Registry();
    /// <summary>
    /// Each category id maps to a function that returns the id itself.
    /// </summary>
    private static readonly CategoryRegistry Categories = new(id => () => id);

    private static PayloadRegistry Registry()
    {
        PayloadRegistry registry = new();
        registry.Register("test.Box", new Box());
        return registry;
    }

    /// <summary>
    /// Every parse uses the file name f.forge, which is how each expected message begins.
    /// </summary>
    private static ParseResult Parse(string json) => DefinitionParser.ParseFile("f.forge", json, Payloads, Categories);

    /// <summary>
    /// A minimal valid entry: no Name, Uses, Icon or Stats, a Supply category and a bare test.Box
    /// payload. Without Uses, it comes out Unlimited.
    /// </summary>
    private static string Def(string id, string code) => "{\"Id\":\"" + id + "\",\"Category\":\"Supply\",\"Code\":[" + code +
        "],\"Cooldown\":1,\"CallInDelay\":1,\"Payload\":{\"Type\":\"test.Box\"}}";

    /// <summary>
    /// t.b's code begins with t.a's single Up, so the two clash in later tests, while t.c and t.d
    /// stand alone.
    /// </summary>
    private static readonly DefinitionSet Set = DefinitionSet.Build(
        Parse("[" + Def("t.a", "\"Up\"") + "," + Def("t.b", "\"Up\",\"Down\"") + "," + Def("t.c", "\"Left\"") + "," +
              Def("t.d", "\"Right\"") + "]").Definitions, new List<string>());

    [Theory]
    [InlineData("Colour", "1", "Colour: unknown field.")]
    [InlineData("Id", "\"t. good\"", "Id: must not contain spaces.")]
    [InlineData("Id", "\"good\"", "Id: 'good' must start with the author's namespace")]
    [InlineData("Callable", "false", "Category: must not be given when Callable is false")]
    [InlineData("Category", "\"Food\"", "Category: 'Food' is not one of Supply, Defensive, Weapon, Offensive.")]
    [InlineData("Icon", "\"art/a.png\"", "Icon: must be the file name of a .png next to this definition file, without folders.")]
    [InlineData("BeamColour", "\"#FFF\"", "BeamColour: '#FFF' must be a colour written #RRGGBB")]
    [InlineData("Payload", null, "Payload: is required and must be an object.")]
    [InlineData("Payload", "{\"Type\":\"Nope\"}", "Payload.Type: 'Nope' is not a registered payload type (known: test.Box).")]
    [InlineData("Payload", "{\"Type\":\"test.Box\",\"Size\":\"big\"}", "Payload.Size: ")]
    [InlineData("Payload", "{\"Type\":\"test.Box\",\"Nothing\":1}", "Payload: the 'test.Box' parser returned no parameters.")]
    [InlineData("Code", null, "Code: is required.")]
    [InlineData("Code", "[\"Up\",\"up\"]", "Code: step 1 must be exactly Up, Down, Left or Right.")]
    [InlineData("Code", "[\"Up\",\"Up\",\"Up\",\"Up\",\"Up\",\"Up\",\"Up\",\"Up\",\"Up\"]", "Code: needs 1..8 steps, has 9.")]
    [InlineData("Cooldown", "3601", "Cooldown: ")]
    [InlineData("Uses", "0", "Uses: ")]
    [InlineData("CallInDelay", null, "CallInDelay: ")]
    [InlineData("Stats", "[{\"Name\":\"Power\",\"Value\":6}]", "Stats[0].Value: ")]
    [InlineData("Stats", "[{\"Name\":\"Power\",\"Value\":1,\"Colour\":1}]", "Stats[0].Colour: unknown field.")]
    [InlineData("Stats", "[{\"Name\":\"a\",\"Value\":1},{\"Name\":\"a\",\"Value\":1},{\"Name\":\"a\",\"Value\":1}," +
                         "{\"Name\":\"a\",\"Value\":1},{\"Name\":\"a\",\"Value\":1},{\"Name\":\"a\",\"Value\":1}," +
                         "{\"Name\":\"a\",\"Value\":1}]", "Stats: has more than 6 rows.")]
    public void ABrokenEntryIsRefusedNamingFileEntryAndField(string field, string? value, string error)
    {
        // Starts from a valid t.bad entry and either removes the field (null value) or sets it to
        // the parsed value.
        JsonObject entry = JsonNode.Parse(Def("t.bad", "\"Up\""))!.AsObject();
        if (value == null) entry.Remove(field);
        else entry[field] = JsonNode.Parse(value);
        // t.next follows, so the test shows that one bad entry leaves the next one loaded.
        ParseResult result = Parse("[" + entry.ToJsonString() + "," + Def("t.next", "\"Down\"") + "]");
        // Exactly one error must appear, at index [0]. Only its start is compared, because several
        // messages go on past the asserted text.
        Assert.StartsWith("f.forge [0] " + error, Assert.Single(result.Errors));
        Assert.Equal("t.next", Assert.Single(result.Definitions).Id);
    }

    [Fact]
    public void AGoodEntryKeepsBothColoursAndFileFaultsAndDuplicatesAreNamed()
    {
        // Three entries: t.a with its own BeamColour, a non-callable t.placed with no Category,
        // Code or Cooldown, and the bare number 5.
        ParseResult parsed = Parse("[" + Def("t.a", "\"Up\"").Replace("\"Cooldown\"", "\"BeamColour\":\"#FF8800\",\"Cooldown\"") +
                                   ",{\"Id\":\"t.placed\",\"Callable\":false,\"Payload\":{\"Type\":\"test.Box\",\"Size\":2}}, 5]");
        // Only the 5 is refused, at index [2], with (entry) in place of a field name.
        Assert.Equal("f.forge [2] (entry): must be an object.", Assert.Single(parsed.Errors));
        OrdnanceDefinition shown = parsed.Definitions[0], placed = parsed.Definitions[1];
        // t.a keeps both the category's beam colour and its own #FF8800, and because it has no
        // Uses it is Unlimited.
        Assert.Equal((0x3FA9FFu, (uint?)0xFF8800u, true), (shown.CategoryBeamRgb, shown.BeamColour, shown.Unlimited));
        // A non-callable entry has no code steps and takes Box's Size 2 as its parameters.
        Assert.Equal((false, 0, (object)2.0), (placed.Callable, placed.Code.Count, placed.Parameters));
        // A top-level object and broken JSON are reported against the file alone, with no entry
        // index.
        Assert.Equal("f.forge: the file must be a JSON array of definitions.", Assert.Single(Parse("{}").Errors));
        Assert.StartsWith("f.forge: invalid JSON: ", Assert.Single(Parse("[").Errors));
        List<string> errors = [];
        // Six definitions go in, with t.a twice. The repeat is skipped, leaving five and producing
        // one error.
        DefinitionSet set = DefinitionSet.Build(parsed.Definitions.Concat(Set.Definitions), errors);
        Assert.Equal(5, set.Definitions.Count);
        Assert.Equal("f.forge: Id 't.a' is already defined in f.forge; this entry is skipped.", Assert.Single(errors));
    }

    [Fact]
    public void LevelBlocksInheritTheRundownRulesAndAPackLendsOnlyNewLevels()
    {
        List<string> errors = [];
        // The text carries a // comment and a trailing comma, and Parse accepts both.
        OrdnanceSettings settings = OrdnanceSettings.Parse("""
            { "CooldownMultiplier": 0.5, "MaxThrowDistance": 40, "Allowed": ["t.a"], // a comment
              "Levels": { "L1": { "LoadoutSize": 2, "Allowed": null, "MaxThrowDistance": 20 },
                          "L2": { "CallMenu": false }, "L3": { "CallMenu": false, "LobbyPicker": true } }, }
            """, errors);
        // With levelsOnly, only Levels is read, so the pack's UsesMultiplier is noted and dropped.
        OrdnanceSettings pack = OrdnanceSettings.Parse(
            """{ "UsesMultiplier": 3, "Levels": { "L1": {}, "P1": { "LoadoutSize": 6 } } }""", errors, levelsOnly: true);
        // The pack's L1 is dropped because the main settings already set it, while P1 is new and
        // is added.
        settings = settings.WithLevelsOf(pack, "pack", errors);
        Assert.Equal(new[]
        {
            "Settings.forge UsesMultiplier: ignored; a rundown package's Settings.forge sets its own levels only (Levels).",
            "pack Levels.L1: ignored; another Settings.forge already sets this level.",
        }, errors);
        OrdnanceLevelRules l1 = settings.For("L1"), l2 = settings.For("L2"), rundown = settings.For(null);
        // L1 overrides LoadoutSize and MaxThrowDistance and inherits CooldownMultiplier 0.5. Its
        // null Allowed opens every Id, so t.b passes, even though the rundown allows only t.a.
        Assert.Equal((2, 0.5, 20.0, true), (l1.LoadoutSize, l1.CooldownMultiplier, l1.MaxThrowDistance, l1.IsAllowed("t.b")));
        // L2 sets only CallMenu false, yet it reads LobbyPicker false. L3, which sets LobbyPicker
        // true explicitly, keeps true.
        Assert.Equal((false, false, 40.0, false), (l2.CallMenu, l2.LobbyPicker, l2.MaxThrowDistance, l2.IsAllowed("t.b")));
        Assert.True(settings.For("L3").LobbyPicker);
        Assert.Equal(6, settings.For("P1").LoadoutSize);
        // Fields the rundown does not set keep their defaults, such as LoadoutSize 4.
        Assert.Equal((4, 0.5, true), (rundown.LoadoutSize, rundown.CooldownMultiplier, rundown.IsAllowed("t.a")));
        // A level with no block of its own gets the very same rundown rules object.
        Assert.Same(rundown, settings.For("Z9"));
    }

    [Theory]
    [InlineData("[1]", "Settings.forge: must be a JSON object.")]
    [InlineData("{", "Settings.forge: invalid JSON: ")]
    [InlineData("{\"Speed\":1}", "Settings.forge Speed: unknown field.")]
    [InlineData("{\"LoadoutSize\":9}", "Settings.forge LoadoutSize: ")]
    [InlineData("{\"MaxThrowDistance\":2}", "Settings.forge MaxThrowDistance: ")]
    [InlineData("{\"CooldownMultiplier\":11}", "Settings.forge CooldownMultiplier: ")]
    [InlineData("{\"CallMenu\":\"yes\"}", "Settings.forge CallMenu: must be true or false.")]
    [InlineData("{\"Allowed\":[1]}", "Settings.forge Allowed: must be an array of definition Ids, or null for all.")]
    [InlineData("{\"Levels\":[]}", "Settings.forge Levels: must be an object keyed by level.")]
    [InlineData("{\"Levels\":{\"L1\":3}}", "Settings.forge Levels.L1: must be an object.")]
    [InlineData("{\"Levels\":{\"L1\":{\"Levels\":{},\"LobbyPicker\":1}}}", "Settings.forge Levels.L1 Levels: unknown field.")]
    public void ABadSettingIsNamedAndTheInheritedValueStays(string json, string error)
    {
        List<string> errors = [];
        OrdnanceSettings settings = OrdnanceSettings.Parse(json, errors);
        Assert.StartsWith(error, errors[0]);
        // When a settings object comes back, L1's rules equal fresh defaults, so the bad value had
        // no effect.
        if (settings != null) Assert.Equal(new OrdnanceLevelRules(), settings.For("L1"));
    }

    /// <summary>
    /// Keys may only be "0" to "3" or "All", matched case-sensitively. Each list holds at most
    /// eight non-blank Ids.
    /// </summary>
    [Theory]
    [InlineData("[]", "L Loadouts: must be an object keyed by player slot (\"0\"..\"3\") or \"All\".")]
    [InlineData("{\"4\":[]}", "L Loadouts.4: unknown key; use \"All\" or a player slot \"0\"..\"3\".")]
    [InlineData("{\"all\":[]}", "L Loadouts.all: unknown key")]
    [InlineData("{\"0\":\"t.a\"}", "L Loadouts.0: must be an array of call-in Ids.")]
    [InlineData("{\"0\":[\" \"]}", "L Loadouts.0: must be an array of call-in Ids.")]
    [InlineData("{\"0\":[\"a\",\"a\",\"a\",\"a\",\"a\",\"a\",\"a\",\"a\",\"a\"]}", "L Loadouts.0: at most 8 call-ins.")]
    public void ABadLoadoutIsNamedAndLeftOut(string json, string error)
    {
        List<string> errors = [];
        using JsonDocument document = JsonDocument.Parse(json);
        // A bad Loadouts block yields no loadouts at all and exactly one error.
        Assert.Empty(AuthoredLoadouts.Parse(document.RootElement, "L", errors));
        Assert.StartsWith(error, Assert.Single(errors));
    }

    [Fact]
    public void ASlotsOwnLoadoutReplacesAllAndOnlyWhatChecksOutIsHandedOut()
    {
        var loadouts = new Dictionary<string, IReadOnlyList<string>>
            { ["All"] = ["t.a"], ["1"] = ["t.a", "t.b", "t.gone", "t.c", "t.d"] };
        // Slot 2 has no list of its own, so it gets All. Slot 1's own list replaces All rather
        // than adding to it.
        Assert.Equal(new[] { "t.a" }, AuthoredLoadouts.For(loadouts, 2));
        Assert.Equal(5, AuthoredLoadouts.For(loadouts, 1)!.Count);
        // Without All, a slot that has no list gets null.
        Assert.Null(AuthoredLoadouts.For(new Dictionary<string, IReadOnlyList<string>> { ["0"] = ["t.a"] }, 1));
        var rules = new OrdnanceLevelRules { LobbyPicker = false, LoadoutSize = 2, Loadouts = loadouts };
        List<string> errors = [];
        // Slot 1's list is walked in order: t.a is kept, t.b clashes with it, t.gone is not
        // loaded, t.c is kept and fills the two slots, and t.d at index 4 is over the limit.
        Assert.Equal(new[] { "t.a", "t.c" }, AuthoredLoadouts.Usable(rules, Set, "L", errors)["1"]);
        // The over-limit message counts the kept entries plus the refused one, hence 3.
        Assert.Equal(new[]
        {
            "L Loadouts.1[1]: 't.b' has a code that clashes with 't.a'. Left out.",
            "L Loadouts.1[2]: 't.gone' is not a loaded call-in; left out.",
            "L Loadouts.1[4]: holds 3 call-ins; this level allows at most 2. Left out.",
        }, errors);
        List<string> warned = [];
        // LobbyPicker true makes the authored loadouts ignored, and CallMenu false leaves them
        // without effect. Each case adds its own warning to the list.
        AuthoredLoadouts.Usable(rules with { LobbyPicker = true }, Set, "L", warned);
        AuthoredLoadouts.Usable(rules with { CallMenu = false }, Set, "L", warned);
        Assert.StartsWith("L Loadouts: ignored while LobbyPicker is true", warned[0]);
        Assert.Contains("L Loadouts: have no effect while CallMenu is false (no call list, no calls).", warned);
    }

    /// <summary>
    /// Area is left unclosed, so a case can close it with } or add Position or Offset first.
    /// </summary>
    private const string Area = "\"Where\":{\"DimensionIndex\":0,\"Layer\":0,\"LocalIndex\":0,\"Area\":1";

    [Theory]
    [InlineData("3", "L Drops[0]: must be an object.")]
    [InlineData("\"When\":\"Event\"", "L Drops[0] Name: ")]
    [InlineData("\"When\":\"Event\",\"Speed\":1", "L Drops[0] Speed: unknown field.")]
    [InlineData("\"When\":\"Later\"," + Area + "}", "L Drops[0] When: must be \"LevelStart\" or \"Event\".")]
    [InlineData("\"When\":\"Event\",\"Arrival\":\"Fly\"", "L Drops[0] Arrival: must be \"Drop\" or \"Direct\".")]
    [InlineData("\"When\":\"Event\",\"Delay\":0", "L Drops[0] Delay: an event drop waits for its event's own Delay; remove this field.")]
    [InlineData("\"When\":\"LevelStart\",\"Delay\":4000," + Area + "}", "L Drops[0] Delay: ")]
    [InlineData("\"When\":\"LevelStart\"", "L Drops[0] Where: a level-start drop needs a place.")]
    [InlineData("\"When\":\"LevelStart\"," + Area + ",\"Position\":{\"x\":1,\"y\":2,\"z\":3}}", "L Drops[0] Where: give either Position")]
    [InlineData("\"When\":\"Event\",\"Where\":{\"DimensionIndex\":0,\"Layer\":3,\"LocalIndex\":0,\"Area\":1}", "L Drops[0] Where Layer: ")]
    [InlineData("\"When\":\"Event\",\"Where\":{\"DimensionIndex\":0,\"Layer\":0,\"LocalIndex\":0,\"Position\":{\"x\":1,\"y\":2,\"z\":3},\"Offset\":{}}",
        "L Drops[0] Where Offset: only goes with Area.")]
    [InlineData("\"When\":\"Event\",\"Yaw\":400", "L Drops[0] Yaw: ")]
    [InlineData("\"When\":\"Event\",\"Overrides\":{\"Size\":\"x\"}", "L Drops[0] Overrides.Size: must be a finite number.")]
    public void ABadDropIsNamedAndLeftOut(string fields, string error)
    {
        List<string> errors = [];
        // Wraps the fields with Ordnance t.a and, unless the case concerns Name, the name d. Case
        // 3 stands alone to test a non-object entry.
        string entry = fields == "3" ? fields
            : "{" + (fields.Contains("Name") || error.Contains("Name") ? "" : "\"Name\":\"d\",") + "\"Ordnance\":\"t.a\"," + fields + "}";
        using JsonDocument document = JsonDocument.Parse("[" + entry + "]");
        // A list whose only drop is bad parses to nothing, and the first error must begin with the
        // expected text.
        Assert.Empty(DeveloperDrops.Parse(document.RootElement, "L", errors));
        Assert.StartsWith(error, errors[0]);
    }

    [Fact]
    public void RepeatedAndUnusableDropsAreSkippedWithTheirReason()
    {
        // Builds an Event drop, so no place is needed, and only Name, Ordnance and any extra
        // fields vary.
        static string Drop(string name, string id, string more = "") =>
            "{\"Name\":\"" + name + "\",\"Ordnance\":\"" + id + "\",\"When\":\"Event\"" + more + "}";
        List<string> errors = [];
        using JsonDocument notArray = JsonDocument.Parse("{}"), list = JsonDocument.Parse("[" + Drop("d", "t.a") + "," +
            Drop("d", "t.b") + "," + Drop("gone", "t.x") + "," + Drop("direct", "t.a", ",\"Arrival\":\"Direct\"") + "," +
            Drop("over", "t.a", ",\"Overrides\":{\"Size\":99}") + "," + Drop("ok", "t.b") + "]");
        // A non-array is refused with no drops, and its error stays first in the shared list.
        Assert.Empty(DeveloperDrops.Parse(notArray.RootElement, "L", errors));
        // The type check refuses every payload type for Direct, and the override check refuses any
        // Size above 10. Only d and ok get through.
        IReadOnlyList<OrdnanceLevelDrop> usable = DeveloperDrops.Usable(DeveloperDrops.Parse(list.RootElement, "L", errors),
            Set, type => false, (definition, values) => values["Size"] > 10 ? "Size: must be a whole number 0..10" : null, "L", errors);
        Assert.Equal(new[] { "d", "ok" }, usable.Select(drop => drop.Name));
        // Parse-stage errors name a drop by index, like the repeated d at [1]. Later checks name
        // it by Name and end with 'this drop is skipped'.
        Assert.Equal(new[]
        {
            "L Drops: must be an array of drops.",
            "L Drops[1] Name: 'd' is used by another drop of this list.",
            "L drop 'gone' Ordnance: 't.x' is not a loaded call-in; this drop is skipped.",
            "L drop 'direct' Arrival: 't.a' (payload test.Box) cannot arrive Direct; this drop is skipped.",
            "L drop 'over' Overrides.Size: must be a whole number 0..10; this drop is skipped.",
        }, errors);
    }

    /// <summary>
    /// Delay 20 with duration 12 fires and waits 8 (20 - 12), while delay 10 under duration 12 does
    /// not fire. Trigger 2 against 1 fires only with ignoreTrigger, then waits 5. Type 75001 does
    /// not fire even with ignoreTrigger.
    /// </summary>
    [Theory]
    [InlineData(75000, 1, 1, false, 20f, 12f, true, 8f)]
    [InlineData(75000, 1, 1, false, 10f, 12f, false, 0f)]
    [InlineData(75000, 1, 2, false, 5f, 0f, false, 0f)]
    [InlineData(75000, 1, 2, true, 5f, 0f, true, 5f)]
    [InlineData(75001, 1, 1, true, 5f, 0f, false, 0f)]
    public void AnEventDropFiresOnItsTypeAndTriggerWhileItsDelayIsAhead(int type, int eventTrigger, int trigger,
        bool ignoreTrigger, float delay, float duration, bool fires, float wait)
    {
        Assert.Equal(fires, DeveloperDrops.Fires(type, eventTrigger, trigger, ignoreTrigger, delay, duration, out float waits));
        // A drop that does not fire reports a wait of 0.
        Assert.Equal(wait, waits);
    }
}
