/*
 * Builds and drives the exosuit cockpit HUD on top of ForgeUI. Register creates the widgets and
 * hides them, Board loads a suit's record and spec into them, and Update or Leaving show or hide
 * each cockpit part along the boot plan's timeline as the suit powers on or down. Sync follows the
 * cockpit phase, switching the enemy overlays and taking the game's own HUD and chat only after
 * any retry pause. The per-frame paths run inside try blocks, and a failure hides the parts and
 * pauses drawing for RetrySeconds. Register must run first, as it creates the model and text the
 * other methods read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ForgeCore;
using ForgeUI;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance.Frames;

internal sealed class FrameHud
{
    /// <summary>
    /// Priorities passed to ForgeUI for the alert banner, the grabbed or stunned banner, and the
    /// bottom readings label.
    /// </summary>
    private const int BannerPriority = 20;
    private const int HeldPriority = 40;
    private const int ReadingsPriority = 60;

    private const float ChatWidth = 470f;
    private const int ChatLines = 6;
    private const int ChatPriority = 20;

    // The chat's type size, in pixels.
    private const float ChatTextPx = 18f;
    private const float ChatInputPx = 19f;

    /// <summary>
    /// Seconds the grabbed or stunned banner stays up; the same value is also given to the lamp and
    /// exit hints' slots and to their FadeWhenFamiliar.
    /// </summary>
    private const float HeldSeconds = 30f;

    // The barrier overlay's height on the armor bar.
    private const float BarrierHeight = 5f;

    // Waypoint budget for the idle suits' nameplates.
    private const int Markers = 8;

    // Enemies within this many metres show on the bearing arc.
    private const float ThreatRadius = 20f;

    // How long a refused hide, a failure or a released hide waits before the cockpit tries again.
    private const float RetrySeconds = 1f;

    // The cockpit parts, CockpitPart's members in order.
    private const int PartCount = CockpitParts.Count;

    /// <summary>
    /// _model turns the suit record into the fractions and timers the widget callbacks read; it
    /// holds the current _words and is handed new ones on a language change.
    /// </summary>
    private FrameHudModel _model;
    private FrameWords _words;
    private UIKitMod _ui;
    private GameHudHide _hide;
    private GameChatMove _chat;
    private HudBanner _banner;
    private HudBanner _heldBanner;
    private PlayerHold _held;

    private static readonly Color Primary = UIKitColors.Cockpit;
    private static readonly Color Warning = UIKitColors.Orange;
    private EnemyHealthBar _enemyBars;
    private HitFeedback _hits;

    private HudNotices _notices;

    private HudBootMessage _link;
    private ScreenPowerOn _power;
    private HudSegmentBar _bars;
    private HudSilhouette _silhouette;
    private HudArcGauge _clip;
    private HudArcGauge _heat;
    private HudLoadout _loadout;
    private CrosshairAttachment _aim;
    private HudBearingArc _threats;
    private HitEdge _edge;
    private Visor _visor;
    /// <summary>
    /// _scope maps the cockpit phase to what applies: whether the cockpit parts are shown, whether
    /// the visor is drawn and whether the game HUD is hidden.
    /// </summary>
    private readonly CockpitScope _scope = new CockpitScope();

    // The steady level both cockpit arcs hold, and the core alpha the bars hold.
    private const float ArcSteady = 0.7f;
    private const float CoreAlpha = 0.85f;

    private EnemyOutline _outline;
    private readonly FrameAlerts _alerts = new FrameAlerts();

    private HudLabel _readings;
    private HudSkillSlot _special;
    private HudSkillSlot _rockets;
    private HudSkillSlot _carry;
    private HudKeyHint _lamp;
    private HudKeyHint _exit;

    // Null until the first carry hint; false while the hands are empty ("take"), otherwise "stow".
    private bool? _carryState;
    private string _carryKey = "";
    private HudTeammates _mates;

    private HudObjectives _objectives;
    private HudInteraction _interaction;

    private HudSubtitles _subtitles;

    private HudWaypoints _plates;

    private HudWaypoints _around;
    private WaypointId _aroundPoint;
    /// <summary>
    /// The boarded suit, read by Part and Hit for its spec and armor; Hide sets it to null, which
    /// keeps the spec-dependent skill slots hidden.
    /// </summary>
    private FrameRecord _record;
    /// <summary>
    /// Set once the armor bar's roll-up has been decided for this boarding, so it plays at most
    /// once; Board clears it.
    /// </summary>
    private bool _barsRolled;
    /// <summary>
    /// Strut slide handed to the visor: the entering fade level while boarding, and 1 once Update
    /// runs.
    /// </summary>
    private float _slide;

    private BootPlan _plan = BootPlan.Default;
    /// <summary>
    /// Time before which Update, Leaving and WarmHud do nothing after a failure; Fault sets it
    /// RetrySeconds ahead and Board clears it.
    /// </summary>
    private float _faultUntil = float.NegativeInfinity;
    /// <summary>
    /// Earliest time the game HUD hide and the chat move may be asked for again after ForgeUI
    /// refused or released them.
    /// </summary>
    private float _takeAgainAt = float.NegativeInfinity;
    /// <summary>
    /// The widgets CheckOnScreen inspects, filled at the end of Register and empty until then.
    /// </summary>
    private HudWidget[] _parts = Array.Empty<HudWidget>();
    /// <summary>
    /// True once every shown part was found on screen; checks stop until Board or a switch to Off
    /// or Boarding clears it.
    /// </summary>
    private bool _onScreen;
    private float _nextScreenCheck;
    private float _missingSince = -1f;

    private UIText NameOf(FrameRecord r)
    {
        string lang = UIKit.Language;
        // A cached name counts only when stored under the current language, so a language switch
        // rebuilds each suit's name the next time it is asked for.
        if (_names.TryGetValue(r.DefinitionKey, out var cached) && cached.Lang == lang)
            return cached.Text;
        // ErrorOnce, not Warn: this is reached from the per-frame HUD path. Negative-cached per
        // language, so a suit without a definition keeps its empty name rather than rebuilding it
        // every frame.
        var name = FrameWorld.DefinitionName(r.DefinitionKey);
        if (name == null)
        {
            Plugin.Logger.ErrorOnce("Exosuit " + r.Spec.Model + " has no name: no loaded definition has key " + r.DefinitionKey + ".");
            _names[r.DefinitionKey] = (lang, UIText.Empty);
            return UIText.Empty;
        }
        var text = UIText.Plain(name);
        _names[r.DefinitionKey] = (lang, text);
        return text;
    }

    // definitionKey → (language, text): resolved once per suit and language, not per frame.
    private readonly System.Collections.Generic.Dictionary<uint, (string Lang, UIText Text)> _names = new();

    internal FrameWords Words => _words;
    internal CockpitPhase Phase => _scope.Phase;

    // Widgets stay hidden until the cockpit shows them.
    internal void Register()
    {
        // Any Add call below may return null; widgets are configured only when they exist, so a
        // missing one leaves the rest of the cockpit working.
        _ui = UIKit.Mod("EvtaNix.ForgeOrdnance");
        _words = MakeWords();
        _model = new FrameHudModel(_words);
        // On a language change, the words are rebuilt and pushed into the model. With a suit
        // boarded, the boot message is also prepared again with that suit's armor percent.
        UIKit.LanguageChanged += () => { _words = MakeWords(); _model.Words = _words; if (_record != null) _link?.Prepare(FrameBootMessage.Words(_words, Percent(_record))); };
        FrameHudArt.Register(_ui);

        // Sync sets this hide Active while the phase asks for the game HUD to be hidden; the chat
        // move below follows the same rule.
        _hide = _ui.HideGameHud("Pilot", GameHudPart.Standing | GameHudPart.Loot | GameHudPart.WorldMarkers
            | GameHudPart.CallHud | GameHudPart.Chat);
        _chat = _ui.MoveGameChat("PilotChat", HudRegion.BottomLeft, ChatPriority, ChatWidth, ChatLines);
        if (_chat != null)
        {
            _chat.Accent = Primary;
            _chat.Look = new ChatLook
            {
                TextPx = ChatTextPx,
                InputPx = ChatInputPx,
                Text = Primary.Faded(0.88f),
                Alert = Warning,
                Input = UIKitColors.Bright,
                Caret = Primary,
                IdleLines = 3,
                IdleSeconds = 10f,
                IdleOpacity = CoreAlpha,
            };
        }

        // When the kit takes a hide or the chat move back, ask again only after a pause.
        if (_hide != null)
            _hide.Released += _ => KitReleased();
        if (_chat != null)
            _chat.Released += _ => KitReleased();

        _banner = _ui.AddBanner("Banner", BannerPriority);

        _heldBanner = _ui.AddBanner("Held", HeldPriority);
        _notices = _ui.AddNotices("Notices");

        _link = _ui.AddBootMessage("Link", FrameBootMessage.Beats, FrameBootMessage.Look);

        _silhouette = _ui.AddSilhouette("Damage", FrameHudArt.Silhouette,
            new HudSlot(HudRegion.RightMid, 52, 170f, 190f, 1, 0f));
        if (_silhouette != null)
        {
            _silhouette.TickRing = true;
            _silhouette.Caption = UIText.Key("hud.hull");
        }

        // The armor bar reads its fraction from the model on each draw; its barrier overlay and
        // readout maxima are set per suit in Board.
        _bars = _ui.AddSegmentBar("Armor", () => _model.ArmorFraction, 10);
        if (_bars != null)
        {
            _bars.OverlayShown = () => _model.BarrierShown;
            _bars.OverlayProgress = () => _model.BarrierRecovery;
            _bars.OverlayHeight = BarrierHeight;
            _bars.OverlayIcon = FrameHudArt.Shield;
            // Under and Infection read the player's own health and infection, alongside the suit
            // armor the bar shows.
            _bars.Under = () => UIKit.Vitals.Health;
            _bars.Infection = () => UIKit.Vitals.Infection;
            _bars.Colour = Alpha(Primary, CoreAlpha);
            _bars.EaseRate = 7f;
            // Thresholds on the bar's fraction: warning at 0.4, critical pulse at 0.25, fail at
            // 0.1; for a 200-armor suit that is 80, 50 and 20 armor.
            _bars.WarnAt = 0.4f;
            _bars.CriticalAt = 0.25f;
            _bars.CriticalPulse = MeterPulse.Warn;
            _bars.FailAt = 0.1f;
        }

        // The magazine arc shows the held weapon's fraction; Feed sets its Cells each frame from
        // the magazine size.
        _clip = _ui.AddArcGauge("Magazine", () => UIKit.Inventory.Held.Fraction, ArcSide.LowerLeft);
        if (_clip != null)
        {
            _clip.Refilling = () => _model.ReloadProgress;
            _clip.EndReadout = () => UIKit.Inventory.HeldText;
            _clip.InnerRing = true;
            _clip.Colour = Primary;
            _clip.SteadyAlpha = ArcSteady;
        }

        // The heat arc fills with the model's heat. HigherIsWorse marks a full arc as the bad end,
        // and Critical follows the model's overheated flag.
        _heat = _ui.AddArcGauge("Heat", () => _model.Heat, ArcSide.LowerRight);
        if (_heat != null)
        {
            _heat.Colour = Primary;
            _heat.SteadyAlpha = ArcSteady;
            _heat.Critical = () => _model.Overheated;
            _heat.HigherIsWorse = true;
            _heat.EndIcon = FrameHudArt.Heat;
            _heat.Cells = 24;
            _heat.InnerRing = true;
            _heat.CriticalLabel = UIText.Key("hud.overheat");
        }

        _aim = _ui.AddCrosshairAttachment("Aim");
        if (_aim != null)
        {
            _aim.Dot = true;
            _aim.HideWhileAiming = true;
            _aim.Ring = false;
            _aim.Ticks = 4;
            _aim.TickLength = 8f;
            _aim.Radius = 18f;
        }
        _loadout = _ui.AddLoadout("Loadout");
        if (_loadout != null)
        {
            _loadout.Title = UIText.Key("hud.loadout");
            _loadout.AmmoSource = SuitGunAmmo;
        }
        // The readings label joins zone, heading and altitude on one centred line.
        _readings = _ui.AddLabel("Readings", new HudSlot(HudRegion.BottomCenter, ReadingsPriority, 480f, 28f), () => UIKit.Location.Zone,
            () => UIKit.Location.Heading, () => UIKit.Location.Altitude);
        if (_readings != null) { _readings.Inline = true; _readings.Align = HudAlign.Center; }

        // These slots share RightMid with the silhouette, hints and teammates, differing by the
        // second HudSlot value: 52 for the silhouette, 51 to 49 for the skill slots, 45 and 44 for
        // the hints, 30 for the teammates. Special's icon, label, cooldown and key are set per
        // suit in Board.
        _special = _ui.AddSkillSlot("Special", () => _model.SpecialRemaining, 1f, (UIText)FrameKeys.Special.Name,
            new HudSlot(HudRegion.RightMid, 51, 90f, 112f, 1, 0f));
        if (_special != null) _special.Progress = () => _model.SpecialProgress;
        _rockets = _ui.AddSkillSlot("Rockets", () => _model.RocketRemaining, 1f, (UIText)FrameKeys.Rockets.Name,
            new HudSlot(HudRegion.RightMid, 50, 90f, 112f, 1, 0f));
        if (_rockets != null) { _rockets.Icon = FrameHudArt.Rockets; _rockets.Label = UIText.Key("hud.rockets"); }

        // The carry slot has no cooldown of its own, since its remaining time is 0. Its count is 0
        // until CarryHint first sets a state and 1 afterwards, and CarryHint also sets its key and
        // label.
        _carry = _ui.AddSkillSlot("Carry", () => 0f, 1f, (UIText)FrameKeys.Special.Name,
            new HudSlot(HudRegion.RightMid, 49, 90f, 112f, 1, 0f));
        if (_carry != null)
        {
            _carry.Icon = FrameHudArt.Carry;
            _carry.Count = () => _carryState.HasValue ? 1 : 0;
        }

        _lamp = _ui.AddKeyHint("Lamp", FrameKeys.Lamp, UIText.Key("hud.lamp"),
            new HudSlot(HudRegion.RightMid, 45, 160f, HeldSeconds, 2, 0f));
        if (_lamp != null)
        {
            _lamp.Icon = FrameHudArt.Lamp;
            _lamp.FadeWhenFamiliar(HeldSeconds, 0.3f);
        }

        // Exit's hold ring is HudKeyHint's own, progressing while the key is down.
        _exit = _ui.AddKeyHint("Exit", FrameKeys.Exit, UIText.Key("hud.exit"),
            new HudSlot(HudRegion.RightMid, 44, 160f, HeldSeconds, 2, 0f));
        if (_exit != null)
        {
            _exit.Icon = FrameHudArt.Exit;
            _exit.HoldSeconds = 0.8f;
            _exit.FadeWhenFamiliar(HeldSeconds, 0.3f);
        }

        _mates = _ui.AddTeammates("Mates", new HudSlot(HudRegion.RightMid, 30, 290f, 142f, 0, 16f));
        {
            // A teammate piloting a suit gets an armor bar of armor over spec armor, clamped to
            // 0..1, with the divisor at least 1. Armor 150 of 200 gives 0.75, and a spec armor of
            // 0 divides by 1. A player without a unit gets no tag.
            var tag = _ui.AddTeammateTag("Armour", (SNetwork.SNet_Player player) =>
            {
                FrameUnit unit = FrameWorld.PilotUnit(player.Lookup);
                if (unit == null)
                    return TeammateTag.None;
                return new TeammateTag
                {
                    Bar = Math.Clamp(unit.Record.Armor / Math.Max(1f, unit.Record.Spec.Armor), 0f, 1f),
                };
            });
            if (tag != null)
                tag.Colour = Primary.Faded(0.6f);
        }

        if (_mates != null)
        {
            _mates.Width = 290f;
            _mates.RowHeight = 36f;
            _mates.RowStep = 42f;
            _mates.Segments = 10;
            _mates.RowBacking = UIKitColors.Plate.Faded(0.5f);
            _mates.RowFrame = Primary.Faded(0.22f);
            _mates.IconColour = Primary.Faded(CoreAlpha);
            _mates.Header = UIText.Key("hud.squad");
            _mates.HeaderIcon = FrameHudArt.Teammate;
            _mates.AmmoWarnColour = UIKitColors.Orange;

            // The mark of the suit the wearer is inside, or nothing when their unit is missing.
            _mates.Icon = (SNetwork.SNet_Player player) =>
            {
                FrameUnit unit = FrameWorld.PilotUnit(player.Lookup);
                return unit == null ? null : FrameHudArt.Mark(unit.Record.Spec.Model);
            };
        }
        _objectives = _ui.AddObjectives("Objectives", new HudSlot(HudRegion.LeftUpper, 50, 370f, 100f));

        if (_objectives != null)
        {
            _objectives.TagIcon = FrameHudArt.Objective;
            _objectives.Ruler = true;

            _objectives.Width = 330f;
            _objectives.MainLines = 3;
            _objectives.TagPx = 12f;
            _objectives.HeaderPx = 12f;
            _objectives.TextPx = 15f;
            _objectives.SubPx = 12.5f;
            _objectives.HeaderColour = Primary.Faded(0.55f);
            _objectives.TextColour = Primary.Faded(0.93f);
            _objectives.SubColour = Primary.Faded(0.58f);
            _objectives.Backing = UIKitColors.Plate.Faded(0.46f);
            _objectives.Chamfer = 10f;
            _objectives.AccentBar = Primary.Faded(0.42f);
        }
        _interaction = _ui.AddInteraction("Interaction");
        if (_interaction != null)
        {
            _interaction.KeyBox = true;
            _interaction.ProgressStyle = InteractionProgress.Ring;

            _interaction.AtGamePrompt = true;
            _interaction.AtGameMessage = true;
        }
        _subtitles = _ui.AddSubtitles("Subtitles");
        // The bearing arc gathers enemies within ThreatRadius itself and also draws a compass
        // without teammates.
        _threats = _ui.AddBearingArc("Threats", 24);
        if (_threats != null)
        {
            _threats.AutoEnemies(ThreatRadius, 0.25f);
            _threats.HideInView = true;
            _threats.RearIcon = FrameHudArt.ArrowAround;
            _threats.RearText = UIText.Key("hud.behind");
            _threats.Compass = true;
            _threats.CompassTeammates = false;
        }

        _edge = _ui.AddHitEdge("Hits");
        _visor = _ui.AddVisor("Visor");
        if (_visor != null)
        {
            _visor.CracksPicture = FrameHudArt.VisorCracks;
        }

        // Enemy outline, enemy health bars and hit numbers are created here, but Sync sets their
        // Active flag from the phase: on only while Worn.
        _outline = Outlines.AddEnemyOutline("EvtaNix.ForgeOrdnance", "Cockpit");
        _enemyBars = _ui.AddEnemyHealthBars("Cockpit");
        _hits = _ui.AddHitFeedback("Cockpit", new HitFeedbackStyle
        {
            HitMarker = false,
            NumberPx = 21f,
        });

        // Nameplates over the idle suits.
        _plates = _ui.AddWaypoints("Suit", Markers);
        if (_plates != null)
        {
            _plates.ShowDistance = false;
            _plates.EdgeArrow = false;
            _plates.FadeStart = 25f;
            _plates.FadeEnd = 40f;
            _plates.BarColour = Primary;
            _plates.Above = true;
        }

        // The one marker that points the way around to a suit's entrance.
        _around = _ui.AddWaypoints("Around", 1);
        if (_around != null)
            _around.ShowDistance = false;

        // This order is only the order CheckOnScreen lists missing parts in; _interaction and
        // _subtitles stay out of that check. Hide then puts every part away until the cockpit
        // shows it.
        _parts = new HudWidget[] { _bars, _readings, _objectives, _special, _rockets, _lamp, _exit, _carry, _silhouette, _mates, _loadout, _threats, _clip, _heat };
        Hide();

        // A missing hide, chat move, armor bar or boot message is logged once; other null widgets
        // are just skipped.
        if (_hide == null || _chat == null || _bars == null || _link == null)
        {
            Plugin.Logger.ErrorOnce("Part of the exosuit cockpit could not be registered with ForgeUI (see its log above); the game's HUD stays as it is while piloting.");
        }
    }

    // The mod's text, resolved by ForgeUI from the game's active language.
    private FrameWords MakeWords()
    {
        var mod = _ui;
        return new FrameWords(key => mod.Text(key));
    }

    /// <summary>
    /// Armor as a whole percent of spec armor, clamped to 0..100 with the divisor at least 1. For
    /// example, 73.4 of 200 gives 36.7, shown as 37.
    /// </summary>
    private static int Percent(FrameRecord r) => (int)Math.Round(100f * Math.Clamp(r.Armor / Math.Max(1f, r.Spec.Armor), 0f, 1f));

    internal void Sync(CockpitPhase phase, float now)
    {
        // The phase-driven switches run only when the phase changes; the hide and chat requests
        // below are checked on every call.
        if (phase != _scope.Phase)
        {
            _scope.Set(phase);
            bool worn = _scope.Phase == CockpitPhase.Worn;
            if (_outline != null)
                _outline.Active = worn;
            if (_enemyBars != null)
                _enemyBars.Active = worn;
            if (_hits != null)
                _hits.Active = worn;
            if (!_scope.Cockpit)
                Parts(false);
            if (!_scope.Visor)
                _visor?.Hide();
            // Off and Boarding clear the on-screen record, so the next power-on checks and logs
            // its parts afresh.
            if (phase == CockpitPhase.Off || phase == CockpitPhase.Boarding)
            {
                _onScreen = false;
                _missingSince = -1f;
            }
        }

        bool take = _scope.HideGameHud;
        // Taking the hide waits for _takeAgainAt after a refusal or release, while giving it back
        // happens at once. Reading Active back after the assignment shows whether ForgeUI accepted
        // it; if not, NotTaken schedules the next try.
        if (_hide != null && _hide.Active != take && (!take || now >= _takeAgainAt))
        {
            _hide.Active = take;
            if (_hide.Active != take)
                NotTaken("game HUD hide", now);
        }
        // The chat move follows the same rule and shares the same retry time as the hide.
        if (_chat != null && _chat.Active != take && (!take || now >= _takeAgainAt))
        {
            _chat.Active = take;
            if (_chat.Active != take)
                NotTaken("chat move", now);
        }
    }

    private void NotTaken(string what, float now)
    {
        // The hide and the chat move both wait on this one time, so a refusal of either delays
        // both.
        _takeAgainAt = now + RetrySeconds;
        Plugin.Logger.ErrorOnce("Exosuit cockpit: ForgeUI did not take the " + what + " while " + _scope.Phase + " (its reason is in ForgeUI's log line above); the game's HUD shows with the cockpit and it is asked again every " + Log.Num(RetrySeconds) + " s.");
    }

    private void KitReleased()
    {
        // Uses Time.time, since the release event carries no clock value.
        _takeAgainAt = Time.time + RetrySeconds;
    }

    internal void Board(FrameRecord r, BootPlan plan)
    {
        // Boarding starts clean: any failure pause and retry wait are dropped, and the on-screen
        // check runs again.
        _faultUntil = float.NegativeInfinity;
        _takeAgainAt = float.NegativeInfinity;
        _onScreen = false;
        _missingSince = -1f;
        _record = r;
        _plan = plan;
        _link?.Stop();
        _barsRolled = false;
        _bars?.Restart();
        _alerts.Reset();
        // The boot message is prepared now with this suit's armor percent; Update plays it along
        // the boot timeline.
        _link?.Prepare(FrameBootMessage.Words(_words, Percent(r)));
        if (_silhouette != null)
        {
            _silhouette.Center = FrameHudArt.Mark(r.Spec.Model);
            _silhouette.CenterLabel = NameOf(r);
        }

        FrameSpec spec = r.Spec;
        if (_special != null)
        {
            // A spec with several specials shows only the first found, in the order boost, siege,
            // scan. Only a boost supplies a cooldown, and only charge and siege show a key, so a
            // scan slot has none.
            FrameSpecialKind kind = spec.Boost != null ? FrameSpecialKind.Charge
                : spec.Siege != null ? FrameSpecialKind.Siege
                : spec.Scan != null ? FrameSpecialKind.Scan
                : FrameSpecialKind.None;
            _special.Icon = FrameHudArt.Skill(kind);
            _special.Label = kind switch
            {
                FrameSpecialKind.Charge => UIText.Key("special.charge"),
                FrameSpecialKind.Siege => UIText.Key("special.siege"),
                FrameSpecialKind.Scan => UIText.Key("special.scan"),
                _ => UIText.Empty,
            };
            _special.Cooldown = spec.Boost?.Cooldown ?? 0f;
            _special.Key = kind == FrameSpecialKind.Charge || kind == FrameSpecialKind.Siege
                ? (UIText)FrameKeys.Special.Name
                : UIText.Empty;
        }
        // Only suits with rockets set these; Part keeps the rockets slot hidden for the others.
        if (_rockets != null && spec.Rockets != null)
        {
            _rockets.Cooldown = spec.Rockets.Cooldown;
            _rockets.Key = (UIText)FrameKeys.Rockets.Name;
        }
        if (_bars != null)
        {
            // The barrier overlay reads the model only for suits with a shield and is cleared
            // otherwise. The readouts scale to shield capacity and to spec armor, the latter at
            // least 1.
            _bars.Overlay = spec.Shield != null ? () => _model.BarrierFraction : null;
            _bars.OverlayReadoutMax = spec.Shield?.Capacity ?? 0f;
            _bars.ReadoutMax = Math.Max(1f, spec.Armor);
        }
        _silhouette?.Reset();
    }

    internal void Entering(float black)
    {
        // While entering, the power-on screen fades by the given black level and the visor struts
        // slide by the same value. The visor shows no cracks or heat.
        _power?.Fade(black);
        _slide = black;
        ShowVisor(0f, 0f);
    }

    internal void Update(FrameRecord r, FrameGunReading gun, float heat, bool overheated, float now, float lastScanAt, float rocketsReadyAt, float boot)
    {
        // Struts sit fully in place from Update on. The power-on screen still advances during a
        // failure pause, which returns just after.
        _slide = 1f;
        _power?.PowerOn(boot);
        if (now < _faultUntil)
            return;
        try
        {
            _model.Update(r, gun, heat, overheated, now, lastScanAt, rocketsReadyAt);
            FrameAlert alert = _alerts.Next(r);
            if (alert != FrameAlert.None)
                Banner(FrameAlerts.Text(alert, _words), FrameAlerts.Tone(alert), FrameAlerts.Seconds(alert));
            Held(UIKit.Vitals.Held);
            Feed(r);
            _link?.Play(BootPlan.MessageAt(boot));

            // The roll-up is decided once per boarding, on the first frame the Bars part is shown.
            // It plays with a visor sweep only while the boot has not settled, so a first showing
            // after the settle point skips it.
            if (_scope.Cockpit && _plan.Shown(CockpitPart.Bars, boot) && !_barsRolled)
            {
                _barsRolled = true;
                if (boot < _plan.Settled)
                {
                    _bars?.RollUp();
                    _visor?.Sweep(0.6f);
                }
            }

            // Parts newly shown before the plan settles play their reveal; ones shown later just
            // appear.
            bool reveal = boot < _plan.Settled;
            for (int i = 0; i < PartCount; i++)
            {
                var part = (CockpitPart)i;
                Part(part, _scope.Cockpit && _plan.Shown(part, boot), reveal);
            }
            Show(_interaction, _scope.Cockpit);
            Show(_subtitles, _scope.Cockpit);
            // Visor heat is 1 when overheated; otherwise it rises from 0 at heat 0.7 to 1 at heat
            // 1.0, so heat 0.85 gives 0.5. Cracks follow the armor fraction.
            ShowVisor(VisorMath.CracksFor(_model.ArmorFraction), overheated ? 1f : Math.Clamp((_model.Heat - 0.7f) / 0.3f, 0f, 1f));

            if (_scope.Cockpit && boot >= _plan.Settled)
                CheckOnScreen(boot, now);
        }
        catch (Exception e)
        {
            Fault(e);
        }
    }

    // Once the power-on has settled, check that every shown part really reached the screen and
    // log the ones that did not, once per boarding.
    private void CheckOnScreen(float boot, float now)
    {
        // Once all parts were found on screen, checks stop; until then they run at most every half
        // second.
        if (_onScreen || now < _nextScreenCheck)
            return;
        _nextScreenCheck = now + 0.5f;

        int missing = 0;
        for (int i = 0; i < _parts.Length; i++)
        {
            if (Missing(_parts[i]))
                missing++;
        }
        if (missing == 0)
        {
            _onScreen = true;
            return;
        }
        // Only the first check that finds parts missing logs, so one boarding writes at most one
        // list; _missingSince is cleared only on boarding or on entering Off or Boarding.
        if (_missingSince >= 0f)
            return;
        _missingSince = now;

        var list = new StringBuilder();
        for (int i = 0; i < _parts.Length; i++)
        {
            HudWidget part = _parts[i];
            if (!Missing(part))
                continue;
            // Each entry gives the widget id, its layout state and whether its root was ever
            // built.
            list.Append(list.Length == 0 ? "" : ", ").Append(part.Id).Append(' ').Append(part.HudElement.State)
                .Append(part.HudElement.Root == null ? " (not built)" : "");
        }
        Plugin.Logger.ErrorOnce("Exosuit cockpit: " + missing + " of its parts are shown by the suit but not on screen " + Log.Num(boot)
            + " s into the power-on: " + list + " (ForgeUI's HUD line above says why: a game screen open, no HUD camera, the screen not measured, a failed element).");
    }

    private static bool Missing(HudWidget part)
    {
        // Hidden or absent widgets never count as missing; a visible one counts unless its layout
        // is Placed or Drawn.
        if (part == null || !part.Visible)
            return false;
        LayoutState state = part.HudElement.State;
        return state != LayoutState.Placed && state != LayoutState.Drawn;
    }

    internal void Leaving(float down, float now)
    {
        _power?.PowerDown(down);
        if (now < _faultUntil)
            return;
        try
        {
            // Parts leave on their own schedule by power-down time through
            // CockpitParts.ShownLeaving, without a reveal.
            for (int i = 0; i < PartCount; i++)
            {
                var part = (CockpitPart)i;
                Part(part, _scope.Cockpit && CockpitParts.ShownLeaving(part, down));
            }
            // Interaction prompts, subtitles and the rocket mark are put away on every leaving
            // frame.
            Show(_interaction, false);
            Show(_subtitles, false);
            _aim?.ClearMark();
            _link?.PowerDown(down);
            // The visor is kept until 0.78 s into the power-down.
            if (down >= FrameBootScreen.DownDark)
                _visor?.Hide();
        }
        catch (Exception e)
        {
            Fault(e);
        }
    }

    internal void Hide()
    {
        // Each widget call here tolerates a null widget, so Hide works at the end of Register even
        // when some parts failed to register.
        _power?.Hide();
        _alerts.Reset();
        Held(PlayerHold.None);
        _record = null;
        Parts(false);
        _visor?.Hide();
        _edge?.Clear();
        _aim?.ClearMark();
        _link?.Stop();
        _plates?.Clear();
        _around?.Clear();
    }

    private void Held(PlayerHold held)
    {
        // The held banner changes only when the hold state changes; any hold other than Grabbed
        // shows the stunned text.
        if (held == _held)
            return;
        _held = held;
        if (held == PlayerHold.None)
        {
            _heldBanner?.Hide();
            return;
        }
        _heldBanner?.Show((UIText)(held == PlayerHold.Grabbed ? _words.Grabbed : _words.Stunned), NoticeTone.Alert, HeldSeconds, null);
    }

    private static void Show(HudWidget widget, bool visible, bool reveal = false)
    {
        // Unchanged visibility is a no-op, so Reveal plays only on a hidden-to-visible change, not
        // on each frame.
        if (widget == null || widget.Visible == visible)
            return;
        widget.Visible = visible;
        if (visible && reveal)
            widget.Reveal();
    }

    private void Parts(bool shown)
    {
        for (int i = 0; i < PartCount; i++)
            Part((CockpitPart)i, shown);
        Show(_interaction, shown);
        Show(_subtitles, shown);
    }

    private void Part(CockpitPart part, bool shown, bool reveal = false)
    {
        // The spec-dependent slots read the boarded record; with none, they stay hidden even when
        // shown is true.
        FrameRecord r = _record;
        switch (part)
        {
            case CockpitPart.Bars:
                Show(_bars, shown, reveal);
                Show(_readings, shown, reveal);
                return;
            case CockpitPart.Objectives:
                Show(_objectives, shown, reveal);
                return;
            case CockpitPart.Skills:
                Show(_special, shown && r != null && (r.Spec.Boost != null || r.Spec.Siege != null || r.Spec.Scan != null), reveal);
                Show(_rockets, shown && r?.Spec.Rockets != null, reveal);
                Show(_lamp, shown, reveal);
                Show(_exit, shown, reveal);
                Show(_carry, shown && r != null && r.Spec.CarryHeavy, reveal);
                Show(_silhouette, shown, reveal);
                return;
            case CockpitPart.Teammates:
                Show(_mates, shown, reveal);
                return;
            case CockpitPart.Weapon:
                Show(_loadout, shown, reveal);
                return;
            case CockpitPart.Radar:
                Show(_threats, shown, reveal);
                return;
            case CockpitPart.Arcs:
                Show(_clip, shown, reveal);
                Show(_heat, shown, reveal);
                // The crosshair attachment is toggled directly, without a reveal.
                if (_aim != null && _aim.Visible != shown)
                    _aim.Visible = shown;
                return;
        }
    }

    private void Feed(FrameRecord r)
    {
        if (_clip != null)
        {
            HeldMagazine held = UIKit.Inventory.Held;
            // Cells mark single rounds only for limited magazines of 1 to 60 rounds. A 30-round
            // clip gets 30 cells, while a 100-round clip or an unlimited weapon gets 0.
            int cells = held.Limited && held.Size > 0 && held.Size <= 60 ? held.Size : 0;
            if (_clip.Cells != cells)
                _clip.Cells = cells;
        }
        if (_aim != null)
            _aim.Tighten = r.Sieged ? 1f : 0f;
        if (_special != null)
            _special.Active = _model.SpecialActive;
    }

    private LoadoutAmmo? SuitGunAmmo(Player.InventorySlot slot)
    {
        // Only the special slot gets this readout; any other slot returns null.
        if (slot != Player.InventorySlot.GearSpecial)
            return null;
        // A gun still arriving in the slot takes precedence over the live one, so the readout
        // shows its incoming rounds first.
        SlotRounds? incoming = MechGun.Incoming(_model.StockCapacity);
        if (incoming.HasValue)
        {
            SlotRounds rounds = incoming.Value;
            return new LoadoutAmmo(rounds.Clip, rounds.Reserve, rounds.ClipSize, rounds.ReserveMax);
        }
        if (!MechGun.Active)
            return null;
        int clipSize = MechGun.ClipSize;
        // Reserve max is stock capacity less one clip, never below the current reserve. Stock 300,
        // clip 50 and reserve 200 give 250; a reserve of 280 gives 280.
        return new LoadoutAmmo(_model.Clip, _model.Reserve, clipSize, Math.Max(_model.StockCapacity - clipSize, _model.Reserve));
    }

    private static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

    internal void RocketMark(Vector3? landing, bool inRange)
    {
        if (_aim == null)
            return;
        // The rocket landing mark is drawn only in the cockpit; no landing or no cockpit clears
        // it.
        if (landing.HasValue && _scope.Cockpit)
        {
            _aim.Mark(landing.Value, inRange);
            return;
        }
        _aim.ClearMark();
    }

    internal void Hit(float sourceX, float sourceZ, float damage, bool shielded)
    {
        FrameRecord r = _record;
        if (r == null || !_scope.Cockpit)
            return;
        // Strength is damage over a tenth of spec armor (at least 1), clamped to 0.25..1. With
        // armor 400, damage 10 gives 0.25, 20 gives 0.5 and 60 gives 1.
        float strength = Math.Clamp(damage / Math.Max(1f, r.Spec.Armor * 0.1f), 0.25f, 1f);
        if (float.IsNaN(sourceX))
        {
            // No source: a faint flash from behind, unless the shield took it.
            if (!shielded)
                _edge?.Flash(180f, strength * 0.5f);
            return;
        }
        // The source is placed one unit above the suit's stored Y before it becomes a screen
        // bearing; a NaN bearing drops the hit.
        float bearing = UIKit.Bearing(new Vector3(sourceX, r.Y + 1f, sourceZ));
        if (float.IsNaN(bearing))
            return;
        // Visor interference plays even for shielded hits; only the edge flash and the silhouette
        // hit are skipped.
        _visor?.Interfere(strength * 0.6f, 0.25f);
        if (shielded)
            return;
        _edge?.Flash(bearing, strength);
        _silhouette?.Hit(bearing, damage, 1f - _model.ArmorFraction);
    }

    private void ShowVisor(float cracks, float heat)
    {
        // Nothing is drawn outside the phases where the visor applies; Sync hides it on leaving
        // them.
        if (_visor == null || !_scope.Visor)
            return;
        var state = new VisorState
        {
            Strength = 0f,
            Struts = 0f,
            Cracks = cracks,
            Heat = heat,
            StrutSlide = _slide,
        };
        _visor.Show(ref state);
    }

    internal void WorldMarkers()
    {
        if (_plates == null)
            return;
        IReadOnlyList<FrameUnit> units = FrameWorld.All;
        // The plates are rebuilt on every call. Only idle suits with a visual get one, in
        // FrameWorld.All order, up to the waypoint capacity.
        _plates.Clear();
        for (int i = 0; i < units.Count; i++)
        {
            FrameUnit unit = units[i];
            FrameRecord r = unit.Record;
            if (unit.Visual == null || r.State != FrameState.Idle)
                continue;
            if (_plates.Count == _plates.Capacity)
                break;
            var point = new Waypoint(unit.Visual.NameAt, NameOf(r), CompassPointKind.Plain)
            {
                Icon = FrameHudArt.Mark(r.Spec.Model),
                Row = true,
                Colour = FrameVisual.NameColour(r.Spec),
                Bar = Math.Clamp(r.Armor / Math.Max(1f, r.Spec.Armor), 0f, 1f),
            };
            _plates.Add(ref point);
        }
    }

    internal void Around(Vector3? entrance)
    {
        if (_around == null)
            return;
        if (!entrance.HasValue)
        {
            _around.Remove(_aroundPoint);
            return;
        }
        // The marker is raised 1.2 above the entrance. Move is tried first, and when it fails, a
        // new point is added and its id kept for the next move or removal.
        Vector3 at = entrance.Value + Vec.Up * 1.2f;
        if (!_around.Move(_aroundPoint, at))
        {
            var point = new Waypoint(at, UIText.Key("board.behind"), CompassPointKind.Plain)
            {
                Icon = FrameHudArt.ArrowAround,
            };
            _aroundPoint = _around.Add(ref point);
        }
    }

    internal void Banner(string text, FrameAlertTone tone, float seconds)
    {
        _banner?.Show((UIText)text, Tone(tone), seconds, null);
    }

    internal void Notice(string text)
    {
        _notices?.Push((UIText)text, NoticeTone.Info, 4f);
    }

    internal void Refused(FrameRequestKind kind, string reason)
    {
        // Slot feedback shows only in the cockpit; the reason text is pushed as a notice in every
        // case.
        if (_scope.Cockpit)
        {
            switch (kind)
            {
                case FrameRequestKind.Boost:
                case FrameRequestKind.Siege:
                    _special?.Deny();
                    break;
                case FrameRequestKind.Rockets:
                    _rockets?.Deny();
                    break;
                case FrameRequestKind.Exit:
                    _exit?.Attention();
                    break;
            }
        }
        Notice(reason);
    }

    internal void CarryHint(bool? inHands)
    {
        string key = FrameKeys.Special.Name;
        // The slot changes only when the hand state or key differs from the last hint. False reads
        // as take, while true and null read as stow.
        if (_carry == null || (inHands == _carryState && key == _carryKey))
            return;
        _carryKey = key;
        _carryState = inHands;
        _carry.Key = (UIText)key;
        _carry.Label = UIText.Key(inHands == false ? "hud.carryTake" : "hud.carryStow");
    }

    /// <summary>
    /// The exit hold advances only in the cockpit with the hint registered; otherwise it reports
    /// false.
    /// </summary>
    internal bool ExitHold(bool down, float dt) => _exit != null && _scope.Cockpit && _exit.Hold(down, dt);

    internal void LampUsed()
    {
        _lamp?.Used();
    }

    private static NoticeTone Tone(FrameAlertTone tone) => tone switch
    {
        FrameAlertTone.Good => NoticeTone.Good,
        FrameAlertTone.Warn => NoticeTone.Warn,
        FrameAlertTone.Alert => NoticeTone.Alert,
        _ => NoticeTone.Info,
    };

    private void Fault(Exception error)
    {
        // Update, Leaving and WarmHud return early until this time, then draw again. The cleanup
        // is guarded, so a second failure is only logged.
        _faultUntil = Time.time + RetrySeconds;
        Plugin.Logger.ErrorOnce("The exosuit cockpit failed (" + _scope.Phase + "); its parts are off and drawn again in " + Log.Num(RetrySeconds) + " s: " + error);
        try
        {
            Parts(false);
            _link?.Stop();
        }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce("The exosuit cockpit could not put its parts away after a failure: " + e);
        }
    }

    internal void RegisterScreens()
    {
        // Once the power-on screen exists, later calls return at once.
        if (_power != null)
            return;

        // Each panel's vertices are flattened into one array of x,y pairs: three vertices give six
        // floats, x0,y0,x1,y1,x2,y2.
        var panels = new float[FrameBootScreen.PanelCount][];
        for (int p = 0; p < panels.Length; p++)
        {
            int count = FrameBootScreen.VertexCount(p);
            var points = new float[count * 2];
            for (int v = 0; v < count; v++)
            {
                points[v * 2] = FrameBootScreen.X(p, v);
                points[v * 2 + 1] = FrameBootScreen.Y(p, v);
            }
            panels[p] = points;
        }

        // Each seam becomes four floats, its two end points.
        var seams = new float[FrameBootScreen.SeamCount][];
        for (int s = 0; s < seams.Length; s++)
        {
            FrameBootScreen.Seam(s, out float x0, out float y0, out float x1, out float y1);
            seams[s] = new[] { x0, y0, x1, y1 };
        }

        _power = _ui.AddPowerOn("PowerOn", new PowerOnSpec
        {
            Panels = panels,
            Seams = seams,
            Timeline = BootPlan.Default.Timeline,
            Priority = 50,
            Tint = new Color(0.8f, 0.94f, 1f, 1f),
            ChannelLeft = new Color(1f, 0.18f, 0.32f, 1f),
            ChannelMiddle = new Color(0.3f, 1f, 0.55f, 1f),
            ChannelRight = new Color(0.2f, 0.5f, 1f, 1f),
        });
    }

    internal string WarmNextLayer() => _ui.WarmNextLayer();

    internal bool WarmHud(FrameRecord sample, float now)
    {
        // Returns true without warming during a failure pause or without a boot message, and true
        // after a failure; otherwise it returns what the boot message's Warm reports.
        if (now < _faultUntil || _link == null)
            return true;
        try
        {
            _link.Prepare(FrameBootMessage.Words(_words, Percent(sample)));
            return _link.Warm();
        }
        catch (Exception e)
        {
            Fault(e);
            return true;
        }
    }
}
