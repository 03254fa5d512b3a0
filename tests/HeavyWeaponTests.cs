using System;
using System.Linq;
using System.Text.Json;
using ForgeCore;
using ForgeOrdnance.Arsenal;
using Xunit;

namespace ForgeOrdnance.Tests;

public class HeavyWeaponTests
{
    // The player's own special weapon is the shotgun (gear 4); racks stand 2 m ahead, claimed from 1.5 m looking down.
    private const string Claim = "aim 0 40\nwait 1\ntap E\nwait 2\n";

    [Fact]
    public void ARackLendsItsWeaponWhichSwapsDropsReturnsEmptyAndRestocks()
    {
        // The array order gives the index printed in the refusal messages: mg is [0], amr [1],
        // rifle [2], nogear [3] and nomodel [4]. Only mg and amr should pass and become racks.
        string content = "[" + string.Join(",",
            HostRun.CallIn("heavy", "Weapon", "arsenal.HeavyWeapon", "mg", "\"Model\":\"Arsenal:rocket\",\"Gear\":5,\"Count\":2,\"AmmoRatio\":0.5"),
            HostRun.CallIn("heavy", "Weapon", "arsenal.HeavyWeapon", "amr", "\"Model\":\"Arsenal:shell\",\"Gear\":\"Heavy Rifle\",\"AmmoRatio\":0,\"Magazine\":3,\"Damage\":50"),
            HostRun.CallIn("heavy", "Weapon", "arsenal.HeavyWeapon", "rifle", "\"Model\":\"Arsenal:rocket\",\"Gear\":2"),
            HostRun.CallIn("heavy", "Weapon", "arsenal.HeavyWeapon", "nogear", "\"Model\":\"Arsenal:rocket\",\"Gear\":\"Laser\""),
            HostRun.CallIn("heavy", "Weapon", "arsenal.HeavyWeapon", "nomodel", "\"Model\":\"Nope:gun\",\"Gear\":3")) + "]";
        // The player claims the left mg bay from x -0.45, the same x as that bay. Later the player
        // stands at z 20 when the amr is placed 2 m ahead, and claims it from z 20.5, the 1.5 m
        // the Claim script expects. Its Supply=2;Restock=2 lets the bay be stocked once more after
        // the first take, which the Claim after the Striker fight picks up.
        string output = HostRun.Play("level A1 3\ngear GearSpecial 4\ncontrol PlaceAhead heavy.mg 2 direct\nwait 3\n" +
            "control Racks\nmove -0.45 0 0.5\n" + Claim + "hold LeftShift 1\ntap Q\nwait 2\ntap Q\nwait 2\ntap G\nwait 1\n" +
            "move 0 0 20\naim 0 0\ncontrol PlaceAhead heavy.amr 2 direct Supply=2;Restock=2\nwait 3\nmove 0 0 20.5\n" + Claim +
            "enemy Striker 0 0 32 100\naim 0 2\nhold Mouse0 3\nwait 3\n" + Claim + "tap G\nwait 3\ncontrol Racks\n",
            ("heavy.forge", content));

        // Definitions that name a gun outside the special slot, gear or a model this install lacks are refused.
        Assert.Contains("heavy.forge [2] Payload.Gear: gear block 2 is not a special slot weapon (base item 20).", output);
        Assert.Contains("heavy.forge [3] Payload.Gear: no offline gear block 'Laser' in this install.", output);
        Assert.Contains("heavy.forge [4] Payload.Model: no ForgeVisual model Nope:gun is registered", output);
        // Two bays stand spread across the landing point.
        Assert.Contains("[control] rack heavy.mg throw", output);
        Assert.Contains("[fx] model Arsenal:rocket appears at (-0.45, 0.15, 2)", output);
        Assert.Contains("[fx] model Arsenal:rocket appears at (0.45, 0.15, 2)", output);
        // E takes the special slot: the heavy gun comes with its share of the pool (half of 100 at 1.5 a bullet).
        Assert.Contains("[hud] prompt Claim: rack.pickUp mg - [E]", output);
        Assert.Contains("[world] the special slot is lent to EvtaNix.ForgeOrdnance.Arsenal", output);
        Assert.Contains("[hud] GearSpecial ammo 33 (50/100)", output);
        Assert.Contains("[sound] weapon.handover", output);
        // Q, not sprinting, swaps to the own weapon and back, the heavy gun's ammunition kept meanwhile; G gives it
        // back with the own weapon's ammunition.
        int swapped = output.IndexOf("[hud] wields Shotgun (GearSpecial)");
        // The swap line must come after the echoed "> tap Q", and the heavy gun's 33 (50/100) line
        // must show again after the swap. Together these show that its ammunition survived the
        // round trip to the own weapon.
        Assert.True(swapped > output.IndexOf("> tap Q") && output.IndexOf("[hud] GearSpecial ammo 33 (50/100)", swapped) > 0);
        // After G the own weapon's full pool, 100 of 100, is shown again as 20 rounds.
        Assert.Contains("[hud] GearSpecial ammo 20 (100/100)", output);
        // The tuned rifle hits for 50, runs dry after its 3 rounds and goes back by itself.
        Assert.Equal(2, HostRun.Count(output, "Striker takes 50 bullet damage"));
        Assert.Contains("[sound] amr dry fire", output);
        // There are three returns: the mg given back with G, the amr going back by itself when
        // dry, and the restocked amr given back with G. Each return also prints one world line.
        Assert.Equal(3, HostRun.Count(output, "[sound] weapon.return"));
        Assert.Equal(3, HostRun.Count(output, "[world] EvtaNix.ForgeOrdnance.Arsenal gives the special slot back"));
        // The supply point restocks its bay once (Supply 2), then is spent; the machine gun's other bay still stands.
        Assert.Equal(2, HostRun.Count(output, "[hud] prompt Claim: rack.pickUp amr - [E]"));
        // Slicing from the last echoed "> control Racks" keeps only the final rack listing, so
        // earlier listings that still named heavy.amr cannot satisfy the checks below.
        string last = output[output.LastIndexOf("> control Racks")..];
        Assert.Contains("rack heavy.mg throw", last);
        Assert.Contains("bay 1", last);
        Assert.DoesNotContain("heavy.amr", last);
    }

    [Fact]
    public void TheLauncherShotIsJudgedByTheHostAndTheHomingRifleFindsItsTarget()
    {
        string content = "[" + string.Join(",",
            HostRun.CallIn("heavy", "Weapon", "arsenal.HeavyWeapon", "gl", "\"Model\":\"Arsenal:grenade-40\",\"Gear\":4,\"Grenade\":{\"Damage\":100,\"Radius\":5}"),
            HostRun.CallIn("heavy", "Weapon", "arsenal.HeavyWeapon", "homing", "\"Model\":\"Arsenal:bomblet\",\"Gear\":3,\"Homing\":{\"Angle\":20,\"Range\":40}")) + "]";
        // Here the launcher's Grenade block sets Damage 100 and Radius 5, and Target has 90 health
        // at z 12. The homing definition sets Angle 20 and Range 40.
        string output = HostRun.Play("level A1 3\ngear GearSpecial 4\ncontrol PlaceAhead heavy.gl 2 direct\nwait 3\n" +
            "move 0 0 0.5\n" + Claim + "enemy Target 0 0 12 90\naim 0 2\ntap Mouse0\nwait 2\ntap G\nwait 1\n" +
            "control PlaceAhead heavy.homing 2 direct\nwait 3\n" + Claim + "enemy Aside 3 0 14 100\naim 0 2\ntap Mouse0\nwait 0.1\nevent CheckpointReloaded\nwait 1\n",
            ("heavy.forge", content));

        // Any [error] line, including one from the checkpoint reload fired while a shot is in
        // flight, fails the test.
        Assert.DoesNotContain("[error]", output);
        // The game's bullet is withheld: the host flies the round and bursts it with the launcher's damage.
        Assert.Contains("[sound] weapon.grenade_fire", output);
        Assert.DoesNotContain("Target takes 15 bullet damage", output);
        Assert.Matches(@"\[world\] Target takes 9\d(\.\d+)? explosion damage", output);
        Assert.Contains("[sound] weapon.grenade_burst", output);
        // Aimed straight ahead, the homing rifle's round finds the enemy 12 degrees aside.
        Assert.Contains("[world] Aside takes 9 bullet damage", output);
        Assert.Contains("[sound] weapon.homing_fire", output);
        // A reload while its tracer is still in the air ends the tracer too.
        Assert.Equal(HostRun.Count(output, "[fx] trail starts"), HostRun.Count(output, "[fx] trail ends"));
    }

    /// <summary>
    /// Rows with null must parse. Every other row must throw a StrictJsonException whose Field
    /// names the rejected key. A root that is not an object reports Payload, and keys inside
    /// Grenade or Homing are reported with a dotted path. The accepted rows show the limits: Count
    /// 2 and Magazine 1000 pass where Count 3 and Magazine 2.5 fail, and FalloffStart passes only
    /// with a larger FalloffEnd.
    /// </summary>
    [Theory]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"Muzzle":"amr","Grenade":{},"Homing":{},"FalloffStart":5,"FalloffEnd":9}""", null)]
    [InlineData("""{"Type":"arsenal.HeavyWeapon","Model":"Kit:gun","Gear":"Heavy Rifle","Count":2,"Magazine":1000}""", null)]
    [InlineData("""[]""", "Payload")]
    [InlineData("""{"Gear":3}""", "Model")]
    [InlineData("""{"Model":"Kit gun","Gear":3}""", "Model")]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"Muzzle":"Mg"}""", "Muzzle")]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"Count":3}""", "Count")]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"AmmoRatio":1.5}""", "AmmoRatio")]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"RecoilScale":0}""", "RecoilScale")]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"Magazine":2.5}""", "Magazine")]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"FalloffStart":5}""", "FalloffStart")]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"FalloffStart":9,"FalloffEnd":9}""", "FalloffEnd")]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"Grenade":{"Blast":3}}""", "Grenade.Blast")]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"Homing":{"Range":1}}""", "Homing.Range")]
    [InlineData("""{"Model":"Kit:gun","Gear":3,"Sights":1}""", "Sights")]
    public void AHeavyWeaponTakesOnlyItsKeysInRange(string json, string? refused)
    {
        using var document = JsonDocument.Parse(json);
        // Record.Exception catches the throw instead of failing, so the accepted and the refused
        // rows share one path.
        var error = Record.Exception(() => HeavyWeaponSpec.Parse(document.RootElement));
        if (refused is null) Assert.Null(error);
        else Assert.Equal(refused, Assert.IsAssignableFrom<StrictJsonException>(error).Field);
    }

    [Fact]
    public void ARackRecordReadsBackAndMalformedOnesAreRefused()
    {
        using var document = JsonDocument.Parse(
            """{"Model":"Test:rack","Gear":3,"Count":2,"AmmoRatio":0.25,"Grenade":{"TrueDamage":true,"EdgeShare":0.3},"Homing":{},"Damage":40}""");
        var spec = HeavyWeaponSpec.Parse(document.RootElement);
        // Without registering the model, TryRack would treat the record as an unknown model, the
        // case checked at the end.
        HeavyModels.Register(spec.Model);
        byte[] sent = Wire.Rack(new RackRecord(spec, 3, 1, 2, 3, 90, "heavy.ü"));
        Assert.True(Wire.TryRack(sent, out var read));
        // Homing was given as an empty object, yet Range comes back as 60, so the default survives
        // the wire. EdgeShare 0.3 and Damage 40 come back as set.
        Assert.Equal(("heavy.ü", 3u, 2, 0.25f, 40f, 0.3f, 60f), (read.Id, read.GearId, read.Spec.Count, read.Spec.AmmoRatio,
            read.Spec.Tuning.Damage, read.Spec.Grenade!.EdgeShare, read.Spec.Homing!.Range));
        // A long id is cut at a whole character, within the wire's limit.
        Assert.True(Wire.TryRack(Wire.Rack(new RackRecord(spec, 3, 0, 0, 0, 0, new string('ü', 60))), out read));
        // Sixty 'ü' take 120 UTF-8 bytes. The id is cut to 42 of them, 84 bytes, because a 43rd
        // would need 86, and no 'ü' is split in half.
        Assert.Equal(new string('ü', 42), read.Id);

        Assert.False(Wire.TryRack(sent[..107], out _));                     // shorter than the fixed part
        byte[] badId = (byte[])sent.Clone();
        badId[^1] = 0xFF;
        Assert.False(Wire.TryRack(badId, out _));                           // not UTF-8
        byte[] nowhere = (byte[])sent.Clone();
        BitConverter.GetBytes(float.NaN).CopyTo(nowhere, 24);
        Assert.False(Wire.TryRack(nowhere, out _));                         // no place to stand
        byte[] count = (byte[])sent.Clone();
        BitConverter.GetBytes(1.5f).CopyTo(count, 104);
        Assert.False(Wire.TryRack(count, out _));                           // half a weapon
        byte[] unknown = (byte[])sent.Clone();
        // The first four bytes hold the model hash. A hash that was never registered makes TryRack
        // fail, and UnknownRackModel tells this case apart from a malformed record by returning
        // the hash.
        BitConverter.GetBytes(0xDEADBEEFu).CopyTo(unknown, 0);
        Assert.False(Wire.TryRack(unknown, out _));
        Assert.True(Wire.UnknownRackModel(unknown, out uint hash) && hash == 0xDEADBEEF);
        Assert.False(Wire.UnknownRackModel(sent, out _));
    }

    [Fact]
    public void ALoanEndsOnceForDownDropOrAnEmptyGunAfterItSettles()
    {
        // The loan starts at 10. Empty ammunition ends nothing through 12.1, and Empty comes at
        // 12.3, 0.7 s after the ammunition last dropped to zero at 11.6.
        var loan = new HeavyLoan(10f);
        Assert.Equal(LoanEnd.None, loan.Update(10.2f, 0, 0, false, false));  // empty, but not settled yet
        Assert.Equal(LoanEnd.None, loan.Update(11.4f, 0, 0, false, false));
        Assert.Equal(LoanEnd.None, loan.Update(11.5f, 1, 0, false, false));  // a round came back: the empty clock restarts
        Assert.Equal(LoanEnd.None, loan.Update(11.6f, 0, 0, false, false));
        Assert.Equal(LoanEnd.None, loan.Update(12.1f, 0, 0, false, false));
        Assert.Equal(LoanEnd.Empty, loan.Update(12.3f, 0, 0, false, false));
        Assert.Equal(LoanEnd.None, loan.Update(12.4f, 0, 0, true, true));    // told once only
        // The same flags that are ignored after Empty end a fresh loan at once, ammunition full or
        // not: true, true gives Down and true, false gives Dropped.
        Assert.Equal(LoanEnd.Down, new HeavyLoan(0f).Update(0f, 5, 5, true, true));
        Assert.Equal(LoanEnd.Dropped, new HeavyLoan(0f).Update(0f, 5, 5, true, false));
    }

    [Fact]
    public void TheHostBudgetsLauncherShotsInOrderFromNearTheShooter()
    {
        using var document = JsonDocument.Parse("""{"Model":"Kit:gl","Gear":4,"Grenade":{}}""");
        var spec = HeavyWeaponSpec.Parse(document.RootElement);
        // The constructor refuses 0 as its third argument. The loan below passes 2 and gets
        // exactly two accepted shots before "loan ammunition exhausted".
        Assert.Throws<ArgumentException>(() => new LauncherLoan(spec, 1, 0, 0.5f, 0f));
        var loan = new LauncherLoan(spec, 1, 2, 0.5f, 10f);
        // Refused returns "" when a shot is accepted, so a wrongly accepted shot fails the Equal
        // and shows up as an empty reason.
        string Refused(Guid identity, uint sequence, float distanceSquared) =>
            loan.TrySchedule(identity, sequence, 10f, distanceSquared, out _, out var reason) ? "" : reason;

        Assert.Equal("wrong loan identity", Refused(Guid.NewGuid(), 1, 0));
        Assert.Equal("stale shot identity", Refused(loan.Identity, 0, 0));
        // Squared distance 6 is refused here while 1 is accepted in the next call.
        Assert.Equal("origin outside host-observed reach", Refused(loan.Identity, 1, 6f));
        Assert.True(loan.TrySchedule(loan.Identity, 1, 9.8f, 1f, out float delay, out _));
        Assert.Equal(0.2f, delay, 3);                                        // held to the launcher's cadence
        Assert.Equal("stale shot identity", Refused(loan.Identity, 1, 0));
        // Sequence 3 skips 2 and is still taken. Its delay of 0.5 is the first shot's slot at 10
        // plus the 0.5 cadence, minus the current time of 10.
        Assert.True(loan.TrySchedule(loan.Identity, 3, 10f, 0f, out delay, out _));
        Assert.Equal(0.5f, delay, 3);
        Assert.Equal("loan ammunition exhausted", Refused(loan.Identity, 4, 0));
    }

    [Fact]
    public void ASupplyPointGivesItsSupplyAcrossRestocksAndACheckpoint()
    {
        // A dictionary that holds neither Supply nor Restock yields no rule at all.
        Assert.Null(SupplyRule.From(new System.Collections.Generic.Dictionary<string, double> { ["Count"] = 2 }));
        Assert.Equal(new SupplyRule(0, 9), SupplyRule.From(new System.Collections.Generic.Dictionary<string, double> { ["Restock"] = 9 }));
        Assert.Equal(new SupplyRule(3, 3), SupplyRule.From(new System.Collections.Generic.Dictionary<string, double> { ["Supply"] = 3 }));

        // With Supply 3 and Restock 5, Start stocks both bays and uses two of the three stockings.
        // Taking bay 0 at 10 therefore makes the last stocking due at 15.
        var point = new SupplyPoint(new SupplyRule(3, 5), 2);
        Assert.Equal(new[] { 0, 1 }, point.Start());
        point.Taken(0, 10f);                                                 // the third and last stocking waits
        point.Taken(0, 10f);                                                 // a second take of the same bay counts nothing
        point.Taken(1, 11f);                                                 // no supply left: it stays empty
        var due = new System.Collections.Generic.List<int>();
        point.Due(14.9f, due);
        Assert.Empty(due);
        var saved = point.Capture(12f);                                      // 3 s left on bay 0
        point.Due(15f, due);
        Assert.Equal(new[] { 0 }, due);
        point.Taken(0, 16f);
        Assert.True(point.Spent);

        var reloaded = new SupplyPoint(new SupplyRule(3, 5), 2);
        // Restoring at 100 with 3 s left puts the stocking at 103. Bay 0 was empty when the point
        // was captured, so no bay is laid at once.
        Assert.True(reloaded.Restore(saved, 100f, out var laid));
        Assert.Empty(laid);
        reloaded.Due(102.9f, due);
        Assert.Empty(due);
        reloaded.Due(103f, due);
        Assert.Equal(new[] { 0 }, due);
        // The saved state holds two bays, so it does not fit a point that has one.
        Assert.False(new SupplyPoint(new SupplyRule(3, 5), 1).Restore(saved, 0f, out _));
        Assert.False(new SupplyPoint(new SupplyRule(0, 5), 1).Spent);        // Supply 0 never runs out
    }
}
