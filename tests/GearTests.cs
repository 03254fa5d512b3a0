/*
 * Drives the Gear payload end to end and checks the helpers under it. One test loads three sentry
 * definitions into a host process and reads its printed log for the falling shell, the placed
 * sentry, its damage and when it leaves. Another feeds bad payloads and matches each refusal. The
 * rest call SentryIdentity's marker, merge and timer helpers and the TurretLookBook registry
 * directly, with no process.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ForgeOrdnance.Tests;

/// <summary>Job 9: the Gear payload's summoned sentry, and the rules it rests on.</summary>
public class GearTests
{
    /// <summary>
    /// Builds one Defensive definition with the id as both Id and Name, one use, and no cooldown or
    /// call-in delay. Code steps and payload fields are pasted in raw, so callers supply their own
    /// quotes, and the payload type is always Gear.
    /// </summary>
    private static string Sentry(string id, string code, string payload) =>
        $$"""{ "Id": "{{id}}", "Name": "{{id}}", "Category": "Defensive", "Code": [{{code}}], "Uses": 1, "Cooldown": 0, "CallInDelay": 0, "Payload": { "Type": "Gear", {{payload}} } }""";

    [Fact]
    public void ASentryArrivesInItsShellScaledInItsLookAndLeavesAtItsLifetimeOrWhenEmpty()
    {
        // The three codes differ after their first step, so no code-clash refusal mixes into the
        // run. t.dry names its gear block by text rather than by number, and t.loose leaves
        // Pickable unset.
        string content = "[" + string.Join(",",
            Sentry("t.turret", "\"Up\",\"Up\",\"Down\"",
                "\"Gear\": 1, \"Lifetime\": 15, \"Pickable\": false, \"DamageScale\": 2, \"Look\": \"Arsenal:turret-burst\""),
            Sentry("t.dry", "\"Up\",\"Down\",\"Down\"", "\"Gear\": \"Sentry Gun\", \"AmmoRatio\": 0.05, \"Pickable\": false"),
            Sentry("t.loose", "\"Down\",\"Down\",\"Down\"", "\"Gear\": 1, \"AmmoRatio\": 0.05")) + "]";
        // The turret is placed at once, and the other two only after the Arrivals line, which
        // comes 12 seconds in, plus 8 more. With a Lifetime of 15, the turret's end therefore
        // lands after the marker, next to the two late sentries.
        string output = HostRun.Play("""
            level A1 3
            gear GearClass 1 100
            control Place t.turret 0 0 6
            enemy striker 0 0 20 500
            wait 12
            control Arrivals
            wait 8
            control Place t.dry 3 0 6
            control Place t.loose -3 0 6
            wait 15
            """, ("gear.forge", content));
        // Splits on the echoed script line, so parts[0] holds everything up to second 12 and
        // parts[1] holds the rest.
        string[] parts = output.Split("> control Arrivals");
        // The shell falls and opens, the sentry stands unpickable in the registered look, and hits twice as hard (2.5).
        Assert.Contains("[fx] model Ordnance:turret-shell appears at (0, 40, 6)", parts[0]);
        // The id is matched by pattern rather than by a fixed value. Its U flag goes with Pickable
        // false.
        Assert.Matches(new Regex(@"\[world\] sentry FO:[0-9a-f]{8}:U:[0-9a-f]{8} placed at \(0, 0, 6\)"), parts[0]);
        Assert.Contains("[fx] model Arsenal:turret-burst appears at (0, 0, 6)", parts[0]);
        Assert.Contains("[world] striker takes 5 bullet damage", parts[0]);
        Assert.Contains("[fx] turret.rapid.muzzle at (0, 1.2, 6.75)", parts[0]);
        Assert.DoesNotContain("despawned", parts[0]);
        // Its lifetime ends it; of the two empty sentries only the unpickable one is recalled.
        Assert.Contains("[fx] sentry.expired at (0, 0, 6)", parts[1]);
        Assert.Contains("[fx] sentry.expired at (3, 0, 6)", parts[1]);
        // t.loose gives no Pickable, and its empty sentry stays, unlike t.dry's.
        Assert.DoesNotContain("sentry.expired at (-3, 0, 6)", parts[1]);
        // Counted over the whole run: the turret and t.dry, not t.loose.
        Assert.Equal(2, Regex.Matches(output, "SentryGun despawned").Count);
    }

    [Fact]
    public void ABadGearPayloadIsRefusedWithItsEntryAndField()
    {
        (string Payload, string Error)[] bad =
        [
            ("\"Gear\": 2", "Payload.Gear: gear block 2 is not a sentry gun (base item 20, sentry guns use 97)."),
            ("\"Gear\": 99", "Payload.Gear: no offline gear block 99 in this install."),
            ("\"Gear\": 1, \"DamageScale\": 0", "Payload.DamageScale: 0 is outside 0.1 to 5."),
            ("\"Gear\": 1, \"Lifetime\": 4000", "Payload.Lifetime: 4000 is outside 0 to 3600."),
            ("\"Gear\": 1, \"AmmoRatio\": 1.5", "Payload.AmmoRatio: 1.5 is outside 0 to 1."),
            ("\"Gear\": 1, \"Colour\": 1", "Payload.Colour: unknown field"),
            ("\"Gear\": 1, \"Look\": \"Nope:look\"", "Payload.Look: 'Nope:look' is not a registered turret look"),
            ("\"Gear\": 1, \"Look\": \"bad\"", "Payload.Look: must be a turret look written Pack:item."),
            ("\"Pickable\": true", "Payload.Gear: is required"),
        ];
        // Entry i gets the code codes[i % 4], codes[i / 4], Up, which is unique for all nine
        // entries. Entry 5, for example, gets Down, Down, Up, so no clash message joins the
        // expected ones.
        string[] codes = ["Up", "Down", "Left", "Right"];
        string content = "[" + string.Join(",", bad.Select((b, i) =>
            Sentry("t.b" + i, $"\"{codes[i % 4]}\",\"{codes[i / 4]}\",\"Up\"", b.Payload))) + "]";
        string output = HostRun.Play("control List\n", ("bad.forge", content));
        // Each message carries the file name and the entry's bracketed index, in the order of bad.
        for (int i = 0; i < bad.Length; i++)
            Assert.Contains($"bad.forge [{i}] {bad[i].Error}", output);
        Assert.Contains("[control] no call-ins loaded", output);
    }

    /// <summary>
    /// Besides null, each marker breaks one part of the accepted form: its length, the prefix,
    /// either colon, a zero identity, the flag, or the hex of either number.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("FO:0000abcd:P:00000000x")]   // too long
    [InlineData("XO:0000abcd:P:00000000")]    // prefix
    [InlineData("FO:0000abcd-P:00000000")]    // first colon
    [InlineData("FO:0000abcd:P-00000000")]    // second colon
    [InlineData("FO:00000000:P:00000000")]    // identity 0
    [InlineData("FO:0000abcd:X:00000000")]    // flag
    [InlineData("FO:0000abcg:U:00000000")]    // identity not hex
    [InlineData("FO:0000abcd:U:0000000z")]    // look key not hex
    public void AMalformedSentryMarkerIsNotRecognised(string? marker) =>
        Assert.False(SentryIdentity.TryMarker(marker, out _, out _, out _));

    [Fact]
    public void TheMarkerRoundTripsAndAMergeKeepsNoPickupAndAKnownLook()
    {
        ulong id = SentryIdentity.For(76561190000000001UL, 7);
        Assert.Equal(id, SentryIdentity.For(76561190000000001UL, 7));
        // A marker written with pickable false and look key 0xABCD reads back to the same three
        // values.
        Assert.True(SentryIdentity.TryMarker(SentryIdentity.Marker(id, false, 0xABCDu), out var read, out var pickable, out var look));
        Assert.Equal((id, false, 0xABCDu), (read, pickable, look));

        // With identity 5 on both sides, Merge keeps the true flag and the nonzero look from
        // whichever mark carries them. With a new identity, 6, the incoming mark wins whole.
        var known = new SentryIdentity.SentryMark(5, true, 9);
        Assert.Equal(new SentryIdentity.SentryMark(5, true, 9), SentryIdentity.Merge(known, new(5, false, 0)));
        Assert.Equal(new SentryIdentity.SentryMark(5, true, 3), SentryIdentity.Merge(new(5, false, 0), new(5, true, 3)));
        Assert.Equal(new SentryIdentity.SentryMark(6, false, 0), SentryIdentity.Merge(known, new(6, false, 0)));

        // One call per outcome: a second argument equal to the first gives Bind, a different one
        // gives Wait, and null gives Discard.
        Assert.Equal(SentryTimerResolution.Bind, SentryIdentity.ResolveTimer(5, 5, 10, 1));
        Assert.Equal(SentryTimerResolution.Wait, SentryIdentity.ResolveTimer(5, 6, 0, 1));
        Assert.Equal(SentryTimerResolution.Discard, SentryIdentity.ResolveTimer(5, null, 1, 1));
    }

    [Fact]
    public void TheLookBookRefusesABadLookAndKeepsNothingOfIt()
    {
        var book = new TurretLookBook();
        Assert.Null(book.Register("test:turret", new TurretLookSpec()));
        (string Id, TurretLookSpec? Spec, string Reason)[] refused =
        [
            ("turret", new(), "the look id must be written Pack:item (letters, digits, '_', '-', '.')"),
            ("test:tur ret", new(), "the look id must be written Pack:item (letters, digits, '_', '-', '.')"),
            ("test:a", null, "no spec was given"),
            ("test:b", new() { Burrow = null! }, "Burrow is missing"),
            ("test:c", new() { Motion = null! }, "Motion is missing"),
            ("test:d", new() { Motion = new() { ScanDegrees = 81 } }, "ScanDegrees must be between 0 and 80"),
            ("test:e", new() { Motion = new() { SpinDownSeconds = float.NaN } }, "SpinDownSeconds must be between 0.05 and 5"),
            ("test:f", new() { Head = " " }, "a part name is empty"),
            ("test:g", new() { Muzzle = "head" }, "two parts have the same name"),
            ("test:h", new() { Barrel = "yaw" }, "two parts have the same name"),
            ("test:i", new() { WorldScale = 5.5f }, "WorldScale must be between 0.1 and 5"),
            ("test:turret", new(), "the look is already registered"),
        ];
        foreach (var (id, spec, reason) in refused)
        {
            Assert.Equal(reason, book.Register(id, spec!));
            // Only test:turret, registered before the loop, is known afterwards. Its second
            // registration is refused without removing it, and no refused id is kept.
            Assert.Equal(id == "test:turret", book.IsRegistered(id));
        }
        // KeyOf turns the id into a key, and TryGetByKey maps that key back to the same id.
        Assert.True(book.TryGetByKey(TurretLookBook.KeyOf("test:turret"), out var back) && back == "test:turret");
    }
}
