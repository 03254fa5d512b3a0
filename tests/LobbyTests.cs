/*
 * Tests the loadout chosen in the lobby and how the host checks it. Three tests run host processes
 * with the Item drops below and read the printed HUD lines: picking into the strip, the host's
 * Settings.forge shaping or turning off the picker, and a hand-edited save being cleaned. The rest
 * call LoadoutValidator, LobbyPicks, HostRulesWire, LoadoutRow and LoadoutFile directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ForgeOrdnance.Tests;

public class LobbyTests
{
    // Ammo and Med share a code, so the picker and the host refuse the two together.
    private static readonly (string, string) Drops = ("drops.forge", """
        [ { "Id": "t.ammo", "Name": "Ammo Drop", "Category": "Supply", "Code": ["Up", "Down", "Right"], "Uses": 2, "Cooldown": 30,
            "CallInDelay": 5, "Payload": { "Type": "Item", "Items": [{ "Item": "AmmoPackWeapon", "Count": 2 }] } },
          { "Id": "t.med", "Name": "Med Drop", "Category": "Supply", "Code": ["Up", "Down", "Right"], "Uses": 1, "Cooldown": 60,
            "CallInDelay": 5, "Payload": { "Type": "Item", "Items": [{ "Item": "MediPack", "Count": 1 }] } },
          { "Id": "t.tool", "Name": "Tool Drop", "Category": "Supply", "Code": ["Left", "Left", "Up"], "Uses": 1, "Cooldown": 60,
            "CallInDelay": 5, "Payload": { "Type": "Item", "Items": [{ "Item": "ToolRefill", "Count": 1 }] } } ]
        """);

    // The first click comes before the host's rules are known (lobby.wait); the second opens the picker.
    private const string OpenPicker = "expedition A1\nlobby Loadout\nwait 1\nlobby Loadout\n";

    [Fact]
    public void PicksFillTheStripAClashIsRefusedAndTheLoadoutIsKeptAcrossRestarts()
    {
        // Both runs share this folder, so the second run finds the save and the drops.forge
        // written by the first even though it passes no content.
        string folder = HostRun.Fresh();
        // Entry 1 (Med) clashes with the already picked Ammo and is refused. Tool then takes the
        // second slot, and two of the four slots stay empty.
        string lobby = HostRun.Play(OpenPicker + "pick entry 0\npick entry 1\npick entry 2\nstrip\n", folder, Drops);
        Assert.Contains("[hud] lobby button lobby.button (lobby.wait) clicked", lobby);
        Assert.Contains("[hud] picker: picker.clash AMMO DROP", lobby);
        Assert.Contains("[hud] lobby Loadouts Local: [AMMO DROP][TOOL DROP][ ][ ]", lobby);

        string level = HostRun.Play("level A1 3\nwait 1\ncontrol Loadouts\n", folder);
        Assert.Contains("player 76561190000000001: t.ammo(uses 2) t.tool(uses 1)", level);
    }

    [Fact]
    public void TheHostsRulesShapeThePickerAndCanTurnItOff()
    {
        var settings = ("Settings.forge", """
            { "LoadoutSize": 2, "Allowed": ["t.ammo", "t.tool"], "Levels": { "B1": { "LobbyPicker": false } } }
            """);
        // The picker is opened in A1, then the expedition moves to B1, where the strip is shown
        // and the Loadout button is tried again.
        string output = HostRun.Play(OpenPicker + "expedition B1\nwait 1\nstrip\nlobby Loadout\n", Drops, settings);
        Assert.Contains("[hud] picker slots: >[picker.empty][picker.empty]", output);
        Assert.Contains("entries: [AMMO DROP / category.Supply][TOOL DROP / category.Supply]\n", output);
        Assert.Contains("[hud] picker closed", output);
        Assert.Contains("[hud] lobby Loadouts Local: (none)", output);
        Assert.Contains("[hud] lobby button Loadout is not shown", output);
    }

    [Fact]
    public void AHandEditedSaveIsCleanedAndTheHostRefusesItsClash()
    {
        string folder = HostRun.Fresh();
        // The save sits under BepInEx/save in the root passed to the host. Its slots hold Ammo,
        // Med and Ammo again.
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "save"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "save", "EvtaNix.ForgeOrdnance.json"),
            """{ "Slots": ["t.ammo", "t.med", "t.ammo"] }""");
        string output = HostRun.Play("level A1 3\nwait 1\n", folder, Drops);
        // Slots are counted from 1 here: the third, a repeat, is emptied, and the first two are
        // kept.
        Assert.Contains("slot 3 repeats 't.ammo'; it is emptied.", output);
        // The cleaned save still pairs Ammo with Med, which share a code, so the host refuses it
        // and shows a notice on the HUD.
        Assert.Contains("refused (LoadoutInvalid): 't.med' has a code that clashes with 't.ammo'.", output);
        Assert.Contains("[hud] CallIns notice: notice.refused reject.LoadoutInvalid", output);
    }

    /// <summary>
    /// Builds a Supply definition whose code is the given steps. Passing callable false makes one
    /// that cannot be called.
    /// </summary>
    private static OrdnanceDefinition Definition(string id, bool callable = true, params Direction[] code) =>
        new(id, id, "Supply", 0, "", "", code, 10, 1, 5, "Item", default, null!, "test.forge", callable: callable);

    [Fact]
    public void TheHostChecksEverySubmittedLoadout()
    {
        var up = Definition("a.up", true, Direction.Up);
        var upDown = Definition("a.updown", true, Direction.Up, Direction.Down);
        var left = Definition("a.left", true, Direction.Left);
        var hidden = Definition("a.hidden", false, Direction.Right);
        // The set holds all four definitions, but the rules allow two slots and leave a.left out
        // of Allowed.
        var set = DefinitionSet.Build(new[] { up, upDown, left, hidden }, new List<string>());
        var rules = new OrdnanceLevelRules { LoadoutSize = 2, Allowed = new[] { "a.up", "a.updown", "a.hidden" } };
        // Each case breaks one rule. The last case holds three keys, so the size message is the
        // one reported, even though a.left and a.hidden would fail too.
        var cases = new (uint[] Keys, Rejection Reason, string Detail)[]
        {
            (new[] { up.Key, 99u }, Rejection.UnknownDefinition, "call-in key 99 is not loaded."),
            (new[] { up.Key, up.Key }, Rejection.LoadoutInvalid, "'a.up' is in the loadout twice."),
            (new[] { hidden.Key }, Rejection.LoadoutInvalid, "'a.hidden' cannot be called."),
            (new[] { left.Key }, Rejection.LoadoutInvalid, "'a.left' is not allowed in this level."),
            (new[] { up.Key, upDown.Key }, Rejection.LoadoutInvalid, "'a.updown' has a code that clashes with 'a.up'."),
            (new[] { up.Key, left.Key, hidden.Key }, Rejection.LoadoutInvalid, "holds 3 call-ins; this level allows at most 2."),
        };
        foreach (var (keys, reason, detail) in cases)
        {
            LoadoutResult result = LoadoutValidator.Validate(keys, set, rules);
            // A refused loadout accepts nothing, not even its valid keys.
            Assert.Equal((reason, detail, 0), (result.Reason, result.Detail, result.Accepted.Count));
        }
        Assert.Equal(new[] { upDown }, LoadoutValidator.Validate(new[] { upDown.Key }, set, rules).Accepted);

        // The picker's check: the slot being replaced, empty slots and the entry itself never clash.
        var slots = new OrdnanceDefinition?[] { up, null, left };
        // Putting a.updown into empty slot 1 meets a.up in slot 0, and Up against Up, Down counts
        // as a clash.
        Assert.Same(up, LoadoutValidator.CodeConflict(slots, 1, upDown));
        // Replacing slot 0 takes a.up out of the check, and a.left does not clash.
        Assert.Null(LoadoutValidator.CodeConflict(slots, 0, upDown));
        Assert.Null(LoadoutValidator.CodeConflict(slots, 1, up));
    }

    [Fact]
    public void LobbyValuesAndTheSaveRefuseWhatTheyCannotRead()
    {
        var keys = new uint[OrdnanceId.MaxLoadout];
        // Two keys encode and decode back. Decode returns how many keys it wrote into the buffer.
        byte[] picks = LobbyPicks.Encode(new uint[] { 7, 0xDEADBEEF });
        Assert.Equal(2, LobbyPicks.Decode(picks, keys));
        Assert.Equal(0xDEADBEEF, keys[1]);
        foreach (byte[]? bad in new[] { null, Array.Empty<byte>(), picks[..^1], new byte[] { 9 }, new byte[] { 1, 0, 0, 0, 0, 0 } })
            Assert.Equal(-1, LobbyPicks.Decode(bad!, keys));

        var rules = new HostRulesSnapshot("A1", 42, 3, new uint[] { 5, 6 }, 1.5, 0.5, 60, true, false);
        byte[] wire = HostRulesWire.Encode(rules);
        Assert.True(HostRulesWire.TryDecode(wire, out var back));
        Assert.Equal(("A1", 42ul, 3, 1.5, 0.5, 60.0, true, false), (back.LevelKey, back.DefinitionHash,
            back.LoadoutSize, back.CooldownMultiplier, back.UsesMultiplier, back.MaxThrowDistance, back.CallMenu, back.LobbyPicker));
        Assert.Equal(new uint[] { 5, 6 }, back.AllowedKeys);
        byte[] otherVersion = (byte[])wire.Clone();
        otherVersion[0] = 2;
        byte[] sizeNine = HostRulesWire.Encode(new HostRulesSnapshot("A1", 42, 9, null, 1, 1, 60, true));
        // These are refused: a copy cut short, a copy with a byte added, a copy whose first byte
        // is set to 2, and a snapshot with LoadoutSize 9, which Encode still writes.
        foreach (byte[] bad in new[] { wire[..^1], [.. wire, 0], otherVersion, sizeNine })
            Assert.False(HostRulesWire.TryDecode(bad, out _));

        var row = LoadoutRow.From(new uint[] { 3, 4 });
        Assert.Equal(new uint[] { 3, 4 }, row.ToKeys());
        // A row whose count exceeds MaxLoadout gives no keys at all, not a shortened list.
        row.Count = OrdnanceId.MaxLoadout + 1;
        Assert.Null(row.ToKeys());

        var review = new List<string>();
        // Ten slots are cut to eight. The blank ' ' becomes null without a note, slot 4 repeats
        // 'a' and is emptied, and the empty tail is dropped, leaving a, null, b.
        Assert.Equal(new[] { "a", null, "b" }, LoadoutFile.Clean(new[] { "a", " ", "b", "a", "", "", "", "", "c", "d" }, review));
        Assert.Equal(new[] { "has 10 slots; only the first 8 are kept.", "slot 4 repeats 'a'; it is emptied." }, review);
        // A null list gives an empty result and adds 'has no slots.' to the notes.
        Assert.Empty(LoadoutFile.Clean(null!, review));
        Assert.Equal("has no slots.", review[^1]);
    }
}
