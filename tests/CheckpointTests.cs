/*
 * Checks that call-in uses and cooldowns survive a checkpoint and a host change, first by playing
 * a script through the host and reading its log, then on the parts directly: the slot snapshot's
 * byte form, the framing that joins it to the checkpoint content, and the slot book's capture and
 * restore.
 */
using System;
using System.Linq;
using Xunit;

namespace ForgeOrdnance.Tests;

/// <summary>Job 14: a checkpoint captured and reloaded, and a host change, with the call-ins' state kept.</summary>
public class CheckpointTests
{
    /// <summary>
    /// t.ammo is the call-in thrown by the script; t.dry, a gear payload with one use and no
    /// cooldown or delay, is only placed directly.
    /// </summary>
    private const string Ammo = """
        [{ "Id": "t.ammo", "Name": "Ammo", "Category": "Supply", "Code": ["Up", "Down", "Right"], "Uses": 3,
           "Cooldown": 30, "CallInDelay": 5, "Payload": { "Type": "Item", "Items": [{ "Item": "AmmoPackWeapon" }] } },
         { "Id": "t.dry", "Name": "Dry", "Category": "Defensive", "Code": ["Down", "Down", "Down"], "Uses": 1,
           "Cooldown": 0, "CallInDelay": 0, "Payload": { "Type": "Gear", "Gear": 1, "AmmoRatio": 0, "Pickable": false } }]
        """;

    private const string Call = "press Mouse3\ntap UpArrow\ntap DownArrow\ntap RightArrow\nrelease Mouse3\naim 0 30\ntap Mouse0\n";

    /// <summary>What the run printed for the nth (from 0) input line that is the command.</summary>
    private static string After(string output, string command, int nth = 0) =>
        output.Split("\n> ").Where(part => part.Split('\n')[0] == command).ElementAt(nth);

    [Fact]
    public void UsesAndCooldownsComeBackWithTheCheckpointAndStayOverAHostChange()
    {
        // For the second throw, the checkpoint holds 28 s left, ten seconds later the list shows
        // 18, the reload puts back 28, and waits of 1 + 2 + 1 + 1 across both host changes bring
        // it to 23, so the cooldown keeps running while another host holds the game.
        string output = HostRun.Play("lobby Loadout\npick entry 0\nlevel A1 3\ngear GearClass 1 100\n"
            + "event CheckpointReached\n" + Call + "wait 3\nevent CheckpointReloaded\nwait 1\ncontrol Loadouts\n"
            + Call + "wait 3\nevent CheckpointReached\nwait 10\nevent CheckpointReloaded\nwait 1\ncontrol Loadouts\n"
            + "control Place t.dry 0 0 6 0 direct\nwait 2\nevent MasterChanged Other\nwait 1\ncontrol Loadouts\n"
            + "event MasterChanged Local\nevent MasterMigrated\nwait 1\ncontrol Loadouts\ncontrol Arrivals\n", ("a.forge", Ammo));
        // The throw spent a use and started the cooldown; the reload gives both back, and the call never arrives.
        Assert.Contains("Menu: Ammo ↑↓→ x2 cooldown 30s", After(output, "wait 3"));
        Assert.EndsWith("Menu: Ammo ↑↓→ x3", After(output, "event CheckpointReloaded").TrimEnd());
        Assert.Contains("t.ammo(uses 3)", After(output, "control Loadouts"));
        // The reload undid the first throw, so only the second may be listed.
        Assert.Single(After(output, "control Arrivals").Split('\n'), line => line.Contains("t.ammo call"));
        // A checkpoint taken two seconds into the cooldown brings back what was left of it then.
        Assert.Contains("Menu: Ammo ↑↓→ x2 cooldown 18s", After(output, "wait 10"));
        Assert.Contains("Menu: Ammo ↑↓→ x2 cooldown 28s", After(output, "event CheckpointReloaded", 1));
        Assert.Contains("t.ammo(uses 2)", After(output, "control Loadouts", 1));
        // Handed to another host and back: the book is kept, and the new host arms the empty sentry and recalls it.
        Assert.Contains("t.ammo(uses 2)", After(output, "control Loadouts", 2));
        Assert.DoesNotContain("sentry.expired", After(output, "wait 2") + After(output, "wait 1", 2));
        Assert.Contains("Menu: Ammo ↑↓→ x2 cooldown 23s", After(output, "wait 1", 3));
        Assert.Contains("[fx] sentry.expired at (0, 0, 6)", After(output, "wait 1", 3));
        Assert.Contains("t.ammo(uses 2)", After(output, "control Loadouts", 3));
    }

    [Fact]
    public void AReloadWhileTheBallIsInHandPutsTheInventoryBackOnceSettled()
    {
        string output = HostRun.Play("lobby Loadout\npick entry 0\nlevel A1 3\ngear GearStandard 2 100\ntap Alpha1\n"
            + "press Mouse3\ntap UpArrow\nevent CheckpointReached\nrelease Mouse3\nwait 1\n"
            + "press Mouse3\ntap UpArrow\nevent CheckpointReloaded\nrelease Mouse3\nwait 1\n", ("a.forge", Ammo));
        // Only text from the reload on is searched, so the wield printed before the call cannot
        // satisfy the check.
        string reloaded = output[output.IndexOf("> event CheckpointReloaded", StringComparison.Ordinal)..];
        Assert.Contains("[hud] wields Rifle (GearStandard)", reloaded);
    }

    [Fact]
    public void TheSlotSnapshotRoundTripsAndABrokenCopyIsRefused()
    {
        // Each entry is built from two ids, a cooldown and a use count; the edits below write at 4
        // + 16 and 4 + 24 + 16, so the byte form has a 4-byte lead and 24-byte entries with the
        // cooldown double at byte 16 of each.
        var snapshot = new SlotSnapshot([new(7, 0xA1u, 12.5, 2), new(8, 0xB2u, 0, -1)]);
        byte[] copy = CheckpointCopy.Join(snapshot.Encode(), [1, 2, 3]);
        Assert.True(CheckpointCopy.TrySplit(copy, out var slots, out var content));
        Assert.Equal(new byte[] { 1, 2, 3 }, content);
        Assert.Equal(snapshot.Entries, SlotSnapshot.Decode(slots)!.Entries);

        byte[] NegativeCooldown() { var b = snapshot.Encode(); BitConverter.TryWriteBytes(b.AsSpan(4 + 16), -1.0); return b; }
        byte[] NaNCooldown() { var b = snapshot.Encode(); BitConverter.TryWriteBytes(b.AsSpan(4 + 24 + 16), double.NaN); return b; }
        // Decode refuses three bytes, data one byte short of or past the entries it announces, a
        // negative or NaN cooldown, and a lone count of -1.
        foreach (byte[] broken in new[] { new byte[3], slots[..^1], slots.Append((byte)0).ToArray(), NegativeCooldown(),
                     NaNCooldown(), BitConverter.GetBytes(-1) })
            Assert.Null(SlotSnapshot.Decode(broken));
        // TrySplit refuses null, three bytes, and a lead of -1 or of 1 with nothing after it.
        foreach (byte[]? broken in new[] { null, new byte[3], BitConverter.GetBytes(-1), BitConverter.GetBytes(1) })
            Assert.False(CheckpointCopy.TrySplit(broken!, out _, out _));
    }

    [Fact]
    public void ARestoredBookTakesTheSnapshotAndResetsWhatItLacks()
    {
        OrdnanceDefinition Definition(string id) => new(id, id, "Supply", 0, "", "", [Direction.Up], 30, 3, 5, "Item",
            default, null!, "test.forge");
        OrdnanceDefinition one = Definition("t.one"), two = Definition("t.two");
        var book = new SlotBook();
        book.SetLoadout(1, [one, two], 1.0);
        // The use at 0 leaves one with 2 uses and a cooldown to 30, so the capture at 10 holds 20
        // s left; after later uses, restoring at 100 gives one back 2 uses and 20 s counted from
        // 100, while two returns to its full 3.
        book.Consume(1, one.Key, 0, 30);
        SlotSnapshot taken = book.Capture(10);
        book.Consume(1, one.Key, 40, 30);
        book.Consume(1, two.Key, 50, 30);
        book.Restore(taken, 100);
        Assert.True(book.TryGet(1, one.Key, 100, out int uses, out double cooldown));
        Assert.Equal((2, 20.0), (uses, cooldown));
        Assert.True(book.TryGet(1, two.Key, 100, out uses, out cooldown));
        Assert.Equal((3, 0.0), (uses, cooldown));
        // An empty snapshot resets every slot to full uses and no cooldown.
        book.Restore(new SlotSnapshot([]), 100);
        Assert.True(book.TryGet(1, one.Key, 100, out uses, out cooldown));
        Assert.Equal((3, 0.0), (uses, cooldown));
    }
}
