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
    private const string Walker = """
        "Model": "Frames:exosuit", "Armor": 400, "Weapon": { "Gear": 5, "Magazine": 60, "Reserve": 240 },
        "Boost": { "Seconds": 2, "SpeedMultiplier": 2, "Cooldown": 6, "Shove": 10 }, "Scan": { "Radius": 30, "Interval": 3 },
        "Shield": { "Capacity": 50, "RegenRate": 10 }, "Opening": { "Parts": [{ "Node": "plate.back.L" }, { "Node": "plate.back.R", "Seam": true }] },
        "Shell": [{ "Bone": "chest", "Body": "Chest" }, { "Bone": "upperarm.L", "Body": "LeftUpperArm" }, { "Bone": "thigh.R", "Body": "RightUpperLeg" }],
        "Rockets": { "Salvo": 2, "Damage": 30, "Launcher": { "Pod": "Frames:exosuit-pod", "Round": "Frames:exosuit-round", "Bone": "pod", "Position": [0, 0, 0], "Rotation": [0, 0, 0] } }
        """;

    private static string Suit(string id, string code, string payload) =>
        $"{{\"Id\":\"x.{id}\",\"Name\":\"{id}\",\"Category\":\"Exosuit\",\"Code\":[{code}],\"Uses\":2,\"Cooldown\":0," +
        $"\"CallInDelay\":5,\"Payload\":{{\"Type\":\"frames.Exosuit\",{payload}}}}}";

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
        string output = HostRun.Play("lobby Loadout\npick entry 2\nlevel A1 3\npress Mouse3\ntap UpArrow\ntap UpArrow\n"
            + "tap DownArrow\nrelease Mouse3\ntap Mouse0\nwait 12\ncontrol Suits\nmove 0 0 11\naim 180 0\nhold E 1.2\n"
            + "control Suits\nmove 0 0 9.1\naim 0 0\nhold E 1.2\nwait 5\ncontrol Suits\n", Suits);
        System.IO.File.WriteAllText("/tmp/exo/out-" + new System.Diagnostics.StackTrace().GetFrame(0)!.GetMethod()!.Name + ".txt", output); // DEBUG
        Assert.DoesNotContain("failed", output);
        // The drop falls onto the beacon, its landing heard as far as twice the game's movement detection.
        Assert.Contains("[sound] noise at (0, 0, 9.9) r=12", output);
        Assert.Contains("suit 1 Idle armor=400 magazine=60 reserve=240 at 0.0,0.0,9.9", After(output, "control Suits"));
        // From the front the prompt points behind the suit, and holding Use does nothing.
        Assert.Contains("prompt Board: board.header - board.behind", After(output, "hold E"));
        Assert.Contains("suit 1 Idle", After(output, "control Suits", 1));
        string boarded = After(output, "hold E", 1) + After(output, "wait 5");
        Assert.Contains("[sound] ui.hold_complete", boarded);
        Assert.Contains("[fx] first-person Frames:exosuit worn", boarded);
        Assert.Contains("[hud] Armor: 10/10 (400) barrier 50", boarded);
        Assert.Contains("[hud] Special: [V] special.charge ready", boarded);
        Assert.Contains("[hud] Rockets: [B] hud.rockets ready", boarded);
        Assert.Contains("[sound] exo.voice_ready", boarded);
        Assert.Contains("suit 1 Piloted pilot=local", After(output, "control Suits", 2));
    }

    [Fact]
    public void ThePilotMovesAtTheSuitsPaceFiresItsGunAndUsesItsKit()
    {
        string output = HostRun.Play("level A1 3\nenemy Ram 0 0 20 500\nenemy Target 0 0 40 500\ngear GearSpecial 4 100\ntap Q\n"
            + "control PlaceAhead x.walker 4 direct\n" + Board + "hold W 1\nwhere\npress LeftShift\nhold W 1\nrelease LeftShift\n"
            + "where\nhold Mouse0 0.3\ntap Q\ntap V\nwait 2.5\nwhere\naim 0 3\ntap B\nwait 3\ncontrol Suits\n", Suits);
        System.IO.File.WriteAllText("/tmp/exo/out-" + new System.Diagnostics.StackTrace().GetFrame(0)!.GetMethod()!.Name + ".txt", output); // DEBUG
        // Walk 2 m/s x1.1; run 4 m/s x1.1 x1.2 while the sprint heats up; stamina stays full.
        Assert.Contains("Local at (0.0, 0.0, 6.5) stamina 1.00", After(output, "where"));
        Assert.Contains("Local at (0.0, 0.0, 11.8) stamina 1.00", After(output, "where", 1));
        // The suit's gun stands in the special slot in place of the pilot's own, and swaps back with Q.
        Assert.Contains("[hud] wields Machine Gun (GearSpecial)", output);
        Assert.Contains("Machine Gun fires (59 left)", After(output, "hold Mouse0"));
        Assert.Contains("[hud] wields Shotgun (GearSpecial)", After(output, "tap Q", 1));
        // The charge runs at twice the walk, hands-free, and shoves what it meets; the scan tags the roused.
        Assert.Contains("Local at (0.0, 0.0, 20.0)", After(output, "where", 2));
        Assert.Contains("Ram takes 10 melee damage", output);
        Assert.Contains("[hud] Ram tagged", output);
        // The salvo flies at the aim and only the host's shells hurt.
        Assert.Contains("[hud] Rockets: [B] hud.rockets 12s", After(output, "tap B"));
        Assert.Equal(2, After(output, "wait 3").Split("\n").Count(line => line.StartsWith("[world] Target takes") && line.Contains("explosion")));
        // The rounds the gun spent reached the host.
        Assert.Contains("Piloted pilot=local armor=400 magazine=57 reserve=240", After(output, "control Suits"));
    }

    [Fact]
    public void TheBarrierTakesHitsThenTheArmourUntilTheWreckEjectsItsPilot()
    {
        string output = HostRun.Play("level A1 3\nenemy Far 8 0 30 30\ncontrol PlaceAhead x.walker 4 direct Armor=100\n" + Board
            + "hit Far 10\nshoot Far 5\nwait 3\nhit Far 60\nhit Far 40\ncontrol Suits\nhit Far 80\nwait 1\nwhere\ncontrol Suits\nwait 12\n"
            + "control Suits\n", Suits);
        System.IO.File.WriteAllText("/tmp/exo/out-" + new System.Diagnostics.StackTrace().GetFrame(0)!.GetMethod()!.Name + ".txt", output); // DEBUG
        Assert.Contains("[hud] Armor: 3/10 (100) critical barrier 40", After(output, "hit Far 10"));
        Assert.Contains("barrier 35", After(output, "wait 3"));
        Assert.Contains("[sound] exo.shield_down", After(output, "hit Far 60"));
        Assert.Contains("[hud] Armor: 2/10 (60) critical barrier 0", After(output, "hit Far 40"));
        Assert.Contains("Piloted pilot=local armor=60", After(output, "control Suits"));
        Assert.Contains("banner.destroyed", After(output, "hit Far 80"));
        Assert.Contains("[fx] PlayerAgent Local shown again", After(output, "hit Far 80"));
        Assert.Contains("stamina 1.00 health 25", After(output, "where"));
        Assert.Contains("Destroyed armor=0", After(output, "control Suits", 1));
        Assert.Contains("no suits", After(output, "control Suits", 2));
    }

    [Fact]
    public void TheExitKeyLeavesTheSuitStandingAndSuitsOutlastACheckpointReloadAndAHostChange()
    {
        string output = HostRun.Play("level A1 3\ngear GearSpecial 4 100\ntap Q\ncontrol PlaceAhead x.walker 4 direct Armor=300\n"
            + Board + "hold Mouse0 0.3\nwait 1\nevent CheckpointReached\nhold G 0.5\nhold G 1\nwait 4\ncontrol Suits\naim 90 0\n"
            + "control PlaceAhead x.bastion 4 direct\nwait 1\nevent CheckpointReloaded\nwait 1\ncontrol Suits\n" + Board
            + "event MasterChanged Other\nwait 1\ncontrol Suits\nevent MasterChanged Local\nevent MasterMigrated\nwait 1\n"
            + "control Suits\nhold G 1\nwait 4\ncontrol Suits\n", Suits);
        System.IO.File.WriteAllText("/tmp/exo/out-" + new System.Diagnostics.StackTrace().GetFrame(0)!.GetMethod()!.Name + ".txt", output); // DEBUG
        // A short hold does nothing; the full one climbs out, and the suit keeps the rounds its gun spent.
        Assert.Contains("[sound] ui.hold_cancel", After(output, "hold G 0.5"));
        Assert.Contains("[fx] Frames pilot 76561190000000001 plays PilotExit", After(output, "wait 4"));
        Assert.Contains("Idle armor=300 magazine=57 reserve=240 at 0.0,0.0,4.0", After(output, "control Suits"));
        // The reload brings back the suit as it stood, empty, and drops the one placed later.
        Assert.Matches(@"^control Suits\n\[control\] suit \d+ Idle armor=300 magazine=57 reserve=240 at 0\.0,0\.0,4\.0 distance=\S+$",
            After(output, "control Suits", 1));
        // Piloted through a host change and back, and still left by the exit key.
        Assert.Contains("Piloted pilot=local armor=300", After(output, "control Suits", 2));
        Assert.Contains("Piloted pilot=local armor=300", After(output, "control Suits", 3));
        Assert.Contains("Idle armor=300", After(output, "control Suits", 4));
    }

    [Fact]
    public void SiegePlantsTheSuitAndCarryHeavySwapsTheHeavyItem()
    {
        string output = HostRun.Play("level A1 3\nenemy Far 8 0 30 30\ngive 131\ngear GearSpecial 4 100\ntap Q\naim 90 0\n"
            + "control PlaceAhead x.hauler 4 direct\naim 0 0\ncontrol PlaceAhead x.bastion 4 direct\n" + Board
            + "tap V\nwait 1.5\nhold G 1\nhold W 1\nwhere\nhit Far 20\nhit Far 20\ntap V\nwait 0.5\nhold W 1\nwhere\n"
            + "hold G 1\nwait 4\nmove 3.2 0 0\naim 90 0\nhold E 1.2\nwait 5\ntap V\nwait 1\ntap V\nwait 1\n", Suits);
        System.IO.File.WriteAllText("/tmp/exo/out-" + new System.Diagnostics.StackTrace().GetFrame(0)!.GetMethod()!.Name + ".txt", output); // DEBUG
        // Planted: no walking and no way out, the barrier still stands, and the armour takes half.
        Assert.Contains("[sound] exo.siege_on", After(output, "wait 1.5"));
        Assert.Contains("refuse.planted", After(output, "hold G"));
        Assert.Contains("Local at (0.0, 0.0, 4.3)", After(output, "where"));
        Assert.Contains("barrier 0", After(output, "hit Far 20"));
        Assert.Contains("Armor: 10/10 (390)", After(output, "hit Far 20", 1));
        Assert.Contains("Local at (0.0, 0.0, 6.5)", After(output, "where", 1));
        // The hauler's special takes the heavy item into the hands and stows it again for the suit gun.
        Assert.Contains("[hud] wields Power Cell (InLevelCarry)", After(output, "tap V", 2));
        Assert.Contains("[hud] wields Machine Gun (GearSpecial)", After(output, "tap V", 3));
    }
}
