/*
 * Plays scripted input through the host against the bundled example content and checks the printed
 * log, then tests the parts underneath directly: the code matcher, the throw validator with a slot
 * book, and the strict item-list parser. A host run takes input lines and optional extra files and
 * returns everything the game printed, so each assertion looks for one exact piece of that log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ForgeCore;
using Xunit;

namespace ForgeOrdnance.Tests;

public class CallInTests
{
    /// <summary>
    /// The taps type Up, Down, Right, the code the example's Ammo Drop shows as ↑↓→; Code wraps
    /// them in holding the summon key, and Picked picks lobby entry 0 before the level so the
    /// loadout is not empty.
    /// </summary>
    private const string Arrows = "tap UpArrow\ntap DownArrow\ntap RightArrow\n";
    private const string Code = "press Mouse3\n" + Arrows + "release Mouse3\n";
    private const string Picked = "lobby Loadout\npick entry 0\nlevel A1 3\n";

    [Fact]
    public void TheReadmeExampleThrowsTheBallAndThePayloadArrives()
    {
        string script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Example", "call-in.txt"));
        string output = HostRun.Play(script, HostRun.Example);
        Assert.Contains("[hud] wields Glow Stick (Consumable)", output);
        Assert.Contains("[hud] marker Ammo Drop at (0.00, 0.00, 9.90): 5 s", output);
        Assert.Contains("[fx] model Ordnance:drop-pod appears at (0, 40.25, 9.9)", output);
        Assert.Contains("[control] example.ammo call 1 Drop at (0, 0, 9.9)", output);
        Assert.DoesNotContain("summoning ball", output);
    }

    [Fact]
    public void AWrongCodeAnEmptyLoadoutAndAThrowTooFarAreRefused()
    {
        // With no lobby pick the loadout is empty, so opening the menu is refused with a notice
        // pointing at the lobby button.
        string empty = HostRun.Play("level A1 3\npress Mouse3\n", HostRun.Example);
        Assert.Contains("[hud] CallIns notice: notice.emptyLoadout lobby.button", empty);

        // The leading Left matches no code and is refused, the arrows after it complete Ammo Drop,
        // and the throw then goes past the 5 allowed by the extra Settings.forge, so it is refused
        // as TooFar and nothing arrives.
        string output = HostRun.Play(Picked + "press Mouse3\ntap LeftArrow\n" + Arrows + "release Mouse3\ntap Mouse0\nwait 8\ncontrol Arrivals\ncontrol Loadouts\n",
            HostRun.Example, ("Settings.forge", "{ \"MaxThrowDistance\": 5 }"));
        Assert.Contains("[hud] CallIns notice: notice.noMatch", output);
        Assert.Contains("[hud] CallIns notice: notice.refused reject.TooFar", output);
        Assert.Contains("[control] no arrivals", output);
        Assert.Contains("example.ammo(uses 2)", output); // the use is not spent

        // A call put away takes the ball out of the hand and leaves no spare one on the floor.
        string putAway = HostRun.Play(Picked + Code + "hold Mouse3 1.5\n", HostRun.Example);
        // Holding the summon key for 1.5 s is the put-away gesture the HUD hint names.
        Assert.Contains("[sound] ui.call_cancel (own)", putAway);
        Assert.DoesNotContain("spawned", putAway);
    }

    [Fact]
    public void TheHudListShowsUsesCooldownsAndNotices()
    {
        // The first throw spends one of the two uses, so the second code is entered during the
        // cooldown and refused; LevelEnded then hides the list as the last thing printed.
        string output = HostRun.Play(Picked + "wait 1\n" + Code + "tap Mouse0\nwait 3\n" + Code + "event LevelEnded\nwait 1\n",
            HostRun.Example);
        Assert.Contains("[hud] CallIns [hud.title] Menu: Ammo Drop ↑↓→ x2\n", output);
        Assert.Contains("Entering: Ammo Drop ↑↓→ x2 typed ↑↓ hint: hud.release [Mouse3] hud.cancel", output);
        Assert.Contains("Holding: hud.ready Ammo Drop - hud.throw typed ↑↓→ hint: [Mouse0] hud.throwWord [hold Mouse3] hud.putAway", output);
        Assert.Contains("Menu: Ammo Drop ↑↓→ x1 cooldown 30s", output);
        Assert.Contains("[hud] CallIns notice: notice.callInRefused Ammo Drop reject.Cooldown", output);
        Assert.EndsWith("[hud] CallIns hidden", output.TrimEnd());
    }

    [Fact]
    public void AnItemDropPodHoldsItsPickupsUntilItOpensAndDirectLeavesThemAtOnce()
    {
        // Splitting on the echoed "> tap E" gives three parts: before the first tap the pickup
        // already exists inside the pod, the first tap is refused while the pod opens, and the
        // second takes the pack.
        string pod = HostRun.Play("level A1 3\ncontrol PlaceAhead example.ammo 2\nwait 2.5\ntap E\nwait 2.5\ntap E\n", HostRun.Example);
        string held = pod.Split("> tap E")[1], opened = pod.Split("> tap E")[2];
        Assert.Contains("[world] Ammo Pack spawned at (0, 0, 1.96) (Pickup)", pod.Split("> tap E")[0]);
        Assert.Contains("[hud] can't pick that up now", held);
        Assert.Contains("[sound] drop.open", held);
        Assert.Contains("[hud] Ammo Pack in ResourcePack (100)", opened);

        string direct = HostRun.Play("level A1 3\ncontrol PlaceAhead example.ammo 2 direct\nwait 3\ntap E\ncontrol Arrivals\n", HostRun.Example);
        Assert.DoesNotContain("drop-pod", direct);
        Assert.Contains("[hud] Ammo Pack in ResourcePack (100)", direct);
        Assert.Contains("Direct at (0, 0, 2)", direct);
    }

    /// <summary>
    /// Builds a bare definition for the pure checks, with the id passed as both of the first two
    /// values and only the uses and code varying.
    /// </summary>
    private static OrdnanceDefinition Definition(string id, int uses, params Direction[] code) =>
        new(id, id, "Supply", 0, "", "", code, 30, uses, 5, "Item", default, null!, "test.forge");

    [Fact]
    public void TheTypedCodeMatchesTheFirstWholeCodeOrAPrefix()
    {
        OrdnanceDefinition?[] loadout =
        [
            Definition("a", 1, Direction.Up, Direction.Down, Direction.Right), null,
            Definition("b", 1, Direction.Up, Direction.Down), Definition("c", 1, Direction.Up, Direction.Down),
        ];
        CommandMatcher.Result Match(params Direction[] typed) => CommandMatcher.Match(loadout, typed);
        // Up alone starts several codes, so it is a Prefix with no slot; Up, Down is whole for b
        // and c, and the first of them, slot 2 after the empty slot 1, wins over a's longer code;
        // a code longer than every entry matches nothing.
        Assert.Equal(new(MatchKind.Prefix, -1), Match(Direction.Up));
        Assert.Equal(new(MatchKind.Exact, 2), Match(Direction.Up, Direction.Down));
        Assert.Equal(new(MatchKind.Exact, 0), Match(Direction.Up, Direction.Down, Direction.Right));
        Assert.Equal(new(MatchKind.None, -1), Match(Direction.Left));
        Assert.Equal(new(MatchKind.None, -1), Match(Direction.Up, Direction.Down, Direction.Right, Direction.Up));
    }

    [Fact]
    public void TheHostJudgesAThrowInItsOrder()
    {
        var one = Definition("one", 1, Direction.Up);
        var two = Definition("two", 2, Direction.Up);
        // Player 1 gets both definitions, then one use of each is spent at time 0 with a 30 s
        // cooldown, leaving one with no uses and two with one use cooling until 30.
        var book = new SlotBook();
        book.SetLoadout(1, [one, two], 1.0);
        book.Consume(1, one.Key, 0, 30);
        book.Consume(1, two.Key, 0, 30);
        var near = new Vec3(0, 0, 5);
        var far = new Vec3(0, 0, 50);
        var nan = new Vec3(float.NaN, 0, 0);
        (bool Menu, ulong Player, uint Key, double Now, Vec3 Landing, bool Reachable, Rejection Expected)[] cases =
        [
            (false, 1, one.Key, 0, far, false, Rejection.CallMenuOff),
            (true, 2, two.Key, 40, near, true, Rejection.NotInLoadout),
            (true, 1, one.Key, 40, far, false, Rejection.NoUses),
            (true, 1, two.Key, 10, far, false, Rejection.Cooldown),
            (true, 1, two.Key, 40, nan, true, Rejection.InvalidLanding),
            (true, 1, two.Key, 40, far, true, Rejection.TooFar),
            (true, 1, two.Key, 40, near, false, Rejection.InvalidLanding),
            (true, 1, two.Key, 40, near, true, Rejection.None),
        ];
        // Each row passes every check before the one it names and fails that one, which fixes the
        // order: call menu, loadout, uses, cooldown (10 is inside it, 40 past it), a finite
        // landing, distance (50 from the origin is too far, 5 is not), then reachability.
        foreach (var c in cases)
            Assert.Equal(c.Expected, ThrowValidator.Evaluate(book, c.Menu, c.Player, c.Key, new Vec3(0, 0, 0), c.Landing,
                c.Now, 30, () => c.Reachable));
    }

    /// <summary>
    /// Numeric ids pass through, the name Ammo resolves to 1 and any other name resolves to
    /// nothing.
    /// </summary>
    private static uint? Resolve(uint? id, string name) => id ?? (name == "Ammo" ? 1u : null);

    /// <summary>
    /// Each case fails on one field path: a missing or empty list, an entry that is not an object,
    /// an unknown name, a count of 5 on one entry or 3 + 2 across entries of one item, a ratio of
    /// 1.5, or an unknown key in an entry or at the top.
    /// </summary>
    [Theory]
    [InlineData("{}", "Items")]
    [InlineData("{\"Items\":[]}", "Items")]
    [InlineData("{\"Items\":[1]}", "Items[0]")]
    [InlineData("{\"Items\":[{\"Item\":\"Nope\"}]}", "Items[0].Item")]
    [InlineData("{\"Items\":[{\"Item\":\"Ammo\",\"Count\":5}]}", "Items[0].Count")]
    [InlineData("{\"Items\":[{\"Item\":\"Ammo\",\"Count\":3},{\"Item\":\"Ammo\",\"Count\":2}]}", "Items")]
    [InlineData("{\"Items\":[{\"Item\":\"Ammo\",\"AmmoRatio\":1.5}]}", "Items[0].AmmoRatio")]
    [InlineData("{\"Items\":[{\"Item\":\"Ammo\",\"Extra\":1}]}", "Items[0].Extra")]
    [InlineData("{\"Items\":[{\"Item\":\"Ammo\"}],\"Other\":1}", "Other")]
    public void ABadItemListNamesItsField(string json, string field)
    {
        var error = Assert.Throws<StrictJsonException>(() => ItemList.Parse(JsonDocument.Parse(json).RootElement, Resolve));
        Assert.Equal(field, error.Field);
    }

    [Fact]
    public void AnItemListExpandsToOnePickupPerCountWithItsRatio()
    {
        // Ammo with count 2 and ratio 0.5 expands to two ids of 1, each with 0.5, and the bare
        // item 7 gives one id with ratio 1 when Count and AmmoRatio are left out.
        var items = ItemList.Parse(JsonDocument.Parse(
            "{\"Items\":[{\"Item\":\"Ammo\",\"Count\":2,\"AmmoRatio\":0.5},{\"Item\":7}]}").RootElement, Resolve);
        uint[] ids = ItemList.Expand(items, out float[] ratios);
        Assert.Equal(new uint[] { 1, 1, 7 }, ids);
        Assert.Equal(new[] { 0.5f, 0.5f, 1f }, ratios);
    }
}
