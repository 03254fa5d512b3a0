using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ForgeCore;

namespace ForgeOrdnance;

[BepInPlugin(Id, "Forge Ordnance", Version)]
[BepInDependency("dev.gtfomodding.gtfo-api", ">=0.6.1")]
[BepInDependency("EvtaNix.ForgeCore", ">=1.0.3")]
[BepInDependency("com.dak.MTFO", ">=4.6.3")]
// Every call-in lives in one carrier: a beacon that waits, a delivery that comes down, a strike
// laid across the map (its plan, its heavy shells, its bomblets). Arsenal and the exosuits
// register their own types on the same carrier.
internal sealed class Plugin : BasePlugin
{
    internal const string Id = "EvtaNix.ForgeOrdnance";
    internal const string Version = "1.0.3";

    internal static ModLog Logger = null!;
    internal static OrdnanceSession Session { get; } = new();
    internal static readonly string Folder = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location)
                                             ?? ".";

    private static OrdnanceController? _controller;
    private static OrdnanceHud? _hud;
    private static bool _arsenal;
    private static bool _frames;
    private static bool _levelBuilt; // this level has finished building, so a changed picker can prepare again
    private static bool _arsenalLevel; // this level's arsenal art has been loaded already
    private static bool _framesLevel; // this level's exosuit art has been loaded already
    private static bool _fx; // the library effects have been looked for
    private static bool _arsenalFx;
    private static bool _framesFx;

    public override void Load()
    {
        Logger = ForgeCore.Log.For(Id);
        Settings.Adopt(Id, Config);
        OrdnanceKeys.Register();
        LoadoutStore.Load();
        OrdnanceApi.RegisterBuiltIn("Item", new ItemPayload());
        OrdnanceApi.RegisterBuiltIn("Gear", new GearPayload());
        OrdnanceNetwork.Register(Session);
        LobbyRules.Register();
        Harmony harmony = new(Id);
        try
        {
            // A throw from any patch or hook below unpatches everything and rethrows, so no
            // half-wired carrier stays live.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // One more local listener on ForgeCore's own routing of pickup state changes.
            GameHooks.PickupItemState.After((call, _) =>
            {
                SupplyHoldPatch.Changed(call.Item1, call.Item3, call.Item4);
                EmptyPackGuard.Changed(call.Item1, call.Item3, call.Item2, call.Item4);
                SupplyPickupSound.Changed(call.Item2, call.Item3, call.Item4);
            });
            BeaconLookHook.Subscribe();
            BallThrowHook.Subscribe();
            TurretLookHook.Subscribe();
            SummonedTurretStrength.Subscribe();
            SummonedTurretToolSlot.Subscribe();
            SentryMarkerHook.Subscribe();
            _controller = new OrdnanceController(Session);
            // The session asks the controller lazily, so it sees the controller's current state
            // rather than a copy taken here.
            Session.CallInProgress = () => _controller.CallInProgress;
            _hud = new OrdnanceHud(_controller);
            PartSounds.Carrier = PartSounds.Load(Id, "Carrier");
            OrdnanceLoadout.Register();
            LobbySync.Register();
            ForgeCore.Frame.OnUpdate(Id, Tick);
            ForgeCore.Frame.OnLateUpdate(Id, LateTick);
            ForgeCore.Frame.OnQuit(Id, PartSounds.Shutdown);
            ForgeCore.Items.Spawned += ItemSpawned;
            GTFO.API.GameDataAPI.OnGameDataInitialized += GameDataReady;
            // OnBuildDone: the level's factories and pickups are in place, so its call-ins can prepare.
            GTFO.API.LevelAPI.OnBuildDone += LevelBuilt;
            GTFO.API.LevelAPI.OnEnterLevel += EnterLevel;
            GameEvents.LevelEnded += LeaveLevel;
            GameEvents.CheckpointReached += CheckpointReached;
            GameEvents.CheckpointReloaded += CheckpointReloaded;
            GameEvents.MasterChanged += HostChanged;
            GameEvents.MasterMigrated += MigrationCompleted;
            // A call-in added in the lobby must reach the level already loaded.
            OrdnanceApi.PickedParametersChanged += () => { if (_levelBuilt) PrepareLevel(); };
            Session.BeaconStarted += (_, _, definition) => Arriving(definition);
            Session.BeaconArrived += (_, definition) => Arriving(definition);
        }
        catch (Exception e)
        {
            Logger.ErrorOnce("Forge Ordnance initialization failed: " + e);
            harmony.UnpatchSelf();
            // Rethrown after unpatching: Arsenal and the exosuits never load when the carrier
            // itself failed.
            throw;
        }
        // Each interface is its own mod: one failing to start must leave the others serving.
        try { LoadArsenal(); _arsenal = true; }
        catch (Exception e)
        {
            // The part's sounds are dropped, and _arsenal stays false, so no later hook reaches a
            // half-registered Arsenal.
            PartSounds.Unload(ref PartSounds.Arsenal);
            Logger.ErrorOnce("Arsenal initialization failed: " + e);
        }
        try { LoadFrames(); _frames = true; }
        catch (Exception e)
        {
            PartSounds.Unload(ref PartSounds.Frames);
            Logger.ErrorOnce("Exosuit initialization failed: " + e);
        }
    }

    // Arsenal's half of Load: what registers and reads from disk once, before any level is built.
    private static void LoadArsenal()
    {
        ForgeOrdnance.Arsenal.ArsenalKeys.Register();
        // Each payload keeps the type handle its registration returns, so Arsenal's types exist
        // only when this runs.
        ForgeOrdnance.Arsenal.StrikePayload.Type = OrdnanceApi.RegisterBuiltIn(
            "arsenal.Strike", new ForgeOrdnance.Arsenal.StrikePayload());
        ForgeOrdnance.Arsenal.HeavyWeaponPayload.Type = OrdnanceApi.RegisterBuiltIn(
            "arsenal.HeavyWeapon", new ForgeOrdnance.Arsenal.HeavyWeaponPayload());
        ForgeOrdnance.Arsenal.DeployablePayload.Type = OrdnanceApi.RegisterBuiltIn(
            "arsenal.Deployable", new ForgeOrdnance.Arsenal.DeployablePayload());
        ForgeOrdnance.Arsenal.ArsenalNetwork.Register();
        PartSounds.Arsenal = PartSounds.Load("EvtaNix.ForgeOrdnance.Arsenal", "Arsenal");
        // The library's heavy shell effects.
        ForgeVisual.HeavyBlast.Register(Id, "Vfx/HeavyBlast/forge-visual-fx.bundle", "Vfx/HeavyBlast/fx-slots.forge");
        ForgeOrdnance.Arsenal.ArsenalArt.Register();
        ForgeOrdnance.Arsenal.HeavyWeapons.Subscribe();
        ForgeOrdnance.Arsenal.LauncherFire.Subscribe();
        ForgeOrdnance.Arsenal.WithheldBullet.Subscribe();
        ForgeOrdnance.Arsenal.LauncherReload.Subscribe();
        ForgeOrdnance.Arsenal.HomingFire.Subscribe();
    }

    private static void LoadFrames()
    {
        ForgeOrdnance.Frames.FrameKeys.Register();
        ForgeUI.UIKitMod exosuitTab = ForgeUI.UIKit.Mod(Id);
        // The exosuit category is registered before its payload type, so the type can name a
        // category that already exists.
        OrdnanceApi.Categories.Register("Exosuit", () => exosuitTab.Text("category.Exosuit"),
                                        3, 0xFFC23Du);
        ForgeOrdnance.Frames.FramesPayload.Type = OrdnanceApi.RegisterBuiltIn(
            "frames.Exosuit", new ForgeOrdnance.Frames.FramesPayload());
        ForgeOrdnance.Frames.FrameNetwork.Register();
        ForgeOrdnance.Frames.PilotBullet.Subscribe();
        // One redirect for every incoming hit on a wearer, and one gate on their infection.
        ForgeCore.PlayerHits.Redirect(Id, ForgeOrdnance.Frames.PilotDamage.Redirect);
        ForgeCore.PlayerHits.GateInfection(Id, ForgeOrdnance.Frames.PilotInfection.Allow);
        PartSounds.Frames = PartSounds.Load("EvtaNix.ForgeOrdnance.Frames", "Frames");
        ForgeOrdnance.Frames.LocalPilot.RegisterHud();
        ForgeOrdnance.Frames.FrameAssets.Register();
    }

    // The donors only become complete once the game data is. Guarded step by step: the beacon
    // registration is the most exposed one, but it is not the only one that can throw.
    private static void GameDataReady()
    {
        // Each step has its own guard, so a beacon failure still lets the definitions load.
        Guard("Adding the summoning ball to the game's items", BeaconItem.Register);
        Guard("Reading the call-in definitions", OrdnanceContent.Load);
        if (_arsenal)
            Guard("Naming the heavy weapons", ForgeOrdnance.Arsenal.ArsenalText.NameHeavyWeapons);
    }

    // The level is built from here: its art can be read now, and from here on a picker change
    // prepares again.
    private static void LevelBuilt()
    {
        // Set before PrepareLevel, so a picker change or an arrival raised while it runs also
        // prepares.
        _levelBuilt = true;
        if (_arsenal)
            Guard("Starting the level's strike effects",
                  ForgeOrdnance.Arsenal.StrikeVisuals.BeginLevel);
        // The strike effects begin before any art is prepared for the level.
        PrepareLevel();
    }

    // Everything the picked call-ins need before a level's party arrives: art and effects.
    // Reads whole folders, so it runs once a level is built, not in OnGameDataInitialized.
    private static void PrepareLevel()
    {
        // Each registered type contributes only the parameters the lobby picked for it; a type
        // with none is skipped.
        foreach (string type in OrdnanceApi.TypeNames)
        {
            System.Collections.Generic.List<object> parameters = new();
            LobbySync.PickedParameters(type, parameters);
            if (parameters.Count > 0)
                Prepare(parameters);
        }
    }

    // A newly started or arrived call-in prepares too, once the level is built.
    private static void Arriving(OrdnanceDefinition definition)
    {
        if (_levelBuilt)
            Prepare(new() { definition.Parameters });
    }

    private static void Prepare(System.Collections.Generic.List<object> parameters)
    {
        // Called again per prepare; it is left to OrdnanceAssets.Load to skip what it already
        // holds.
        Guard("Loading the call-ins' art", OrdnanceAssets.Load);
        ReadOnce(ref _fx, "Reading the library effects", OrdnanceFxSlots.Load);
        System.Collections.Generic.List<ForgeVisual.ModelHandle> arsenalModels = new();
        bool arsenal = false;
        foreach (object parameter in parameters)
            switch (parameter)
            {
                // Only a gear call-in with a non-empty look asks for a turret asset; an unknown
                // look is skipped quietly.
                case GearParameters gear when gear.Look is { Length: > 0 } look:
                    if (!OrdnanceTurrets.TryGet(look, out var handle, out _))
                        break;
                    _ = handle.Ready; // requests the asset
                    // A turret look prefixed "Arsenal:" needs Arsenal's art loaded too, though no
                    // Arsenal model is added for it.
                    arsenal |= look.StartsWith("Arsenal:", StringComparison.Ordinal);
                    break;
                // A strike needs every shell look, whatever its spec says.
                case ForgeOrdnance.Arsenal.StrikeSpec:
                    arsenalModels.AddRange(ForgeOrdnance.Arsenal.ArsenalArt.ShellLooks);
                    arsenal = true;
                    break;
                case ForgeOrdnance.Arsenal.HeavyParameters { Spec: var heavy }:
                    arsenalModels.Add(ForgeOrdnance.Arsenal.ArsenalArt.Weapon(heavy.Model));
                    arsenalModels.Add(ForgeOrdnance.Arsenal.ArsenalArt.Rocket);
                    arsenalModels.Add(ForgeOrdnance.Arsenal.ArsenalArt.Grenade);
                    arsenal = true;
                    break;
                case ForgeOrdnance.Arsenal.DeployableSpec deployable:
                    arsenalModels.Add(ForgeVisual.Models.Get(deployable.Head));
                    // An empty Munition falls back to the shared bomblet model.
                    arsenalModels.Add(deployable.Munition.Length > 0
                        ? ForgeVisual.Models.Get(deployable.Munition) : ForgeOrdnance.Arsenal.ArsenalArt.Bomblet);
                    arsenal = true;
                    break;
                case ForgeOrdnance.Frames.FrameSpec frame:
                    // Without the exosuit part, exosuit parameters are ignored rather than
                    // failing.
                    if (_frames)
                    {
                        // Once per level, on the first exosuit to arrive.
                        if (!_framesLevel)
                        {
                            _framesLevel = true;
                            Guard("Loading the exosuits' art", ForgeOrdnance.Frames.FrameAssets.LevelBuilt);
                        }
                        ReadOnce(ref _framesFx, "Finding the exosuits' library effects",
                                 ForgeOrdnance.Frames.FramesFxSlots.Load);
                        Guard("Loading an exosuit's art", () => ForgeOrdnance.Frames.FrameAssets.Prepare(frame));
                    }
                    break;
            }
        // Arsenal art loads only when something picked needs it and Arsenal itself started.
        if (!arsenal || !_arsenal)
            return;
        // first is true only on the first Arsenal prepare after a level is built; LeaveLevel
        // resets it.
        bool first = !_arsenalLevel; // the scans below cost their frames once a level, not per call-in
        _arsenalLevel = true;
        ReadOnce(ref _arsenalFx, "Finding Arsenal's library effects", ForgeOrdnance.Arsenal.ArsenalFxSlots.Load);
        Guard("Loading Arsenal's art", () => ForgeOrdnance.Arsenal.ArsenalArt.Load(arsenalModels, first));
    }

    // A step that runs once: later calls skip it whether it succeeded or not.
    private static void ReadOnce(ref bool read, string what, Action step)
    {
        if (read)
            return;
        // Marked before the step runs, so a throwing step is never retried and logs once.
        read = true; // one folder read, whatever the result: no per-call-in log line
        Guard(what, step);
    }

    // Each level has its own packets and its own party: per-level state restarts here, not only
    // at quit or host change.
    private static void EnterLevel()
    {
        Guard("Entering the level", Session.EnterLevel);
        if (_arsenal)
            Guard("Entering the level (strike effects)", ForgeOrdnance.Arsenal.StrikeBursts.EnterLevel);
        if (_frames)
            Guard("Entering the level (exosuits)", ForgeOrdnance.Frames.FrameWorld.LevelEntered);
    }

    // Leaving a level drops everything bound to that level: the session, the sentries and looks,
    // and the controller's panel and reload state.
    private static void LeaveLevel()
    {
        // Reset first, so even if a cleanup below throws, the next level prepares its art again.
        _framesLevel = _arsenalLevel = _levelBuilt = false;
        Guard("Leaving the level (session)", Session.LeaveLevel);
        Guard("Leaving the level (sentries)", GearPayload.Clear);
        Guard("Leaving the level (beacon looks)", BeaconLook.Clear);
        Guard("Leaving the level (turret looks)", TurretLooks.Clear);
        Guard("Leaving the level (turret sounds)", OrdnanceTurrets.Clear);
        Guard("Leaving the level (controller)", () => _controller?.LevelLeft());
        if (_arsenal)
        {
            Guard("Leaving the level (strike effects)", ForgeOrdnance.Arsenal.StrikeBursts.LeaveLevel);
            // Strike bursts end before the Arsenal state is voided.
            VoidArsenal(ForgeOrdnance.Arsenal.ArsenalVoid.LevelCleanup);
        }
        if (_frames)
            Guard("Exosuit level cleanup", ForgeOrdnance.Frames.FrameWorld.LevelCleanup);
    }

    // Host snapshot of a checkpoint: the heavy weapons' supply and the worn exosuits ride it.
    private static void CheckpointReached()
    {
        // Only the host snapshots; clients receive the published checkpoint.
        if (!ForgeCore.Session.IsHost)
            return;
        // Every host-owned snapshot, including supply, before the publish below.
        if (_arsenal)
            Guard("Heavy weapon supply checkpoint", ForgeOrdnance.Arsenal.HeavyWeapons.CheckpointReached);
        // Empty stays the exosuit snapshot when the part is off or its capture throws, so the
        // publish still goes out.
        byte[] suits = System.Array.Empty<byte>();
        if (_frames)
            Guard("Exosuit checkpoint", () => suits = ForgeOrdnance.Frames.FrameWorld.CaptureCheckpoint());
        // Published last, after every part has written its own snapshot.
        Guard("Checkpoint", () => Session.PublishCheckpoint(suits));
    }

    // A checkpoint was reloaded: transient state clears and each part restores its own.
    private static void CheckpointReloaded()
    {
        // The session resets before the parts restore, so they restore onto cleared transient
        // state.
        Guard("Checkpoint reload", Session.CheckpointReloaded);
        if (_arsenal)
        {
            // Open strike beams close before the Arsenal state is voided.
            Guard("Checkpoint reload (strike beams)", ForgeOrdnance.Arsenal.StrikeVisuals.CloseReplay);
            VoidArsenal(ForgeOrdnance.Arsenal.ArsenalVoid.CheckpointReload);
        }
        if (_frames)
            Guard("Exosuit checkpoint reload", ForgeOrdnance.Frames.FrameWorld.CheckpointReloaded);
    }

    // The call-ins follow the master: a host change or a completed migration hands the session
    // its own step, then Arsenal and the exosuits theirs.
    private static void HostChanged() => AuthorityChanged(Session.HostChanged);
    private static void MigrationCompleted() => AuthorityChanged(Session.MigrationCompleted);

    private static void AuthorityChanged(Action carrier)
    {
        // The session takes its authority step first; Arsenal and the exosuits follow.
        Guard("Host change", carrier);
        if (_arsenal)
            VoidArsenal(ForgeOrdnance.Arsenal.ArsenalVoid.HostChange);
        if (_frames)
            Guard("Exosuit host change", ForgeOrdnance.Frames.FrameWorld.AuthorityChanged);
    }

    // A spawned item reaches the beacon hook, and Arsenal's deployables when Arsenal loaded.
    private static void ItemSpawned(pItemSpawnData data, ItemReplicator replicator)
    {
        BeaconSpawnHook.OnSpawned(data, replicator);
        if (!_arsenal)
            return;
        // Own catch: a failing deployable handler must not bubble into the spawn event and stop
        // its other listeners.
        try { ForgeOrdnance.Arsenal.DeployableActions.OnItemSpawned(data, replicator); }
        catch (Exception e) { Logger.ErrorOnce("ordnance-deployable-spawn-failed", "a deployable's spawn handler failed: " + e); }
    }

    /// <summary>
    /// Every Arsenal subsystem clears in one guard; the reason is passed only to the heavy weapons,
    /// which clear differently per reason.
    /// </summary>
    private static void VoidArsenal(ForgeOrdnance.Arsenal.ArsenalVoid why) => Guard(
        "Clearing the Arsenal state (" + why + ")", () =>
        {
            ForgeOrdnance.Arsenal.Strikes.Clear();
            ForgeOrdnance.Arsenal.StrikeVisuals.Clear();
            ForgeOrdnance.Arsenal.HeavyWeapons.Clear(why);
            ForgeOrdnance.Arsenal.Grenades.Clear();
            ForgeOrdnance.Arsenal.HomingFire.Clear();
            ForgeOrdnance.Arsenal.Deployables.Clear();
        });

    // One step's own catch: an exception out of an event handler would otherwise skip what that
    // handler had left to run. The frame loops carry their own catch.
    private static void Guard(string what, Action step)
    {
        // Logged once per message text, so repeating failures do not flood the log.
        try { step(); }
        catch (Exception e) { Logger.ErrorOnce(what + " failed: " + e); }
    }

    // The plugin cannot be unloaded at runtime.
    public override bool Unload() => false;

    private static void Tick()
    {
        float time = ForgeCore.Frame.GameTime;
        // Read once per frame: the strikes and the exosuits both use it.
        bool host = ForgeCore.Session.IsHost;
        try
        {
            LobbyRules.Tick();
            LobbySync.Tick();
            _controller?.Update(time);
            Deliveries.Tick(time);
            OrdnanceArrival.Tick(time);
            OrdnanceClaims.Tick(time);
            BeaconLook.Tick(time);
            // The HUD draws from the controller, so it waits for one.
            if (_controller is not null)
                _hud?.Update(_controller, Session, time);
        }
        // An error costs this frame's updates, not the frame itself. The limiter keeps one
        // recurring error from filling the log.
        catch (Exception e) { Logger.ErrorOnce("ordnance-frame-failed", "the call-ins' frame failed: " + e); }
        // Each interface keeps serving whatever another's errors cost it this frame.
        if (_arsenal)
        {
            try
            {
                // Clients only show strikes; the host alone drives their timing.
                if (host) ForgeOrdnance.Arsenal.Strikes.Tick(time);
                ForgeOrdnance.Arsenal.StrikeVisuals.Tick(time);
                ForgeOrdnance.Arsenal.HeavyWeapons.Tick(time);
                ForgeOrdnance.Arsenal.Grenades.Tick(time);
                ForgeOrdnance.Arsenal.Deployables.Tick(time);
                ForgeOrdnance.Arsenal.ArcTrails.Tick(time);
            }
            catch (Exception e) { Logger.ErrorOnce("ordnance-arsenal-frame-failed", "Arsenal's frame failed: " + e); }
        }
        if (_frames)
        {
            try { ForgeOrdnance.Frames.FrameWorld.Tick(time, host); }
            catch (Exception e) { Logger.ErrorOnce("ordnance-frames-frame-failed", "the exosuits' frame failed: " + e); }
        }
    }

    // After the game's own frame: sentries re-aim after it. On their own catch, like every loop here.
    private static void LateTick()
    {
        float time = ForgeCore.Frame.GameTime;
        try { TurretLooks.LateTick(time); }
        catch (Exception e) { Logger.ErrorOnce("ordnance-late-frame-failed", "the turret looks' frame failed: " + e); }
        // The exosuits ride their wearers after the game's own movement and animation update.
        if (!_frames)
            return;
        try { ForgeOrdnance.Frames.FrameWorld.LateTick(time); }
        catch (Exception e) { Logger.ErrorOnce("ordnance-frames-late-frame-failed", "the exosuits' late frame failed: " + e); }
    }
}
