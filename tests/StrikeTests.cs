/*
 * Tests the arsenal strikes end to end and piece by piece. A scripted level calls in each strike
 * kind near its own enemy and reads the effects from the output. The JSON parser is fed keys that
 * a kind does or doesn't take and values inside or outside their ranges. Wire records are
 * round-tripped, truncated or altered to see which reads refuse them. Barrage planning is checked
 * against its spread, its duration and its seed. The play test depends on each call-in's z and
 * wait matching its enemy's z, so that strikes don't overlap.
 */
using System;
using System.Linq;
using System.Text.Json;
using ForgeCore;
using ForgeOrdnance.Arsenal;
using Xunit;

namespace ForgeOrdnance.Tests;

public class StrikeTests
{
    [Fact]
    public void EachStrikeKindMarksItsDangerAndHurtsWhoIsInside()
    {
        // Each CallIn builds one definition under prefix s, which the script then addresses as
        // s.beam, s.hunter and so on; the joined array becomes the content of strikes.forge.
        string content = "[" + string.Join(",",
            HostRun.CallIn("s", "Offensive", "arsenal.Strike", "beam", "\"Kind\":\"Beam\",\"Duration\":3,\"Tick\":0.5,\"TickDamage\":10"),
            HostRun.CallIn("s", "Offensive", "arsenal.Strike", "hunter", "\"Kind\":\"Hunter\""),
            HostRun.CallIn("s", "Offensive", "arsenal.Strike", "area", "\"Kind\":\"Area\",\"Shells\":3,\"Spread\":0,\"Duration\":1,\"Damage\":100"),
            HostRun.CallIn("s", "Offensive", "arsenal.Strike", "fire", "\"Kind\":\"Incendiary\",\"Damage\":250,\"Duration\":1"),
            HostRun.CallIn("s", "Offensive", "arsenal.Strike", "stasis", "\"Kind\":\"Stasis\",\"Duration\":1,\"ZoneRadius\":3"),
            HostRun.CallIn("s", "Offensive", "arsenal.Strike", "strafe", "\"Kind\":\"Strafe\",\"Length\":5")) + "]";
        // One area of the level per strike, so each hurts only its own enemy.
        string output = HostRun.Play("""
            level A1 6
            enemy beamed 0 0 10 1000
            control PlaceAhead s.beam 10 direct
            wait 6
            enemy hunted 0 0 18 3000
            control PlaceAhead s.hunter 14 direct
            wait 4
            enemy shelled 0 0 30 1000
            enemy spared 0 0 36 1000
            control PlaceAhead s.area 30 direct
            wait 3
            enemy burned 0 0 50 1000
            control PlaceAhead s.fire 50 direct
            wait 4
            enemy frozen 0 0 64 1000
            control PlaceAhead s.stasis 64 direct
            wait 3
            enemy strafed 0 0 77 1000
            control PlaceAhead s.strafe 75 direct
            wait 3
            """, ("strikes.forge", content));

        // Any error line fails the test before the individual effects are checked.
        Assert.DoesNotContain("[error]", output);
        // The beam cuts for its Duration: 3 s of 0.5 s ticks, then ends.
        Assert.Equal(6, HostRun.Count(output, "beamed takes 10 bullet damage"));
        Assert.Contains("[fx] beam off at (0, 0, 10)", output);
        // The hunter marks the largest enemy and hits it with its Damage.
        Assert.Contains("[fx] Focus marker at (0, 0.06, 18)", output);
        // The hunter's definition sets no Damage, so 1050 is what this kind uses when Damage is
        // absent.
        Assert.Contains("hunted takes 1050 explosion damage", output);
        // A barrage's danger disc shows before its shells land on whoever is inside it, not beside it.
        Assert.True(output.IndexOf("[fx] Marking marker at (0, 0, 30) radius 4.5") < output.IndexOf("shelled takes"));
        // Spread 0 puts all three shells on the centre at z 30, so shelled is hit once per shell,
        // while spared at z 36 is 6 m away, outside the 4.5 radius disc.
        Assert.Equal(3, HostRun.Count(output, "shelled takes 100 explosion damage"));
        Assert.DoesNotContain("spared takes", output);
        // An incendiary shell bursts with its Damage, then burns.
        Assert.Contains("[fx] Marking marker at (0, 0, 50) radius 6", output);
        // One strike gives two damage types: the 250 burst on landing, then 3-point fire ticks
        // from the burning field, both over the same radius 6 shown as the danger disc.
        Assert.Contains("burned takes 250 explosion damage", output);
        Assert.Contains("burned takes 3 fire damage", output);
        Assert.Contains("[fx] strike.fire field at (0, 0, 50) radius 6", output);
        // Stasis draws its ring at ZoneRadius 3, slows whoever is inside to 0.2 times speed and
        // leaves a field of the same radius.
        Assert.Contains("[fx] Ring marker at (0, 0, 64) radius 3", output);
        Assert.Contains("frozen is slowed to 0.2x", output);
        Assert.Contains("[fx] strike.stasis.field field at (0, 0, 64) radius 3", output);
        // The strafe is called at z 75 with Length 5, and the strip centre at 77.5 is 75 plus half
        // of 5, so the run starts at the call point and goes forward; strafed at 77 lies inside
        // it.
        Assert.Contains("[fx] Marking strip at (0, 0, 77.5) 4 wide, 5 long", output);
        Assert.Contains("strafed takes 150 bullet damage", output);
    }

    /// <summary>
    /// A null second value means the JSON must parse; otherwise the parser must refuse it and name
    /// that field. The cases cover keys a kind doesn't take, values out of range (Duration 0,
    /// fractional Shells, Rows 13, Damage 20001), an unknown or missing Kind, an array root, and a
    /// Type key that is tolerated.
    /// </summary>
    [Theory]
    [InlineData("""{"Kind":"Beam","Duration":3,"Tick":0.2,"Speed":4}""", null)]
    [InlineData("""{"Kind":"Hunter","Damage":50000,"BlastRadius":3}""", null)]
    [InlineData("""{"Type":"arsenal.Strike","Kind":"Incendiary","Damage":250,"ZoneRadius":6}""", null)]
    [InlineData("""{"Kind":"Beam","Damage":1}""", "Damage")]
    [InlineData("""{"Kind":"Hunter","Duration":5}""", "Duration")]
    [InlineData("""{"Kind":"Gas","Damage":80}""", "Damage")]
    [InlineData("""{"Kind":"Precision","Damage":20001}""", "Damage")]
    [InlineData("""{"Kind":"Gas","Duration":0}""", "Duration")]
    [InlineData("""{"Kind":"Area","Shells":2.5}""", "Shells")]
    [InlineData("""{"Kind":"Creeping","Rows":13}""", "Rows")]
    [InlineData("""{"Kind":"Nuke"}""", "Kind")]
    [InlineData("""{}""", "Kind")]
    [InlineData("""[]""", "Payload")]
    public void EachKindTakesOnlyItsOwnKeysInRange(string json, string? refused)
    {
        using var document = JsonDocument.Parse(json);
        // Record.Exception captures any throw, so one check serves both accepted and refused
        // inputs; a refusal has to be a StrictJsonException, not some other error.
        var error = Record.Exception(() => StrikeSpec.Parse(document.RootElement));
        if (refused is null) Assert.Null(error);
        else Assert.Equal(refused, Assert.IsAssignableFrom<StrictJsonException>(error).Field);
    }

    /// <summary>
    /// Each case pushes a kind's duration, spread, radius or length to a value the parser still
    /// accepts, then checks that the footprint survives the wire format unchanged.
    /// </summary>
    [Theory]
    [InlineData("""{"Kind":"Precision"}""")]
    [InlineData("""{"Kind":"Area","Duration":120,"Spread":60,"BlastRadius":30}""")]
    [InlineData("""{"Kind":"Creeping","Rows":12,"RowInterval":10,"Length":20}""")]
    [InlineData("""{"Kind":"Cluster","Duration":120,"Length":60}""")]
    [InlineData("""{"Kind":"Incendiary","Duration":120,"ZoneRadius":30}""")]
    [InlineData("""{"Kind":"Strafe","Length":100,"Speed":5}""")]
    public void TheLongestDangerTheParserAllowsStillReadsOnClients(string json)
    {
        using var document = JsonDocument.Parse(json);
        var spec = StrikeSpec.Parse(document.RootElement);
        // The longest call-in delay a definition may have.
        var footprint = StrikeFootprint.Of(spec, spec.Length, (float)DefinitionParser.MaxCallInDelay)!.Value;
        // The position 1, 2, 3 is arbitrary, but the direction 0, 1 is a unit vector, which
        // TryDanger requires.
        var sent = new DangerRecord(spec.Kind, 1, 2, 3, 0, 1, footprint);
        Assert.True(Wire.TryDanger(Wire.Danger(sent), out var read));
        Assert.Equal(footprint, read.Footprint);
    }

    [Fact]
    public void MalformedStrikeRecordsAreRefused()
    {
        // A lane that reads back fine serves as the baseline; each refused case below changes
        // exactly one thing in it or in its bytes.
        var lane = new StrikeFootprint(0, -2, 6, 3, 5);
        byte[] Danger(float dirX, float dirZ, StrikeFootprint f) => Wire.Danger(new DangerRecord(StrikeKind.Creeping, 0, 0, 0, dirX, dirZ, f));
        Assert.True(Wire.TryDanger(Danger(0, 1, lane), out _));
        Assert.False(Wire.TryDanger(Danger(0, 1, lane)[..^1], out _));                     // short
        Assert.False(Wire.TryDanger(Danger(0.5f, 0.5f, lane), out _));                     // not a unit direction
        Assert.False(Wire.TryDanger(Danger(0, 1, lane with { Seconds = 0 }), out _));       // over before it starts
        Assert.False(Wire.TryDanger(Danger(0, 1, lane with { Front = -2 }), out _));        // an empty lane
        Assert.False(Wire.TryDanger(Danger(0, 1, lane with { Back = float.NaN }), out _));
        var kind = Danger(0, 1, lane);
        // Zeroing the first byte leaves a value that names no strike kind.
        kind[0] = 0;
        Assert.False(Wire.TryDanger(kind, out _));                                          // no such kind

        var beam = Wire.Beam(new BeamRecord(Guid.NewGuid(), 0, 30, 0, 0, 0, 0, true));
        Assert.True(Wire.TryBeam(beam, out _));
        // An empty Guid is refused, so a beam record must carry a non-empty id.
        Assert.False(Wire.TryBeam(Wire.Beam(new BeamRecord(Guid.Empty, 0, 30, 0, 0, 0, 0, true)), out _));
        beam[0] = 2;
        Assert.False(Wire.TryBeam(beam, out _));                                            // flag not 0 or 1
        // The writers produce these shell, zone and laser records without complaint, but the
        // readers reject them, so the checks are on the read side.
        Assert.False(Wire.TryShell(Wire.Shell(new ShellRecord(ShellLook.Shell, StrikeKind.Area, 0, 0, 0, 30, 30, 4)), out _));
        Assert.False(Wire.TryZone(Wire.Zone(new ZoneRecord(StrikeKind.Stasis, 0, 0, 0, 8, 20, 0)), out _));
        Assert.False(Wire.TryLaser(Wire.Laser(new LaserRecord((LaserPhase)9, 0, 0, 0, 0, 30, 0, 0, 1)), out _));
    }

    [Fact]
    public void ABarrageLandsWithinItsSpreadAndDurationTheSameOnEveryPeer()
    {
        // The plan has 32 shells over a 15 m radius during 3.5 s; the seed is built from two
        // numbers, and changing only the second, from 7 to 8, must change the plan.
        using var document = JsonDocument.Parse("""{"Kind":"Area","Shells":32,"Spread":15,"Duration":3.5}""");
        var spec = StrikeSpec.Parse(document.RootElement);
        var seed = StrikePlan.Seed(76561198000000001, 7);
        var shells = StrikePlan.Build(spec, seed);
        Assert.Equal(32, shells.Length);
        // The first shell fires at time zero, and every shell stays within the spread, with a
        // small tolerance for float rounding, and within the duration.
        Assert.Equal(0, shells[0].Time);
        Assert.All(shells, s => Assert.True(MathF.Sqrt(s.Right * s.Right + s.Forward * s.Forward) <= 15.001f && s.Time is >= 0 and <= 3.5f));
        // Building twice from one seed must give equal plans, so every peer holding the same seed
        // gets the same barrage.
        Assert.Equal(shells, StrikePlan.Build(spec, seed));
        Assert.NotEqual(shells, StrikePlan.Build(spec, StrikePlan.Seed(76561198000000001, 8)));
    }
}
