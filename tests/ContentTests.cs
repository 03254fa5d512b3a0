/*
 * Plays authored content through the host, each test writing its files into the run folder and
 * reading the printed log: definitions with icons, language texts and a broken entry,
 * Settings.forge merged per level across a pack, authored loadouts with level drops, and rebound
 * keys.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ForgeOrdnance.Tests;

/// <summary>What level authors write (definitions, Settings.forge, loadouts, drops) and the player's key bindings,
/// played through the host.</summary>
public class ContentTests
{
    /// <summary>
    /// Builds one definition as JSON with 2 uses, a 30 s cooldown, a 5 s delay and one item; more
    /// is spliced in before Payload, so it must end with a comma and space.
    /// </summary>
    private static string Entry(string id, string name, string code, string item, string more = "") =>
        "{ \"Id\": \"" + id + "\", \"Name\": \"" + name + "\", \"Category\": \"Supply\", \"Code\": [" + code + "], " +
        "\"Uses\": 2, \"Cooldown\": 30, \"CallInDelay\": 5, " + more +
        "\"Payload\": { \"Type\": \"Item\", \"Items\": [{ \"Item\": \"" + item + "\", \"Count\": 1 }] } }";

    private static readonly (string, string) TwoCallIns = ("a.forge", "[" +
        Entry("test.ammo", "Ammo", "\"Up\",\"Down\",\"Right\"", "AmmoPackWeapon") + "," +
        Entry("test.med", "Med", "\"Left\",\"Left\"", "MediPack") + "]");

    /// <summary>
    /// Splitting into lines makes Assert.Contains on the array require a whole exact line rather
    /// than a substring.
    /// </summary>
    private static string[] Lines(string output) => output.Split('\n');

    [Fact]
    public void DefinitionsLoadWithIconsAndTextsAndABrokenEntryIsNamed()
    {
        string folder = HostRun.Fresh();
        Directory.CreateDirectory(Path.Combine(folder, "content", "ForgeOrdnance", "lang"));
        // test.bad's second step is not a direction, so its entry is named by index; test.lost's
        // icon file is never written and is reported; the language file renames test.ammo, which
        // the picker prints upper-cased as its only entry.
        string output = HostRun.Play("control List\nlobby Loadout\n", folder,
            ("a.forge", "[" + Entry("test.ammo", "Ammo", "\"Up\"", "AmmoPackWeapon", "\"Icon\": \"ammo.png\", ") + "," +
                        Entry("test.bad", "Bad", "\"Up\",\"Sideways\"", "MediPack") + "," +
                        Entry("test.lost", "Lost", "\"Left\"", "MediPack", "\"Icon\": \"gone.png\", ") + "]"),
            ("ammo.png", "png"), ("lang/English.json", "{ \"test.ammo.Name\": \"Ammo Crate\" }"));
        Assert.Contains("a.forge [1] Code: step 1 must be exactly Up, Down, Left or Right.", output);
        Assert.Contains("a.forge: 'test.lost' Icon: gone.png is not in ", output);
        Assert.Contains("[control] test.ammo payload=Item name=Ammo Crate", Lines(output));
        Assert.Contains("[hud] picker tabs: <picker.all> category.Supply entries: [icon ammo AMMO CRATE / category.Supply]",
            Lines(output));
    }

    [Fact]
    public void SettingsApplyPerLevelAndAPackLendsOnlyItsLevels()
    {
        string folder = HostRun.Fresh();
        string pack = Path.Combine(folder, "BepInEx", "plugins", "Pack", "ForgeOrdnance");
        Directory.CreateDirectory(pack);
        // The pack's LoadoutSize is rundown-wide and ignored, its D1 block applies, and its B1
        // block loses to the main Settings.forge, which also sets B1.
        File.WriteAllText(Path.Combine(pack, "Settings.forge"),
            "{ \"LoadoutSize\": 1, \"Levels\": { \"D1\": { \"LoadoutSize\": 5 }, \"B1\": { \"LoadoutSize\": 7 } } }");
        // The main file halves the 30 s cooldown to 15, doubles 2 uses to 4 and allows only
        // test.ammo in two slots; B1 lifts that list with Allowed null and takes 3 slots, D1 takes
        // the pack's 5, and C1 turns the call menu off.
        string output = HostRun.Play(
            "lobby Loadout\npick info 0\nlobby Loadout\nexpedition B1\nlobby Loadout\nlobby Loadout\n" +
            "expedition D1\nlobby Loadout\nlobby Loadout\nexpedition C1\nlobby Loadout\nlevel C1\npress Mouse3\n", folder,
            TwoCallIns, ("Settings.forge", "{ \"LoadoutSize\": 2, \"CooldownMultiplier\": 0.5, \"UsesMultiplier\": 2, " +
                "\"Allowed\": [\"test.ammo\"], \"Levels\": { \"B1\": { \"LoadoutSize\": 3, \"Allowed\": null }, " +
                "\"C1\": { \"CallMenu\": false } } }"));
        string[] lines = Lines(output);
        Assert.Contains("Settings.forge LoadoutSize: ignored; a rundown package's Settings.forge sets its own levels only", output);
        Assert.Contains("Settings.forge Levels.B1: ignored; another Settings.forge already sets this level.", output);
        // Rundown-wide: two slots, only the allowed call-in, halved cooldown and doubled uses.
        Assert.Contains("[hud] picker slots: >[picker.empty][picker.empty]", lines);
        Assert.Contains("[hud] picker tabs: <picker.all> category.Supply entries: [AMMO / category.Supply]", lines);
        Assert.Contains("picker.cooldown 15picker.unit.seconds (100%), picker.uses 4 (100%)", output);
        // B1's own block, D1's from the pack, C1 with CallMenu off (and so the picker too).
        Assert.Contains("[hud] picker tabs: <picker.all> category.Supply entries: [AMMO / category.Supply][MED / category.Supply]", lines);
        Assert.Contains("[hud] picker slots: >[picker.empty][picker.empty][picker.empty]", lines);
        Assert.Contains("[hud] picker slots: >[picker.empty][picker.empty][picker.empty][picker.empty][picker.empty]", lines);
        Assert.Contains("[hud] lobby button Loadout is not shown", lines);
        // After entering C1 the summon press must print nothing from the call-in list.
        Assert.DoesNotContain("CallIns", output.Substring(output.IndexOf("> level C1")));
    }

    [Fact]
    public void AuthoredLoadoutsAndLevelDropsArrive()
    {
        // Every drop shares these location fields and adds either an area or a position.
        const string where = "\"DimensionIndex\": 0, \"Layer\": 0, \"LocalIndex\": 0";
        // Player 0's list keeps its order, test.med then test.ammo, and test.gone is left out with
        // its path. "no arrivals" is printed once, at the check after one second, before the
        // delayed start drop lands; far names area 9 of a level with three and is not placed; boom
        // arrives directly at (3, 0, 4) when the warden event names it, while nothere matches no
        // event drop.
        string output = HostRun.Play(
            "level A1 3\nwait 1\ncontrol Loadouts\ncontrol Arrivals\nwait 12\ncontrol Arrivals\n" +
            "warden 75000 boom\nwait 8\nwarden 75000 nothere\ncontrol Arrivals\n",
            TwoCallIns, ("Settings.forge", "{ \"Levels\": { \"A1\": { \"LobbyPicker\": false, " +
                "\"Loadouts\": { \"All\": [\"test.ammo\"], \"0\": [\"test.med\", \"test.ammo\", \"test.gone\"] }, \"Drops\": [" +
                "{ \"Name\": \"start\", \"Ordnance\": \"test.ammo\", \"When\": \"LevelStart\", \"Delay\": 2, \"Where\": { " + where + ", \"Area\": 1 } }," +
                "{ \"Name\": \"far\", \"Ordnance\": \"test.ammo\", \"When\": \"LevelStart\", \"Where\": { " + where + ", \"Area\": 9 } }," +
                "{ \"Name\": \"boom\", \"Ordnance\": \"test.med\", \"When\": \"Event\", \"Arrival\": \"Direct\", " +
                "\"Where\": { " + where + ", \"Position\": { \"x\": 3, \"y\": 0, \"z\": 4 } } } ] } } }"));
        Assert.Contains("Settings.forge Levels.A1 Loadouts.0[2]: 'test.gone' is not a loaded call-in; left out.", output);
        Assert.Contains(": test.med(uses 2) test.ammo(uses 2)", output);
        Assert.Contains("Developer drop 'far' (test.ammo, level start) not placed at ", output);
        Assert.Contains("has 3 area(s); Area 9 does not exist.", output);
        Assert.Equal(1, Regex.Matches(output, "no arrivals").Count);
        Assert.Matches(@"\[control\] test\.ammo call \d+ Drop at ", output);
        Assert.Matches(@"test\.med call \d+ Direct at \(3, 0, 4\)", output);
        Assert.Contains("names drop 'nothere' in WorldEventObjectFilter, but level 'A1' has no event drop of that name", output);
    }

    [Fact]
    public void ReboundKeysSummonAndTypeTheCode()
    {
        // After rebinding, Mouse3 no longer opens the menu while F does and shows in the hint, and
        // the left steps complete test.med's code Left, Left with a single key-left sound beside
        // the completion sound.
        string output = HostRun.Play(
            "level A1 3\nwait 1\nbind Summon F\nbind CodeLeft J\npress Mouse3\nrelease Mouse3\n" +
            "press F\ntap J\ntap LeftArrow\ntap J\n", TwoCallIns,
            ("Settings.forge", "{ \"LobbyPicker\": false, \"Loadouts\": { \"All\": [\"test.med\"] } }"));
        string typed = output.Substring(output.IndexOf("> press F"));
        Assert.DoesNotContain("ui.call_open", output.Substring(0, output.IndexOf("> press F")));
        Assert.Contains("[sound] ui.call_open (own)", typed);
        Assert.Contains("hint: hud.release [F] hud.cancel", typed);
        Assert.Single(Lines(typed), l => l.Contains("ui.key_left"));
        Assert.Contains("[sound] ui.code_complete (own)", typed);
        Assert.Contains("[hold F] hud.putAway", typed);
    }
}
