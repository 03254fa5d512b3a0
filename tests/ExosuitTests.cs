/*
 * Drives exosuit call-ins end to end through HostRun.Play with a suits file of three suits:
 * walker, bastion and hauler. The tests then check the rules those runs rest on by calling the
 * spec parser, FrameRules, the state message, checkpoint, overrides, sprint heat and body rig
 * types directly. The played tests split the output at each input line with After, so each assert
 * sees only what one command printed. The direct tests build a FrameRecord from a parsed
 * FrameSpec, set its State by hand and advance it with explicit times, so timings are checked
 * against stated clock values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ForgeCore;
using ForgeOrdnance.Frames;
using Xunit;

namespace ForgeOrdnance.Tests;

/// <summary>Job 13: frames.Exosuit, played through the host; then the suit rules it rests on.</summary>
public class ExosuitTests
{
    /// <summary>
    /// A payload fragment without braces that Suit splices in after the Type key. It turns on the
    /// boost, scan, barrier, opening, shell and rockets, so the walker exercises them all in the
    /// played tests.
    /// </summary>
    private const string Walker = """
        "Model": "Frames:exosuit", "Armor": 400, "Weapon": { "Gear": 5, "Magazine": 60, "Reserve": 240 },
        "Boost": { "Seconds": 2, "SpeedMultiplier": 2, "Cooldown": 6, "Shove": 10 }, "Scan": { "Radius": 30, "Interval": 3 },
        "Shield": { "Capacity": 50, "RegenRate": 10 }, "Opening": { "Parts": [{ "Node": "plate.back.L" }, { "Node": "plate.back.R", "Seam": true }] },
        "Shell": [{ "Bone": "chest", "Body": "Chest" }, { "Bone": "upperarm.L", "Body": "LeftUpperArm" }, { "Bone": "thigh.R", "Body": "RightUpperLeg" }],
        "Rockets": { "Salvo": 2, "Damage": 30, "Launcher": { "Pod": "Frames:exosuit-pod", "Round": "Frames:exosuit-round", "Bone": "pod", "Position": [0, 0, 0], "Rotation": [0, 0, 0] } }
        """;

    /// <summary>
    /// Builds one call-in entry with id x.&lt;id&gt;, two uses, no cooldown and a 5 s call-in
    /// delay. The doubled braces are the interpolated string's literal braces.
    /// </summary>
    private static string Suit(string id, string code, string payload) =>
        $"{{\"Id\":\"x.{id}\",\"Name\":\"{id}\",\"Category\":\"Exosuit\",\"Code\":[{code}],\"Uses\":2,\"Cooldown\":0," +
        $"\"CallInDelay\":5,\"Payload\":{{\"Type\":\"frames.Exosuit\",{payload}}}}}";

    /// <summary>
    /// The three suits are told apart by their codes: Up Up Down, Up Down Down and Down Down Up.
    /// The bastion plants with a 0.5 reduction and keeps a 20-point barrier while planted; the
    /// hauler sets CarryHeavy.
    /// </summary>
    private static readonly (string, string) Suits = ("suits.forge", "[" + string.Join(",",
        Suit("walker", "\"Up\",\"Up\",\"Down\"", Walker),
        Suit("bastion", "\"Up\",\"Down\",\"Down\"", "\"Model\":\"Frames:exosuit\",\"Armor\":400,\"Weapon\":{\"Gear\":5,\"Magazine\":60}," +
            "\"Siege\":{\"DeploySeconds\":1,\"DamageReduction\":0.5},\"Shield\":{\"Capacity\":20,\"RegenRate\":1,\"WhileSieged\":true}"),
        Suit("hauler", "\"Down\",\"Down\",\"Up\"", "\"Model\":\"Frames:exosuit\",\"Armor\":400,\"Weapon\":{\"Gear\":5,\"Magazine\":60},\"CarryHeavy\":true")) + "]");

    // Placed 4 m ahead facing away, boarded from 0.8 m behind with the Use key held.
    private const string Board = "wait 1\nmove 0 0 3.2\naim 0 0\nhold E 1.2\nwait 5\n";

    /// <summary>What the run printed for the nth (from 0) input line that starts with the command.</summary>
    private static string After(string output, string command, int nth = 0) =>
        output.Split("\n> ").Where(part => part.StartsWith(command)).ElementAt(nth);

    [Fact]
    public void ACalledSuitLandsAndIsBoardedOnlyFromBehindIntoItsCockpit()
    {
        // The lobby pick, then Mouse3 held over Up, Up, Down taps, enters the walker's code. The
        // first hold E is from z 11, facing back at the suit at z 9.9. The second is from z 9.1,
        // 0.8 m behind it, facing the way the suit does.
        string output = HostRun.Play("lobby Loadout\npick entry 2\nlevel A1 3\npress Mouse3\ntap UpArrow\ntap UpArrow\n"
            + "tap DownArrow\nrelease Mouse3\ntap Mouse0\nwait 12\ncontrol Suits\nmove 0 0 11\naim 180 0\nhold E 1.2\n"
            + "control Suits\nmove 0 0 9.1\naim 0 0\nhold E 1.2\nwait 5\ncontrol Suits\n", Suits);
        Assert.DoesNotContain("failed", output);
        // The drop falls onto the beacon, its landing heard as far as twice the game's movement detection.
        Assert.Contains("[sound] noise at (0, 0, 9.9) r=12", output);
        // This first listing comes before any hold: the suit stands at the beacon spot with the
        // walker spec's full armour, magazine and reserve.
        Assert.Contains("suit 1 Idle armor=400 magazine=60 reserve=240 at 0.0,0.0,9.9", After(output, "control Suits"));
        // From the front the prompt points behind the suit, and holding Use does nothing.
        Assert.Contains("prompt Board: board.header - board.behind", After(output, "hold E"));
        Assert.Contains("suit 1 Idle", After(output, "control Suits", 1));
        // Boarding output can spill past the hold into the following wait, so both parts are
        // searched together.
        string boarded = After(output, "hold E", 1) + After(output, "wait 5");
        Assert.Contains("[sound] ui.hold_complete", boarded);
        Assert.Contains("[fx] first-person Frames:exosuit worn", boarded);
        // Barrier 50 is the walker's Shield capacity, and the ten-bar figure is counted out of the
        // spec's 400.
        Assert.Contains("[hud] Armor: 10/10 (400) barrier 50", boarded);
        Assert.Contains("[hud] Special: [V] special.charge ready", boarded);
        Assert.Contains("[hud] Rockets: [B] hud.rockets ready", boarded);
        Assert.Contains("[sound] exo.voice_ready", boarded);
        // The third listing, after boarding completes, shows the local player as pilot.
        Assert.Contains("suit 1 Piloted pilot=local", After(output, "control Suits", 2));
    }

    [Fact]
    public void ThePilotMovesAtTheSuitsPaceFiresItsGunAndUsesItsKit()
    {
        // The pilot boards from z 3.2, behind the walker at z 4, then walks 1 s and sprints 1 s.
        // After that the pilot fires for 0.3 s, swaps guns with Q, charges with V, raises the aim
        // and fires rockets with B.
        string output = HostRun.Play("level A1 3\nenemy Ram 0 0 20 500\nenemy Target 0 0 40 500\ngear GearSpecial 4 100\ntap Q\n"
            + "control PlaceAhead x.walker 4 direct\n" + Board + "hold W 1\nwhere\npress LeftShift\nhold W 1\nrelease LeftShift\n"
            + "where\nhold Mouse0 0.3\ntap Q\ntap V\nwait 2.5\nwhere\naim 0 3\ntap B\nwait 3\ncontrol Suits\n", Suits);
        // Walk 2 m/s x1.1; run 4 m/s x1.1 x1.2 while the sprint heats up; stamina stays full.
        Assert.Contains("Local at (0.0, 0.0, 6.5) stamina 1.00", After(output, "where"));
        // Piloting starts from z 4.3, as the planted where in the siege test shows. Walking adds 2
        // × 1.1 = 2.2 m to reach 6.5, and sprinting adds 4 × 1.1 × 1.2 = 5.28 m to reach 11.8.
        Assert.Contains("Local at (0.0, 0.0, 11.8) stamina 1.00", After(output, "where", 1));
        // The suit's gun stands in the special slot in place of the pilot's own, and swaps back with Q.
        Assert.Contains("[hud] wields Machine Gun (GearSpecial)", output);
        // After the 0.3 s hold the suit later lists 57 rounds, three fewer than its 60.
        Assert.Contains("Machine Gun fires (59 left)", After(output, "hold Mouse0"));
        Assert.Contains("[hud] wields Shotgun (GearSpecial)", After(output, "tap Q", 1));
        // The charge runs at twice the walk, hands-free, and shoves what it meets; the scan tags the roused.
        Assert.Contains("Local at (0.0, 0.0, 20.0)", After(output, "where", 2));
        // The 10 melee damage matches the walker's Boost Shove.
        Assert.Contains("Ram takes 10 melee damage", output);
        Assert.Contains("[hud] Ram tagged", output);
        // The salvo flies at the aim and only the host's shells hurt.
        Assert.Contains("[hud] Rockets: [B] hud.rockets 12s", After(output, "tap B"));
        // Salvo 2 is why exactly two explosion hits on Target are counted, and only in the output
        // of the wait after firing.
        Assert.Equal(2, After(output, "wait 3").Split("\n").Count(line => line.StartsWith("[world] Target takes") && line.Contains("explosion")));
        // The rounds the gun spent reached the host.
        Assert.Contains("Piloted pilot=local armor=400 magazine=57 reserve=240", After(output, "control Suits"));
    }

    [Fact]
    public void TheBarrierTakesHitsThenTheArmourUntilTheWreckEjectsItsPilot()
    {
        // Armor=100 overrides the walker's 400 for this call. Each hit Far N lands N damage on the
        // suit, as the barrier's steps from 50 to 40 show.
        string output = HostRun.Play("level A1 3\nenemy Far 8 0 30 30\ncontrol PlaceAhead x.walker 4 direct Armor=100\n" + Board
            + "hit Far 10\nshoot Far 5\nwait 3\nhit Far 60\nhit Far 40\ncontrol Suits\nhit Far 80\nwait 1\nwhere\ncontrol Suits\nwait 12\n"
            + "control Suits\n", Suits);
        // 100 of the spec's 400 is 2.5 tenths and shows as 3/10; the 10 hit comes off the barrier,
        // not the armour.
        Assert.Contains("[hud] Armor: 3/10 (100) critical barrier 40", After(output, "hit Far 10"));
        // The 5 from shoot lowers the barrier to 35, and 3 s later it has not risen again.
        Assert.Contains("barrier 35", After(output, "wait 3"));
        Assert.Contains("[sound] exo.shield_down", After(output, "hit Far 60"));
        // The 60 hit broke the 35 barrier, yet the 40 hit takes the armour from 100 to 60. So what
        // was left of the 60 hit did not reach the armour; 60 of 400 shows as 2/10.
        Assert.Contains("[hud] Armor: 2/10 (60) critical barrier 0", After(output, "hit Far 40"));
        Assert.Contains("Piloted pilot=local armor=60", After(output, "control Suits"));
        // The 80 hit exceeds the remaining 60 armour, which wrecks the suit and puts the pilot
        // back in the world.
        Assert.Contains("banner.destroyed", After(output, "hit Far 80"));
        Assert.Contains("[fx] PlayerAgent Local shown again", After(output, "hit Far 80"));
        Assert.Contains("stamina 1.00 health 25", After(output, "where"));
        Assert.Contains("Destroyed armor=0", After(output, "control Suits", 1));
        // The wreck is gone within the 13 s after it fell, in line with the WreckSeconds removal
        // checked below.
        Assert.Contains("no suits", After(output, "control Suits", 2));
    }

    [Fact]
    public void TheExitKeyLeavesTheSuitStandingAndSuitsOutlastACheckpointReloadAndAHostChange()
    {
        // The walker is boarded and fires before CheckpointReached, so the checkpoint holds it
        // piloted with 57 rounds. The bastion is placed after the checkpoint, and the reload drops
        // it.
        string output = HostRun.Play("level A1 3\ngear GearSpecial 4 100\ntap Q\ncontrol PlaceAhead x.walker 4 direct Armor=300\n"
            + Board + "hold Mouse0 0.3\nwait 1\nevent CheckpointReached\nhold G 0.5\nhold G 1\nwait 4\ncontrol Suits\naim 90 0\n"
            + "control PlaceAhead x.bastion 4 direct\nwait 1\nevent CheckpointReloaded\nwait 1\ncontrol Suits\n" + Board
            + "event MasterChanged Other\nwait 1\ncontrol Suits\nevent MasterChanged Local\nevent MasterMigrated\nwait 1\n"
            + "control Suits\nhold G 1\nwait 4\ncontrol Suits\n", Suits);
        // A short hold does nothing; the full one climbs out, and the suit keeps the rounds its gun spent.
        Assert.Contains("[sound] ui.hold_cancel", After(output, "hold G 0.5"));
        // The 0.5 s G hold is cancelled; the exit effect of the full 1 s hold appears in the wait
        // after it.
        Assert.Contains("[fx] Frames pilot 76561190000000001 plays PilotExit", After(output, "wait 4"));
        // After climbing out, the suit is Idle at its placed spot and keeps the 57 rounds.
        Assert.Contains("Idle armor=300 magazine=57 reserve=240 at 0.0,0.0,4.0", After(output, "control Suits"));
        // The reload brings back the suit as it stood, empty, and drops the one placed later.
        Assert.Matches(@"^control Suits\n\[control\] suit \d+ Idle armor=300 magazine=57 reserve=240 at 0\.0,0\.0,4\.0 distance=\S+$",
            After(output, "control Suits", 1));
        // Piloted through a host change and back, and still left by the exit key.
        Assert.Contains("Piloted pilot=local armor=300", After(output, "control Suits", 2));
        // A host change to another player and back, with MasterMigrated, leaves the local pilot in
        // place.
        Assert.Contains("Piloted pilot=local armor=300", After(output, "control Suits", 3));
        // The last 1 s G hold still climbs out after the host change.
        Assert.Contains("Idle armor=300", After(output, "control Suits", 4));
    }

    /// <summary>
    /// R after three rounds are fired shows the refilling progress in that command's own output.
    /// </summary>
    [Fact]
    public void TheSuitGunsReloadAtThePlainPaceShowsItsProgress() =>
        Assert.Contains("refilling", After(HostRun.Play("level A1 3\ngear GearSpecial 4 100\ntap Q\ncontrol PlaceAhead x.walker 4 direct\n"
            + Board + "hold Mouse0 0.3\ntap R\n", Suits), "tap R"));

    [Fact]
    public void SiegePlantsTheSuitAndCarryHeavySwapsTheHeavyItem()
    {
        // The hauler goes to the side with aim 90 and the bastion straight ahead at z 4, so Board
        // boards the bastion. The later move to (3.2, 0, 0) with aim 90 boards the hauler.
        string output = HostRun.Play("level A1 3\nenemy Far 8 0 30 30\ngive 131\ngear GearSpecial 4 100\ntap Q\naim 90 0\n"
            + "control PlaceAhead x.hauler 4 direct\naim 0 0\ncontrol PlaceAhead x.bastion 4 direct\n" + Board
            + "tap V\nwait 1.5\nhold G 1\nhold W 1\nwhere\nhit Far 20\nhit Far 20\ntap V\nwait 0.5\nhold W 1\nwhere\n"
            + "hold G 1\nwait 4\nmove 3.2 0 0\naim 90 0\nhold E 1.2\nwait 5\ntap V\nwait 1\ntap V\nwait 1\n", Suits);
        // Planted: no walking and no way out, the barrier still stands, and the armour takes half.
        Assert.Contains("[sound] exo.siege_on", After(output, "wait 1.5"));
        // DeploySeconds 1 has passed by the 1.5 s wait, so the exit hold is refused and walking 1
        // s leaves the pilot at z 4.3.
        Assert.Contains("refuse.planted", After(output, "hold G"));
        Assert.Contains("Local at (0.0, 0.0, 4.3)", After(output, "where"));
        // The first 20 hit empties the bastion's 20 barrier. The second reaches the armour at
        // half, taking it from 400 to 390.
        Assert.Contains("barrier 0", After(output, "hit Far 20"));
        Assert.Contains("Armor: 10/10 (390)", After(output, "hit Far 20", 1));
        // Lifting the plant with V and walking 1 s gives the plain 4.3 + 2.2 = 6.5.
        Assert.Contains("Local at (0.0, 0.0, 6.5)", After(output, "where", 1));
        // The hauler's special takes the heavy item into the hands and stows it again for the suit gun.
        Assert.Contains("[hud] wields Power Cell (InLevelCarry)", After(output, "tap V", 2));
        // The third and fourth V taps are the hauler's, made after moving from the bastion into
        // it.
        Assert.Contains("[hud] wields Machine Gun (GearSpecial)", After(output, "tap V", 3));
    }

    /// <summary>
    /// The smallest spec the tests build on. DamageReduction 0.2, Magazine 10 and Reserve 20 are
    /// the values the damage, ammo and override tests count against.
    /// </summary>
    private const string Base = "\"Model\":\"Frames:exosuit\",\"Armor\":100,\"DamageReduction\":0.2,\"Weapon\":{\"Gear\":5,\"Magazine\":10,\"Reserve\":20}";

    /// <summary>
    /// Joins Base and more into one object. A key in more can repeat one in Base, as the Model and
    /// Weapon rows do.
    /// </summary>
    private static FrameSpec Spec(string more = "")
    {
        using var document = JsonDocument.Parse("{" + Base + more + "}");
        return FrameSpecParser.Parse(document.RootElement);
    }

    /// <summary>
    /// Field paths use dots and zero-based indexes. For the two special clashes the field named is
    /// Siege and CarryHeavy, whichever comes first in the text. A Launcher Position of [0,0,5] is
    /// refused, while [0,0,0] is taken elsewhere.
    /// </summary>
    [Theory]
    [InlineData(",\"Boost\":{\"Seconds\":1,\"SpeedMultiplier\":2,\"Cooldown\":1},\"Siege\":{}", "Siege")]
    [InlineData(",\"CarryHeavy\":true,\"Boost\":{}", "CarryHeavy")]
    [InlineData(",\"Shield\":{\"Capacity\":5,\"RegenRate\":1,\"WhileSieged\":true}", "Shield.WhileSieged")]
    [InlineData(",\"Wings\":1", "Wings")]
    [InlineData(",\"Model\":\"exosuit\"", "Model")]
    [InlineData(",\"Weapon\":{\"Gear\":5,\"Magazine\":10,\"RecoilMultiplier\":1.5}", "Weapon.RecoilMultiplier")]
    [InlineData(",\"Siege\":{\"DamageMultiplier\":0.5}", "Siege.DamageMultiplier")]
    [InlineData(",\"Shell\":[{\"Bone\":\"chest\",\"Body\":\"Tail\"}]", "Shell[0].Body")]
    [InlineData(",\"Shell\":[{\"Bone\":\"a\",\"Body\":\"Chest\"},{\"Bone\":\"b\",\"Body\":\"Chest\"}]", "Shell[1].Body")]
    [InlineData(",\"Opening\":{\"Parts\":[{\"Node\":\"a\"},{\"Node\":\"a\"}]}", "Opening.Parts[1].Node")]
    [InlineData(",\"Opening\":{\"Parts\":[{\"Node\":\"a\",\"Seam\":1}]}", "Opening.Parts[0].Seam")]
    [InlineData(",\"Rockets\":{\"Damage\":5}", "Rockets.Launcher")]
    [InlineData(",\"Rockets\":{\"Damage\":5,\"Launcher\":{\"Pod\":\"F:p\",\"Round\":\"F:r\",\"Bone\":\"b\",\"Position\":[0,0,5],\"Rotation\":[0,0,0]}}", "Rockets.Launcher.Position")]
    [InlineData(",\"Light\":{\"Colour\":\"red\"}", "Light.Colour")]
    public void TheSpecParserNamesTheFirstBadOrClashingField(string more, string field) =>
        Assert.Equal(field, Assert.Throws<StrictJsonException>(() => Spec(more)).Field);

    [Fact]
    public void TheHostGatesBoardingLeavingAndTheSpecials()
    {
        // The spec has Siege but no Boost, which is why CanBoost answers NoSpecial below.
        var r = new FrameRecord(1, 2, Spec(",\"Siege\":{\"DeploySeconds\":1}"));
        r.State = FrameState.Idle;
        Assert.Equal(FrameRejection.None, FrameRules.CanEnter(r, 1.5f, false, false));
        // A NaN distance gives TooFar, not None.
        Assert.Equal(FrameRejection.TooFar, FrameRules.CanEnter(r, float.NaN, false, false));
        Assert.Equal(FrameRejection.AlreadyPiloting, FrameRules.CanEnter(r, 1f, true, false));
        Assert.Equal(FrameRejection.PilotDown, FrameRules.CanEnter(r, 1f, false, true));
        // Pilot 7 starts climbing in at time 10. Until EnterSeconds pass, the suit is not Idle,
        // and CanExit does not yet count 7 as its pilot.
        FrameRules.Enter(r, 7, 10f);
        Assert.Equal(FrameRejection.NotIdle, FrameRules.CanEnter(r, 1f, false, false));
        Assert.Equal(FrameRejection.NotPilot, FrameRules.CanExit(r, 7));   // still climbing in
        // Tick at exactly 10 plus EnterSeconds returns true and finishes the climb-in; Drive reads
        // 1 after it.
        Assert.True(FrameRules.Tick(r, 10f + FrameSequence.EnterSeconds, out _));
        Assert.Equal((FrameState.Piloted, 1u), (r.State, r.Drive));
        // Ammo reports only from the pilot, within what the suit carries.
        Assert.False(FrameRules.ReportAmmo(r, 8, 5, 5));
        // 11 is over the spec's Magazine of 10 and -1 is below zero; 4 with the full reserve of 20
        // passes.
        Assert.False(FrameRules.ReportAmmo(r, 7, 11, 20));
        Assert.False(FrameRules.ReportAmmo(r, 7, -1, 0));
        Assert.True(FrameRules.ReportAmmo(r, 7, 4, 20));
        // Planting stops the suit and holds the pilot in until it is lifted; it plants once.
        Assert.Equal(FrameRejection.NoSpecial, FrameRules.CanBoost(r, 7, 20f));
        // Planting at 20 with DeploySeconds 1 means that until 21 the pilot cannot leave, another
        // siege request is Cooling and speed is 0.
        Assert.True(FrameRules.SetSiege(r, 20f, true));
        Assert.Equal((FrameRejection.Planted, FrameRejection.Cooling, 0f),
            (FrameRules.CanExit(r, 7), FrameRules.CanSiege(r, 7), FrameRules.SpeedMultiplier(r, 20f)));
        FrameRules.Tick(r, 21f, out _);
        Assert.True(r.Sieged);
        // Once planted, a second plant is refused, and lifting it at 22 is accepted.
        Assert.False(FrameRules.SetSiege(r, 21f, true));
        Assert.True(FrameRules.SetSiege(r, 22f, false));
        // Exit at 23 finishes after ExitSeconds and leaves the suit Idle and empty.
        FrameRules.Exit(r, 23f, 1, 0, 1, 90);
        FrameRules.Tick(r, 23f + FrameSequence.ExitSeconds, out _);
        Assert.Equal((FrameState.Idle, false), (r.State, r.HasPilot));

        var b = new FrameRecord(1, 3, Spec(",\"Boost\":{\"Seconds\":2,\"SpeedMultiplier\":2,\"Cooldown\":5},\"Rockets\":{\"Damage\":5,\"Cooldown\":8,"
            + "\"Launcher\":{\"Pod\":\"F:p\",\"Round\":\"F:r\",\"Bone\":\"b\",\"Position\":[0,0,0],\"Rotation\":[0,0,0]}}"));
        b.State = FrameState.Idle;
        FrameRules.Enter(b, 7, 0f);
        FrameRules.Tick(b, 5f, out _);
        // A 2 s boost at 10 ends at 12, and the 5 s Cooldown runs from that end. So at 16.9 the
        // boost is Cooling, and at 17 it is free again.
        FrameRules.Boost(b, 10f);
        // 1.1 is the same suit pace that scales walking, doubled by the boost.
        Assert.Equal(1.1f * 2f, FrameRules.SpeedMultiplier(b, 11f));
        Assert.Equal(FrameRejection.Charging, FrameRules.CanBoost(b, 7, 11f));
        Assert.Equal(FrameRejection.Cooling, FrameRules.CanBoost(b, 7, 16.9f));
        Assert.Equal(FrameRejection.None, FrameRules.CanBoost(b, 7, 17f));
        // Rockets fired at 20 with Cooldown 8 stay Cooling through 27.9.
        Assert.Equal(FrameRejection.None, FrameRules.Rockets(b, 7, 20f));
        Assert.Equal(FrameRejection.Cooling, FrameRules.Rockets(b, 7, 27.9f));
        Assert.False(FrameRules.RocketsClear(b.Spec.Rockets!, b.Spec.Rockets!.Radius));
    }

    [Fact]
    public void ArmourTakesHitsLessItsReductionsAndTheBarrierRisesAgainAtItsFraction()
    {
        // Armour 100 with a 0.2 reduction, planted at once with another 0.5. The 20 barrier waits
        // 2 s after a hit, regains 10 per second and rises again at half.
        var r = new FrameRecord(1, 2, Spec(",\"Siege\":{\"DeploySeconds\":0,\"DamageReduction\":0.5},"
            + "\"Shield\":{\"Capacity\":20,\"RegenDelay\":2,\"RegenRate\":10,\"RaiseFraction\":0.5,\"WhileSieged\":true}"));
        r.State = FrameState.Piloted;
        r.Pilot = 7;
        FrameRules.SetSiege(r, 0f, true);
        // Damage goes straight to the armour, not the barrier, and returns false while the suit
        // survives.
        Assert.False(FrameRules.Damage(r, 50f, 1f));
        Assert.Equal(80f, r.Armor);                                      // 50 x 0.8 x 0.5
        // The dome shelters a target inside from a shooter outside, not the other way round.
        Assert.True(FrameRules.Shelters(r, 0, 0, 0, 1, 1, 0, 10, 1, 0));
        Assert.False(FrameRules.Shelters(r, 0, 0, 0, 10, 1, 0, 1, 1, 0));
        // 15 of the barrier's 20 leaves 5 and returns false; the second 15 breaks it and returns
        // true.
        Assert.False(FrameRules.ShieldHit(r, 15f, 1f));
        Assert.True(FrameRules.ShieldHit(r, 15f, 1f));
        Assert.False(FrameRules.BarrierUp(r));
        // Regen waits RegenDelay after the hit at 1, so nothing happens at 2.9 and it starts at 3.
        // Half a second at 10 per second gives 5.
        Assert.False(FrameRules.RegenShield(r, 2.9f, 0.5f));
        Assert.True(FrameRules.RegenShield(r, 3f, 0.5f));
        Assert.False(r.ShieldUp);                                        // 5 of the 10 it rises at
        // Another 0.5 s makes 10, half of 20, and the barrier is up again.
        FrameRules.RegenShield(r, 3.5f, 0.5f);
        Assert.True(FrameRules.BarrierUp(r));
        // 1000 destroys the suit, throws out the pilot and lifts the plant; after that, a wreck
        // takes no further damage.
        Assert.True(FrameRules.Damage(r, 1000f, 4f));
        Assert.Equal((FrameState.Destroyed, 0f, false, false), (r.State, r.Armor, r.HasPilot, r.Sieged));
        Assert.False(FrameRules.Damage(r, 10f, 5f));
        // The wreck is removed at exactly WreckSeconds after it fell, and not 0.1 s before.
        FrameRules.Tick(r, 4f + FrameRules.WreckSeconds - 0.1f, out bool early);
        FrameRules.Tick(r, 4f + FrameRules.WreckSeconds, out bool removed);
        Assert.Equal((false, true), (early, removed));
    }

    [Fact]
    public void TheStateTravelsAsTimeLeftAndAnOldOrBrokenStateIsRefused()
    {
        FrameSpec spec = Spec(",\"Boost\":{\"Seconds\":2,\"SpeedMultiplier\":2,\"Cooldown\":5}");
        // Authority and Sequence decide which messages a client accepts.
        var host = new FrameRecord(1, 2, spec) { State = FrameState.Piloted, Pilot = 7, Authority = 100, Sequence = 5 };
        FrameRules.Boost(host, 100f);
        // The boost at 100 ends at 102 and is ready at 107. Sent at 101, these travel as 1 s and 6
        // s left, which the client turns into 6 and 11 on its clock of 5.
        FrameStateMessage sent = FrameStateMessage.From(host, 101f, FrameEjection.None);
        var client = new FrameRecord(1, 2, spec);
        Assert.True(sent.ApplyTo(client, 5f));
        Assert.Equal((FrameState.Piloted, 7ul, 6f, 11f), (client.State, client.Pilot, client.BoostEndsAt, client.BoostReadyAt));
        Assert.False(sent.ApplyTo(client, 5f));                          // the same host's state again
        FrameStateMessage migrated = sent with { Authority = 200, Sequence = 1 };
        Assert.True(migrated.ApplyTo(client, 5f));                       // a new host's, whatever its number
        // Each broken message takes a new Authority, which the ordering check lets through, so the
        // bad field is the only cause of refusal.
        foreach (FrameStateMessage bad in new[] { sent with { Authority = 300, Armor = float.NaN }, sent with { Authority = 300, State = 9 },
                     sent with { Authority = 300, Ejection = 9 }, sent with { Authority = 300, Magazine = -1 },
                     sent with { Authority = 300, Spec = sent.Spec + 1 } })
            Assert.False(bad.ApplyTo(client, 5f));
    }

    [Fact]
    public void ACheckpointLeavesWrecksOutAndRestoresEmptySuitsAboveEverySentState()
    {
        // On restore the spec is found by FrameSpecKey.Of, so the dictionary built here is what
        // lets the copy load.
        FrameSpec spec = Spec(",\"Siege\":{}");
        var ridden = new FrameRecord(1, 2, spec) { State = FrameState.Piloted, Pilot = 7, Sieged = true, Armor = 60, Sequence = 9, Authority = 100 };
        var wreck = new FrameRecord(1, 3, spec) { State = FrameState.Destroyed, Authority = 100 };
        byte[] copy = FrameCheckpoint.Capture(new[] { ridden, wreck }, 50f);
        var specs = new Dictionary<ulong, FrameSpec> { [FrameSpecKey.Of(spec)] = spec };
        // Only the ridden suit comes back. The wreck is dropped, pilot and plant are cleared and
        // armour 60 is kept. Its Sequence becomes 21, above both the 20 passed in and its own 9.
        FrameRecord restored = Assert.Single(FrameCheckpoint.Restore(copy, specs, 0f, 20));
        Assert.Equal((2u, FrameState.Idle, false, false, 60f, 21u),
            (restored.ThrowId, restored.State, restored.HasPilot, restored.Sieged, restored.Armor, restored.Sequence));
        // A copy one byte short, or one whose spec key is missing from the dictionary, throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => FrameCheckpoint.Restore(copy[..^1], specs, 0f, 0));
        Assert.Throws<InvalidOperationException>(() => FrameCheckpoint.Restore(copy, new Dictionary<ulong, FrameSpec>(), 0f, 0));
    }

    [Fact]
    public void ACallMayOnlyLowerTheSuitsArmourAndMagazine()
    {
        var payload = new FramesPayload();
        FrameSpec spec = Spec();
        // Null means accepted. Armor equal to the spec's 100 and Magazine 1 are allowed, and
        // Reserve 500 passes though the spec's Reserve is 20.
        Assert.Null(payload.CheckOverrides(spec, new Dictionary<string, double> { ["Armor"] = 100, ["Magazine"] = 1, ["Reserve"] = 500 }));
        // A refusal is a message that starts with the field name and a colon.
        Assert.StartsWith("Armor:", payload.CheckOverrides(spec, new Dictionary<string, double> { ["Armor"] = 101 }));
        Assert.StartsWith("Magazine:", payload.CheckOverrides(spec, new Dictionary<string, double> { ["Magazine"] = 11 }));
    }

    [Fact]
    public void TheSprintHeatsUpOverheatsAndMustCoolRightDown()
    {
        var heat = new SprintHeat();
        var movement = new MovementSpec(1f, 1.5f, 1f, 1f, 2f);
        // With these settings 0.5 s of sprint is allowed, and a second 0.5 s fills the heat, so
        // Step returns false.
        Assert.True(heat.Step(movement, true, 0.5f));
        Assert.False(heat.Step(movement, true, 0.5f));                   // full: overheated
        Assert.False(heat.Step(movement, true, 1f));                     // cooling to 0.5, still overheated
        Assert.False(heat.Step(movement, false, 1f));
        // Step only allows sprinting again after a further 1 s without it, following the
        // overheated sprint step.
        Assert.True(heat.Step(movement, true, 0.1f));
    }

    [Fact]
    public void EveryBodyBoneTheParserTakesHasARigBoneAndArmPiecesDoNotWiden()
    {
        // One shell entry for each FrameBodyBone value, named after that value, so every bone in
        // the enum is covered.
        var shell = Enum.GetValues<FrameBodyBone>().Select(bone => new ShellBone(bone.ToString(), bone)).ToArray();
        // ShellBones answers per shell entry in the same order, so each lookup indexes it by the
        // entry's position.
        var wear = FrameBodyRig.ShellBones(shell);
        Assert.False(wear[Array.IndexOf(shell.Select(s => s.Body).ToArray(), FrameBodyBone.LeftLowerArm)].Widens);
        Assert.True(wear[Array.IndexOf(shell.Select(s => s.Body).ToArray(), FrameBodyBone.RightUpperLeg)].Widens);
    }
}
