using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ForgeVisual;
using StandIn.Host;
using UnityEngine;
using Xunit;

namespace ForgeOrdnance.Tests;

/// <summary>Another plug-in's payload type: it records every hook, starts a pod or a shell on arrival,
/// takes Power 1..5 as an override (4 refused by its own check) and gives its shell a registered look.</summary>
public sealed class Probe : IOrdnancePayload
{
    /// <summary>
    /// These lists grow for the whole process and are shared by every test, so assertions filter
    /// them by throw id or definition id rather than expecting them to start empty.
    /// </summary>
    public readonly List<OrdnanceExecution> Executed = new();
    public readonly List<OrdnancePresentation> Landed = new(), Arrived = new();
    public readonly List<OrdnancePayloadData> Data = new();
    public readonly List<(uint ThrowId, string What)> Events = new();
    /// <summary>
    /// Each arrival overwrites these, so they hold only the most recently started pod or shell.
    /// </summary>
    public OrdnancePod? Pod;
    public OrdnanceShell? Shell;

    /// <summary>
    /// The "Vehicle" string becomes the definition's Parameters ("pod" for t.probe, "shell" for
    /// t.shell), which RegistrationsInLoad checks and OnArrived branches on;
    /// JsonElement.GetProperty throws if the property is missing.
    /// </summary>
    public object Parse(JsonElement payload) => payload.GetProperty("Vehicle").GetString()!;
    public void Execute(OrdnanceExecution execution) => Executed.Add(execution);
    public void OnBeaconLanded(OrdnancePresentation presentation) => Landed.Add(presentation);
    public bool HasOwnArrival => true;
    /// <summary>
    /// The bad-call table expects 2.5 to be refused with "Overrides.Power: must be a whole number
    /// 1..5", so the host checks this range itself.
    /// </summary>
    public IReadOnlyList<OrdnanceOverrideField> OverrideFields => new[] { new OrdnanceOverrideField("Power", 1, 5, true) };
    /// <summary>
    /// A non-null string refuses the overrides; Place reports it prefixed with "Overrides.", as in
    /// "Overrides.Power 4 is kept for the host". Null accepts, so Power 3 goes through.
    /// </summary>
    public string? CheckOverrides(object parameters, IReadOnlyDictionary<string, double> overrides) =>
        overrides.TryGetValue("Power", out double power) && power == 4 ? "Power 4 is kept for the host" : null;
    /// <summary>
    /// The LookId ties the shell to the look registered as testpack:turret, which is why
    /// AShellDeploys expects "deployed testpack:turret".
    /// </summary>
    public OrdnanceShellAppearance GetShellAppearance(OrdnanceDefinition definition) =>
        new(new BurrowSpec(), 1f) { LookId = "testpack:turret" };
    public void OnData(OrdnancePayloadData data) => Data.Add(data);

    /// <summary>
    /// Every event handler records the arrival's ThrowId with it, so a test can take the exact
    /// landed/opened/left sequence of its own throw out of the shared Events list.
    /// </summary>
    public void OnArrived(OrdnancePresentation presentation)
    {
        Arrived.Add(presentation);
        if ((string)presentation.Parameters == "pod")
        {
            Pod = OrdnanceDelivery.StartPod(presentation);
            Pod.Landed += () => Events.Add((presentation.ThrowId, "pod landed"));
            Pod.Opened += () => Events.Add((presentation.ThrowId, "pod opened"));
            Pod.Left += () => Events.Add((presentation.ThrowId, "pod left"));
        }
        else
        {
            Shell = OrdnanceDelivery.StartShell(presentation);
            Shell.Landed += () => Events.Add((presentation.ThrowId, "shell landed"));
            Shell.Opened += () => Events.Add((presentation.ThrowId, "shell opened"));
            Shell.Left += () => Events.Add((presentation.ThrowId, "shell left"));
        }
    }
}

/// <summary>One stand-in game in this test process, started once with the other plug-in loaded after
/// Forge Ordnance, and in a level: the plug-in's statics live for the whole process.</summary>
public sealed class ApiHost : IDisposable
{
    public readonly GameHost Host;
    public readonly Probe Probe = new();
    /// <summary>
    /// Keys are "payload", "category", "look" and "level" for the attempts inside Load, the same
    /// names plus " late" for repeats after Start, and descriptive keys for the deliberately bad
    /// calls.
    /// </summary>
    public readonly Dictionary<string, bool> AtLoad = new();
    public readonly List<string> Deployed = new();
    /// <summary>
    /// Console output is written through _out, the synchronized wrapper of _log, and _console keeps
    /// the original writer for Dispose.
    /// </summary>
    private readonly StringWriter _log = new();
    private readonly TextWriter _out, _console = Console.Out;

    public ApiHost()
    {
        string folder = HostRun.Fresh(), content = Path.Combine(folder, "content", "ForgeOrdnance");
        Directory.CreateDirectory(content);
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "save"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins"));
        // t.probe (pod, 2 uses) and t.shell (shell) both use the test.Probe payload; t.sentry uses
        // the Gear payload with a Lifetime of 3 and the look testpack:turret.
        File.WriteAllText(Path.Combine(content, "probe.forge"), """
            [ { "Id": "t.probe", "Name": "Probe", "Category": "Probe", "Code": ["Left", "Right"], "Uses": 2, "Cooldown": 10,
                "CallInDelay": 2, "Payload": { "Type": "test.Probe", "Vehicle": "pod" } },
              { "Id": "t.shell", "Name": "Shell", "Category": "Probe", "Code": ["Right", "Left"], "Uses": 1, "Cooldown": 10,
                "CallInDelay": 2, "Payload": { "Type": "test.Probe", "Vehicle": "shell" } },
              { "Id": "t.sentry", "Name": "Sentry", "Category": "Defensive", "Code": ["Down", "Down"], "Uses": 1, "Cooldown": 0,
                "CallInDelay": 0, "Payload": { "Type": "Gear", "Gear": 1, "Lifetime": 3, "Look": "testpack:turret" } } ]
            """);
        // The saved loadout names only t.probe in its slots.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "save", "EvtaNix.ForgeOrdnance.json"), """{ "Slots": ["t.probe"] }""");
        // The turret model has five empty parts: base, yaw, head, muzzle and barrel; "nozzle",
        // asked for by the refused look in Load, is not among them.
        File.WriteAllText(Path.Combine(folder, "testpack.bundle"),
            """{ "models": { "turret": { "base": [], "yaw": [], "head": [], "muzzle": [], "barrel": [] } } }""");
        // Output is redirected before the host is built, so the log read with Since(0) holds
        // everything from startup, including the refusal messages.
        Console.SetOut(_out = TextWriter.Synchronized(_log));
        Host = new GameHost(HostSettings.From(new[] { "--root", Path.Combine(folder, "BepInEx"), "--content", Path.Combine(folder, "content") }));
        // Load runs as the other plug-in's load step during Start; RegistrationsInLoad expects
        // every good registration made there to succeed.
        Host.Start(() => Load(folder));
        // The same four registrations are repeated after Start; the tests expect each of these "
        // late" attempts to be refused.
        foreach (string name in new[] { "payload", "category", "look", "level" })
            AtLoad[name + " late"] = Register(name, folder);
        Host.EnterLevel("A1", 3);
        // One more second passes after entering level A1 before any test runs.
        Host.Wait(1f);
    }

    /// <summary>The other plug-in's Load: its registrations, each good one and a refused one.</summary>
    private void Load(string folder)
    {
        // The four good registrations, in the same order as the late repeats after Start.
        foreach (string name in new[] { "payload", "category", "look", "level" })
            AtLoad[name] = Register(name, folder);
        // Refused in the log because the name is not namespaced like author.Type.
        AtLoad["payload not namespaced"] = OrdnanceApi.RegisterPayload("Probe2", new Probe());
        // Refused as a duplicate because "test.Probe" was just registered by the loop above.
        AtLoad["payload twice"] = OrdnanceApi.RegisterPayload("test.Probe", new Probe());
        // Refused because the id contains a space.
        AtLoad["category bad id"] = OrdnanceApi.RegisterCategory("Pro be", () => "X", 9, 0);
        // Refused because the spec names a part, "nozzle", that the turret model lacks.
        AtLoad["look lacks part"] = OrdnanceTurrets.RegisterLook("testpack:other",
            Model(folder), new TurretLookSpec { Muzzle = "nozzle" });
        // 12 lies outside the accepted 1..8, so P2 is refused and keeps the default LoadoutSize of
        // 4 that RegistrationsInLoad checks.
        AtLoad["level bad rules"] = OrdnanceApi.DeclareLevel("P2", new OrdnanceLevelRules { LoadoutSize = 12 });
        OrdnanceTurrets.Deployed += (look, shell) => Deployed.Add("deployed " + look);
        // The line ends in "True" when TryLook finds the look for the sentry that came online,
        // which ASummonedSentry asserts.
        OrdnanceTurrets.Online += (look, sentry, at) => Deployed.Add("online " + look + " " + OrdnanceTurrets.TryLook(sentry, out _));
        OrdnanceTurrets.Expiring += (look, sentry, at) => Deployed.Add("expiring " + look);
    }

    /// <summary>
    /// Any name other than the first three falls to the default arm, so "level" declares P1 with a
    /// loadout of 2 and only t.probe allowed.
    /// </summary>
    private bool Register(string what, string folder) => what switch
    {
        "payload" => OrdnanceApi.RegisterPayload("test.Probe", Probe),
        "category" => OrdnanceApi.RegisterCategory("Probe", () => "Probes", 7, 0x33CCFF),
        "look" => OrdnanceTurrets.RegisterLook("testpack:turret", Model(folder), new TurretLookSpec()),
        _ => OrdnanceApi.DeclareLevel("P1", new OrdnanceLevelRules { LoadoutSize = 2, Allowed = new[] { "t.probe" } }),
    };

    /// <summary>
    /// Registers the bundle file again on each call and hands back its "turret" model; the good
    /// look and the look refused for "nozzle" both use this one model.
    /// </summary>
    private static ModelHandle Model(string folder)
    {
        Bundles.Register("test", "testpack", Path.Combine(folder, "testpack.bundle"))!.TryModel("turret", out var model);
        return model;
    }

    // The synchronized writer locks itself while it writes.
    public int Mark { get { lock (_out) return _log.GetStringBuilder().Length; } }
    /// <summary>
    /// A mark from Mark is the log length at that moment, so Since returns only the output written
    /// after it.
    /// </summary>
    public string Since(int mark) { lock (_out) return _log.ToString()[mark..]; }

    /// <summary>
    /// Restores the console writer that was saved when the fixture was built.
    /// </summary>
    public void Dispose() => Console.SetOut(_console);
}

public class ApiTests : IClassFixture<ApiHost>
{
    private readonly ApiHost _game;
    /// <summary>
    /// The local player's lookup id, used as the player key for the call book and in the Loadouts
    /// text.
    /// </summary>
    private static ulong Local => SNetwork.SNet.LocalPlayer.Lookup;

    public ApiTests(ApiHost game) => _game = game;

    [Fact]
    public void RegistrationsInLoadAreTakenAndLateOrBadOnesRefused()
    {
        // The four registrations made inside Load must all have succeeded.
        Assert.True(_game.AtLoad["payload"] && _game.AtLoad["category"] && _game.AtLoad["look"] && _game.AtLoad["level"]);
        // Every other entry, the bad calls and every late repeat, must be false.
        Assert.DoesNotContain(_game.AtLoad, e => e.Key != "payload" && e.Key != "category" && e.Key != "look" && e.Key != "level" && e.Value);
        Assert.True(OrdnanceApi.TryGetDefinition("t.probe", out var probe));
        Assert.Equal(("test.Probe", "Probe", "pod"), (probe.PayloadType, probe.Category, (string)probe.Parameters));
        string log = _game.Since(0);
        foreach (string reason in new[] { "'Probe2' from 'ForgeOrdnance.Tests' refused: the type name must be namespaced like author.Type.",
                     "'test.Probe' from 'ForgeOrdnance.Tests' refused: the name is already registered.", "Category 'Pro be' refused: A category id",
                     "'testpack:other' refused: the model testpack:turret has no part 'nozzle'.", "DeclareLevel P2 LoadoutSize: must be a whole number 1..8.",
                     "Turret look 'testpack:turret' refused: definitions are already loaded" })
            Assert.Contains(reason, log);
        // Only "pod" is expected although t.shell uses the same payload type; the saved slots name
        // only t.probe.
        var picked = new List<object>();
        OrdnanceApi.PickedParameters("test.Probe", picked);
        Assert.Equal(new object[] { "pod" }, picked);
        // P1 keeps the declared 2, while P2, refused, falls back to 4.
        Assert.Equal(2, OrdnanceContent.Settings.For("P1").LoadoutSize);
        Assert.Equal(4, OrdnanceContent.Settings.For("P2").LoadoutSize);
    }

    [Fact]
    public void PlaceRunsTheOtherPluginsPayloadWithItsPodAndRefusesBadCalls()
    {
        var overrides = new Dictionary<string, double> { ["Power"] = 3 };
        // Power 3 passes both the 1..5 range and the payload's refusal of 4.
        Assert.True(OrdnanceApi.Place("t.probe", new Vector3(0, 0, 6), 90f, OrdnanceArrivalMode.Drop, out string reason, -1, overrides), reason);
        // 2.5 s outlasts the definition's CallInDelay of 2.
        _game.Host.Wait(2.5f);
        // Filtering on Power 3 keeps this run apart from ControlCommandsAnswerInText, which places
        // t.probe with Power=2 in the same shared fixture.
        OrdnanceExecution run = Assert.Single(_game.Probe.Executed, e => e.Overrides.GetValueOrDefault("Power") == 3);
        Assert.Equal(("t.probe", OrdnanceArrivalMode.Drop), (run.Definition.Id, run.Arrival));
        OrdnancePresentation arrived = Assert.Single(_game.Probe.Arrived, p => p.ThrowId == run.ThrowId);
        // The pod Probe stored in OnArrived must be the one found by summoner and throw id.
        Assert.Same(_game.Probe.Pod, OrdnanceDelivery.FindPod(arrived.SummonerLookup, arrived.ThrowId));
        var opened = new List<string>();
        // The claimable's Opened callback must fire during the next 8 s, while Removed comes only
        // after the pod leaves below.
        _game.Probe.Pod!.AddClaimable(0, new ClaimableSpec
        {
            Prompt = () => new ClaimPrompt("Take", "E", true), Install = i => i.Installed(),
            HostVerify = _ => ClaimVerdict.Accept(Guid.NewGuid()),
            Opened = () => opened.Add("opened"), Removed = () => opened.Add("removed"),
        });
        _game.Host.Wait(8f);
        Assert.Equal(new[] { "opened" }, opened);
        // Emptied a second later, the pod lingers 15 s, leaves and takes its claim with it.
        OrdnanceDelivery.HostAfter(1f, () => OrdnanceDelivery.HostReportPodEmpty(arrived.SummonerLookup, arrived.ThrowId));
        _game.Host.Wait(20f);
        Assert.Equal(new[] { "pod landed", "pod opened", "pod left" }, _game.Probe.Events.Where(e => e.ThrowId == run.ThrowId).Select(e => e.What));
        Assert.Equal(new[] { "opened", "removed" }, opened);

        // Each row changes one thing from a valid call (id, position, arrival mode or Power) and
        // names the exact reason Place must give.
        var bad = new (string Id, float X, OrdnanceArrivalMode Mode, double Power, string Reason)[]
        {
            ("t.none", 0, OrdnanceArrivalMode.Drop, 3, "'t.none' is not a loaded call-in"),
            ("t.probe", float.NaN, OrdnanceArrivalMode.Drop, 3, "the position and yaw must be finite"),
            ("t.probe", 0, OrdnanceArrivalMode.Direct, 3, "payload test.Probe cannot arrive Direct"),
            ("t.probe", 0, (OrdnanceArrivalMode)7, 3, "unknown arrival mode"),
            ("t.probe", 0, OrdnanceArrivalMode.Drop, 4, "Overrides.Power 4 is kept for the host"),
            ("t.probe", 0, OrdnanceArrivalMode.Drop, 2.5, "Overrides.Power: must be a whole number 1..5"),
        };
        foreach (var c in bad)
        {
            Assert.False(OrdnanceApi.Place(c.Id, new Vector3(c.X, 0, 6), 0f, c.Mode, out reason, -1,
                new Dictionary<string, double> { ["Power"] = c.Power }));
            Assert.Equal(c.Reason, reason);
        }
        // CheckOverrides names the unknown field and lists the fields the payload does accept.
        OrdnanceApi.TryGetDefinition("t.probe", out var probe);
        Assert.Equal("Speed: payload test.Probe does not accept this field (it accepts Power)",
            OrdnanceApi.CheckOverrides(probe, new Dictionary<string, double> { ["Speed"] = 1 }));
    }

    [Fact]
    public void AShellDeploysWithTheRegisteredLook()
    {
        Assert.True(OrdnanceApi.Place("t.shell", new Vector3(3, 0, 6), 0f, OrdnanceArrivalMode.Drop, out string reason), reason);
        // 15 s is long enough for this shell to land, open and leave.
        _game.Host.Wait(15f);
        OrdnancePresentation arrived = Assert.Single(_game.Probe.Arrived, p => p.Definition.Id == "t.shell");
        Assert.Equal(new[] { "shell landed", "shell opened", "shell left" }, _game.Probe.Events.Where(e => e.ThrowId == arrived.ThrowId).Select(e => e.What));
        // The shell deploys under the look named by Probe's GetShellAppearance.
        Assert.Contains("deployed testpack:turret", _game.Deployed);
        // For a Drop with a default BurrowSpec, the ready delay is the rise delay plus 1.2 s,
        // compared to 3 decimals.
        Assert.Equal(OrdnanceDelivery.ShellRiseDelay(OrdnanceArrivalMode.Drop, new BurrowSpec()) + 1.2f,
            OrdnanceDelivery.ShellReadyDelay(OrdnanceArrivalMode.Drop, new BurrowSpec()), 3);
        Assert.Equal(0f, OrdnanceDelivery.PodContentsDelay(OrdnanceArrivalMode.Direct));
        Assert.True(OrdnanceDelivery.TryPodWeaponAnchor(new Vector3(0, 0, 6), Quaternion.identity, out Vector3 anchor));
        // For a pod at (0, 0, 6) with no rotation, the weapon anchor sits 0.783 above the ground.
        Assert.Equal(0.783f, anchor.y, 3);
    }

    [Fact]
    public void ASummonedSentryInTheLookRaisesItsEvents()
    {
        _game.Host.Run("gear GearClass 1 100");
        // Deployed is shared with the shell test, which also adds "deployed testpack:turret", so
        // only entries after this count are compared.
        int before = _game.Deployed.Count;
        Assert.True(OrdnanceApi.Place("t.sentry", new Vector3(-3, 0, 6), 0f, OrdnanceArrivalMode.Drop, out string reason), reason);
        // 15 s lasts well past the sentry's Lifetime of 3, so the expiring event has fired by
        // then.
        _game.Host.Wait(15f);
        Assert.Equal(new[] { "deployed testpack:turret", "online testpack:turret True", "expiring testpack:turret" }, _game.Deployed.Skip(before));
    }

    [Fact]
    public void DataAndStateGoFromTheHostToThePayload()
    {
        byte[] bytes = { 1, 2, 3 };
        // The data is asserted right after the call, so it reaches the payload's OnData within
        // SendData; 77 is the throw id and 9 the tag checked below.
        OrdnanceApi.SendData("test.Probe", 5, 77, 9, bytes);
        OrdnancePayloadData got = Assert.Single(_game.Probe.Data, d => d.ThrowId == 77);
        Assert.Equal(bytes, got.Data);
        Assert.Equal(((byte)9, false), (got.Tag, got.Replayed));
        // 193 bytes is over the size limit, and an unregistered payload type is refused, both by
        // throwing.
        Assert.Throws<ArgumentException>(() => OrdnanceApi.SendData("test.Probe", 5, 77, 9, new byte[193]));
        Assert.Throws<ArgumentException>(() => OrdnanceApi.SendData("test.Nobody", 5, 77, 9, bytes));

        // Counts the kept state rows for one throw id, across all of its tags.
        int Kept(uint throwId) => OrdnanceNetwork.StateRows.Rows.Keys.Count(k => k.ThrowId == throwId);
        // Tags 1 and 2 on throw 78 are kept as two rows, and a replayed copy reaches the payload.
        Assert.True(OrdnanceApi.SendState("test.Probe", 5, 78, 1, bytes) && OrdnanceApi.SendState("test.Probe", 5, 78, 2, bytes));
        Assert.Equal(2, Kept(78));
        Assert.Contains(_game.Probe.Data, d => d.ThrowId == 78 && d.Replayed);
        // Clearing by payload, the 5 and the throw id removes both rows at once.
        OrdnanceApi.ClearState("test.Probe", 5, 78);
        Assert.Equal(0, Kept(78));

        // Fills the table with fresh throw ids from 1000 up until it holds MaxKeptStates rows.
        uint next = 1000;
        while (OrdnanceNetwork.StateRows.Rows.Count < OrdnanceApi.MaxKeptStates) OrdnanceApi.SendState("test.Probe", 6, next++, 0, bytes);
        // A new key is refused once the table is full, but rewriting the existing key for throw
        // 1000 is still accepted.
        Assert.False(OrdnanceApi.SendState("test.Probe", 6, next, 0, bytes));
        Assert.True(OrdnanceApi.SendState("test.Probe", 6, 1000, 0, bytes));
        // Clears every row this test added, so the table is not left full for later tests.
        for (uint t = 1000; t < next; t++) OrdnanceApi.ClearState("test.Probe", 6, t);
    }

    [Fact]
    public void ABlockSilencesTheSummonKeyUntilDisposed()
    {
        // A reason of only whitespace is rejected by throwing.
        Assert.Throws<ArgumentException>(() => OrdnanceApi.BlockCalls(" "));
        OrdnanceCallBlock block = OrdnanceApi.BlockCalls("test: cutscene");
        int mark = _game.Mark;
        // Pressing Mouse3 while the block is active must not open the call menu, so "ui.call_open"
        // is absent from the log written since the mark.
        _game.Host.Run("tap Mouse3");
        Assert.True(OrdnanceApi.CallsBlocked);
        Assert.DoesNotContain("ui.call_open", _game.Since(mark));
        block.Dispose();
        // After Dispose both the global flag and the block's own Active flag are false.
        Assert.False(OrdnanceApi.CallsBlocked || block.Active);
    }

    [Fact]
    public void ARefundGivesAUseBackAndANoticeShows()
    {
        OrdnanceApi.TryGetDefinition("t.probe", out var probe);
        var book = Plugin.Session.Book;
        // Uses up one of t.probe's 2 uses; after the refund the player must have both uses back
        // and no cooldown left.
        book.Consume(Local, probe.Key, Time.time, 10);
        OrdnanceApi.RefundCall(Local, probe, 0);
        book.TryGet(Local, probe.Key, Time.time, out int uses, out double cooldown);
        Assert.Equal((2, 0.0), (uses, cooldown));
        int mark = _game.Mark;
        OrdnanceApi.PostNotice("test: the probe is back");
        // The notice reaches the log only after a frame is run.
        _game.Host.Frame();
        Assert.Contains("[hud] CallIns notice: test: the probe is back", _game.Since(mark));
    }

    [Fact]
    public void ALooseClaimableIsTakenByThePlayerWithE()
    {
        var steps = new List<string>();
        // 9 and 4242 are the keys that HostOpenClaim uses below to open this same claim.
        OrdnanceClaimable claim = OrdnanceDelivery.AddClaimable(9, 4242, new Vector3(0, 1.6f, 1.5f), 0f, new ClaimableSpec
        {
            Prompt = () => new ClaimPrompt("Take the probe", "E", true),
            Install = install => { steps.Add("install"); install.Installed(); },
            HostVerify = _ => ClaimVerdict.Accept(Guid.Empty),
            Committed = result => steps.Add("committed ours=" + result.Ours),
            Removed = () => steps.Add("removed"),
        });
        OrdnanceDelivery.HostOpenClaim(9, 4242);
        _game.Host.Run("aim 0 0");
        // Aiming and tapping E takes the claim; half a second later the steps must have run as
        // install, committed for this player, then removed.
        _game.Host.Run("tap E");
        _game.Host.Wait(0.5f);
        Assert.Equal(new[] { "install", "committed ours=True", "removed" }, steps);
        Assert.True(claim.IsTaken);
    }

    [Fact]
    public void ControlCommandsAnswerInText()
    {
        Assert.Contains("t.probe payload=test.Probe name=Probe", OrdnanceControl.List());
        Assert.Contains("player " + Local + ": t.probe(uses", OrdnanceControl.Loadouts());
        // "up" is neither drop nor direct, and "Power" without "=number" breaks the Field=number
        // overrides format.
        Assert.Equal("refused: arrival must be drop or direct", OrdnanceControl.Place("t.probe", 0, 0, 6, 0, "up"));
        Assert.Equal("refused: overrides must read Field=number;Field=number", OrdnanceControl.Place("t.probe", 0, 0, 6, 0, "drop", "Power"));
        // The reply reports the position 6 units ahead as 0,0,6.
        Assert.StartsWith("placed t.probe at 0,0,6", OrdnanceControl.PlaceAhead("t.probe", 6f, "drop", "Power=2"));
        // 2.5 s outlasts the CallInDelay of 2, so the arrival is listed.
        _game.Host.Wait(2.5f);
        Assert.Contains("t.probe call", OrdnanceControl.Arrivals());
        // With no suits or racks in the level, each command answers with its empty message.
        Assert.Equal(("no suits", "no idle suit", "not in a suit", "no racks"),
            (OrdnanceControl.Suits(), OrdnanceControl.BoardSuit(), OrdnanceControl.ExitSuit(), OrdnanceControl.Racks()));
    }
}
