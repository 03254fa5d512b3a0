/*
 * Loads deployable call-ins through the host and plays one level with them. The level test writes
 * a second plug-in's model pack and a deployables file into a fresh host folder, so model lookups
 * across packs are exercised along with scanning, fog clearing, mine laying and glue. The other
 * tests call DeployableSpec.Parse and MineWire directly, with no host. They check which keys each
 * kind takes, how each kind's timings are derived, and how a mine record encodes and refuses bad
 * input.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using ForgeCore;
using ForgeOrdnance.Arsenal;
using Xunit;

namespace ForgeOrdnance.Tests;

public class DeployableTests
{
    [Fact]
    public void ScannerTagsWhatIsAwakeFloodlightClearsFogAndDispensersLayMinesAndGlue()
    {
        // Another plug-in's art pack with a dispenser (its column, plates and mounts) and a mine.
        string folder = HostRun.Fresh(), plugins = Path.Combine(folder, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        // The dispenser model gets a column part with plate1 to plate3 and mount1 to mount3 under
        // it. The mine model has no parts, which is why the last entry below fails.
        File.WriteAllText(Path.Combine(plugins, "Kit.bundle"), "{\"models\":{\"dispenser\":{\"column\":[0,0.6,0]," +
            string.Join(",", Enumerable.Range(1, 3).Select(i => $"\"column/plate{i}\":[0,0.4,0],\"column/mount{i}\":[0,0.5,0]")) +
            "},\"mine\":{}}}");
        // Each device id is the first and fourth arguments joined by a dot, as the script's
        // dep.scan and dep.mines show. The mines dispenser has Count 3 over Rounds 2, and that
        // product is the six landings counted below.
        string content = "[" + string.Join(",",
            HostRun.CallIn("dep", "Defensive", "arsenal.Deployable", "scan", "\"Kind\":\"Scanner\",\"Head\":\"Arsenal:stasis-emitter\",\"Range\":20"),
            HostRun.CallIn("dep", "Defensive", "arsenal.Deployable", "light", "\"Kind\":\"Floodlight\",\"Head\":\"Arsenal:gas-canister\",\"FogRadius\":12,\"Lifetime\":15"),
            HostRun.CallIn("dep", "Defensive", "arsenal.Deployable", "mines", "\"Kind\":\"Dispenser\",\"Head\":\"Kit:dispenser\",\"Munition\":\"Kit:mine\",\"Count\":3,\"Rounds\":2," +
                "\"Damage\":30,\"TriggerRadius\":10,\"MinRange\":3,\"MaxRange\":6"),
            HostRun.CallIn("dep", "Defensive", "arsenal.Deployable", "glue", "\"Kind\":\"Dispenser\",\"Head\":\"Kit:dispenser\",\"Count\":1,\"Rounds\":1,\"Spray\":12," +
                "\"SpraySpeed\":2,\"TriggerRadius\":3,\"MinRange\":0,\"MaxRange\":1"),
            HostRun.CallIn("dep", "Defensive", "arsenal.Deployable", "flat", "\"Kind\":\"Dispenser\",\"Head\":\"Kit:mine\",\"Damage\":5")) + "]";
        // Walking wakes the enemy near by; one area of the level per device.
        string output = HostRun.Play("""
            level A1 6
            enemy Striker 0 0 12 100
            enemy Far 0 0 30 100
            enemy Sleeper 6 0 4 100
            move 0 0 11
            hold W 0.3
            move 0 0 29
            hold W 0.3
            move 0 0 0
            control PlaceAhead dep.scan 4 drop
            wait 12
            move 0 0 40
            control PlaceAhead dep.light 4 drop
            wait 20
            move 0 0 50
            control PlaceAhead dep.mines 6 drop
            wait 25
            enemy Mined 0 0 56 500
            wait 8
            move 0 0 70
            control PlaceAhead dep.glue 6 drop
            wait 20
            enemy Glued 0.5 0 76 100
            wait 6
            """, folder, ("deployables.forge", content));

        // The fifth entry, index 4, is refused because its dispenser head is the part-less mine
        // model. The asserts that follow show the other four still load and work.
        Assert.Contains("deployables.forge [4] Payload.Head: the model Kit:mine has no part named column", output);
        // The scanner tags the awake enemy in its range, not the one beyond it nor the sleeping one.
        Assert.Contains("[sound] radar.sweep", output);
        // The scanner stands 4 m ahead of the origin, at z 4, with Range 20. Striker at z 12 is 8
        // m off and was woken by the first walk. Far at z 30 is 26 m off, and Sleeper is 6 m off
        // but never walked near.
        Assert.Contains("[hud] Striker tagged", output);
        Assert.DoesNotContain("Far tagged", output);
        Assert.DoesNotContain("Sleeper tagged", output);
        // The floodlight lights, stands the game's fog repeller at its FogRadius, and takes it back at the end.
        Assert.Contains("[fx] light on at (0, 0.75, 44) range 30", output);
        Assert.Contains("[world] fog repeller clears fog within 12 m", output);
        // The light stands 4 m ahead of the player at z 40. The 20 s wait outlasts its 15 s
        // Lifetime, which is why the repeller's despawn appears.
        Assert.Contains("[world] Fog Repeller despawned", output);
        // Six mines land around the dispenser and burst near the enemy; a glue pod sprays it fast.
        Assert.Equal(6, HostRun.Count(output, "[sound] mine.land"));
        // Mined appears at the dispenser's own spot, z 56, after the mines have landed. Its 500
        // health outlives six 30-damage bursts (180 in all), so every burst prints a hit.
        Assert.Equal(6, HostRun.Count(output, "Mined takes"));
        Assert.Contains("[fx] foam.spray", output);
        // Glued stands half a metre from the glue dispenser at z 76, inside its 3 m TriggerRadius.
        Assert.Contains("[world] Glued is glued", output);
        // This is checked over the whole output, so no device in any phase may report a failure.
        Assert.DoesNotContain("device failed", output);
    }

    /// <summary>
    /// A null second value means the JSON must parse; otherwise it names the field the
    /// StrictJsonException must carry. The second row shows that a Type key is tolerated and that a
    /// dispenser with Spray but no Damage is taken, while a bare dispenser is refused at Damage.
    /// Count 6 with Rounds 6 passes, and Rounds 7 is refused.
    /// </summary>
    [Theory]
    [InlineData("""{"Kind":"Scanner","Head":"Kit:radar","RiseSeconds":2}""", null)]
    [InlineData("""{"Type":"arsenal.Deployable","Kind":"Dispenser","Head":"Kit:d","Spray":4,"Count":6,"Rounds":6}""", null)]
    [InlineData("""[]""", "Payload")]
    [InlineData("""{"Head":"Kit:radar"}""", "Kind")]
    [InlineData("""{"Kind":"Lamp","Head":"Kit:radar"}""", "Kind")]
    [InlineData("""{"Kind":"Scanner"}""", "Head")]
    [InlineData("""{"Kind":"Scanner","Head":"radar"}""", "Head")]
    [InlineData("""{"Kind":"Floodlight","Head":"Kit:lamp","Range":5}""", "Range")]
    [InlineData("""{"Kind":"Floodlight","Head":"Kit:lamp","Lifetime":5}""", "Lifetime")]
    [InlineData("""{"Kind":"Scanner","Head":"Kit:radar","Scan":0.1}""", "Scan")]
    [InlineData("""{"Kind":"Dispenser","Head":"Kit:d","Damage":5,"Count":6,"Rounds":7}""", "Rounds")]
    [InlineData("""{"Kind":"Dispenser","Head":"Kit:d"}""", "Damage")]
    [InlineData("""{"Kind":"Dispenser","Head":"Kit:d","Damage":5,"MinRange":8,"MaxRange":4}""", "MaxRange")]
    [InlineData("""{"Kind":"Dispenser","Head":"Kit:d","Damage":5,"Munition":"mine"}""", "Munition")]
    public void ADeployableTakesOnlyItsKindsKeysInRange(string json, string? refused)
    {
        using var document = JsonDocument.Parse(json);
        // Record.Exception captures the exception instead of throwing it, so accepted and refused
        // rows take one path.
        var error = Record.Exception(() => DeployableSpec.Parse(document.RootElement));
        // For a refused row, IsAssignableFrom also fails the test if nothing was thrown or another
        // exception type came out.
        if (refused is null) Assert.Null(error);
        else Assert.Equal(refused, Assert.IsAssignableFrom<StrictJsonException>(error).Field);
    }

    [Fact]
    public void EachKindWorksForItsOwnTime()
    {
        // The JsonDocument is disposed on return, and the asserts read only the returned spec.
        DeployableSpec Parse(string json)
        {
            using var document = JsonDocument.Parse(json);
            return DeployableSpec.Parse(document.RootElement);
        }
        // A dispenser works its rounds (open twice, spin, stop; a reload between), then its field lies for Lifetime.
        var dispenser = Parse("""{"Kind":"Dispenser","Head":"Kit:d","Damage":5,"Rounds":3,"OpenSeconds":1,"SpinSeconds":2,"ReloadSeconds":1,"Lifetime":60}""");
        // 4.35 s per round is the two 1 s opens and the 2 s spin (4 s), with the stop making up
        // the last 0.35 s.
        Assert.Equal(4.35f, dispenser.RoundSeconds, 4);
        // Every round but the last is followed by the 1 s reload, so three rounds take 2 × (4.35 +
        // 1) + 4.35 = 15.05 s.
        Assert.Equal(2 * 5.35f + 4.35f, dispenser.WorkSeconds, 4);
        // For a dispenser, Lifetime becomes the field's time rather than the working time, and
        // work starts with no delay.
        Assert.Equal((60f, 0f), (dispenser.FieldSeconds, dispenser.WorkDelay));
        // A scanner works its Lifetime, from the end of its unfold; no field stays after it.
        var scanner = Parse("""{"Kind":"Scanner","Head":"Kit:radar","Lifetime":30,"UnfoldSeconds":2}""");
        // For a scanner, Lifetime is the working time and UnfoldSeconds is the delay before it.
        Assert.Equal((30f, 2f, 0f), (scanner.WorkSeconds, scanner.WorkDelay, scanner.FieldSeconds));
    }

    [Fact]
    public void AMineRecordReadsBackAndMalformedOnesAreRefused()
    {
        // Three mines, given as x, y, z triples.
        float[] at = { 10f, 1f, 20f, -30f, 0f, 50f, 9f, 1.5f, 21f };
        // Count 3, the masks 0b101 and 0b001 and definition 0xABCD are all read back exactly
        // below.
        byte[] sent = MineWire.Encode(at, 3, 0b101, 0b001, 10f, 0.5f, 20f, 0xABCD);
        Assert.True(MineWire.TryDecode(sent, out var read, out int count, out ulong lying, out ulong burst, out uint definition));
        Assert.Equal((3, 0b101UL, 0b001UL, 0xABCDu), (count, lying, burst, definition));
        // Positions come back within 0.03 of what was sent, so the encoding need not keep floats
        // exactly.
        Assert.All(Enumerable.Range(0, 9), i => Assert.Equal(at[i], read[i], 0.03f));

        Assert.False(MineWire.TryDecode(sent[..^1], out _, out _, out _, out _, out _));       // a word cut short
        // A header with none of its three announced mines behind it is refused.
        Assert.False(MineWire.TryDecode(sent[..MineWire.HeaderBytes], out _, out _, out _, out _, out _));
        // A record of 37 mines is refused even when its position array matches the count.
        Assert.False(MineWire.TryDecode(MineWire.Encode(new float[37 * 3], 37, 0, 0, 0, 0, 0, 1), out _, out _, out _, out _, out _));
        // A NaN in the first float after the masks makes the whole record refused.
        Assert.False(MineWire.TryDecode(MineWire.Encode(at, 3, 0, 0, float.NaN, 0, 0, 1), out _, out _, out _, out _, out _));
    }
}
