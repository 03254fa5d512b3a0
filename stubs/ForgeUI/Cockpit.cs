// Stand-in for ForgeUI (UI kit): the HUD pieces the exosuit cockpit draws; each prints a `[hud]` line when what a player sees changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ForgeUI
{
    public enum HudRegion { BottomLeft, BottomCenter, RightMid, LeftUpper }

    public enum HudAlign { Left, Center, Right }

    public enum LayoutState { Hidden, Placed, Drawn, Failed }

    public enum NoticeTone { Info, Good, Warn, Alert }

    public enum MeterPulse { None, Warn }

    public enum InteractionProgress { Bar, Ring }

    public enum CompassPointKind { Plain }

    /// <summary>What holds the local player: nothing, an enemy's grab, or a stun.</summary>
    public enum PlayerHold { None, Grabbed, Stunned }

    [Flags]
    public enum GameHudPart
    {
        Standing = 1,
        Loot = 2,
        WorldMarkers = 4,
        CallHud = 8,
        Chat = 16,
    }

    /// <summary>Where a HUD piece sits: its region, its order there, its size, its column and the gap after it.</summary>
    public readonly struct HudSlot
    {
        public HudSlot(HudRegion region, int priority, float width, float height, int column = 0, float gap = 0f)
        {
            Region = region;
            Priority = priority;
            Width = width;
            Height = height;
            Column = column;
            Gap = gap;
        }

        public HudRegion Region { get; }
        public int Priority { get; }
        public float Width { get; }
        public float Height { get; }
        public int Column { get; }
        public float Gap { get; }
    }

    /// <summary>A HUD piece's element on screen: its layout state, and its root once built.</summary>
    public sealed class HudElement
    {
        public LayoutState State { get; internal set; } = LayoutState.Hidden;
        public object? Root { get; internal set; }
    }

    /// <summary>A HUD piece the kit lays out and draws; hidden until shown.</summary>
    public abstract class HudWidget
    {
        private bool _visible;
        private string _lastReading = "";

        protected HudWidget(UIKitMod mod, string id, HudSlot slot = default)
        {
            Mod = mod;
            Id = id;
            Slot = slot;
            mod.Register(this);
        }

        public UIKitMod Mod { get; }
        public string Id { get; }
        public HudSlot Slot { get; }
        public HudElement HudElement { get; } = new();

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                if (value)
                {
                    HudElement.Root ??= new GameObject("hud." + Id);
                    HudElement.State = LayoutState.Drawn;
                    HudOut.Line(Id + " shown");
                    Draw();
                }
                else
                {
                    HudElement.State = LayoutState.Hidden;
                    _lastReading = "";
                    HudOut.Line(Id + " hidden");
                }
            }
        }

        /// <summary>The piece's entrance animation.</summary>
        public void Reveal()
        {
            if (_visible) HudOut.Line(Id + " revealed");
        }

        /// <summary>What the piece reads now, as a line; empty for pieces with no reading.</summary>
        public virtual string Reading() => "";

        /// <summary>Draws the piece: prints its reading when it changed.</summary>
        public void Draw()
        {
            if (!_visible) return;
            string reading;
            try { reading = Reading(); }
            catch (Exception e)
            {
                if (HudElement.State != LayoutState.Failed) HudOut.Error("HUD element " + Id + " failed: " + e.Message);
                HudElement.State = LayoutState.Failed;
                return;
            }
            HudElement.State = LayoutState.Drawn;
            if (reading.Length == 0 || reading == _lastReading) return;
            _lastReading = reading;
            HudOut.Line(Id + ": " + reading);
        }

        protected string Shown(UIText text) => text.Resolve(Mod);

        protected static string Percent(float fraction)
            => float.IsNaN(fraction) ? "-" : Math.Round(Math.Clamp(fraction, 0f, 1f) * 100f).ToString(CultureInfo.InvariantCulture) + "%";
    }

    public static class UIKitColors
    {
        public static readonly Color Cockpit = new(0.62f, 0.86f, 1f, 1f);
        public static readonly Color Orange = new(1f, 0.56f, 0.17f, 1f);
        public static readonly Color Bright = new(0.96f, 0.97f, 0.96f, 1f);
        public static readonly Color Plate = new(0.02f, 0.035f, 0.05f, 1f);

        /// <summary>The colour at this opacity.</summary>
        public static Color Faded(this Color colour, float alpha) => new(colour.r, colour.g, colour.b, alpha);
    }

    // ------------------------------------------------------------------ the game's own HUD

    /// <summary>A request to hide parts of the game's HUD while Active.</summary>
    public sealed class GameHudHide
    {
        private bool _active;

        internal GameHudHide(string id, GameHudPart parts)
        {
            Id = id;
            Parts = parts;
        }

        public string Id { get; }
        public GameHudPart Parts { get; }

        /// <summary>Raised with the reason when the kit takes the hide back.</summary>
        public event Action<string>? Released;

        public bool Active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                HudOut.Line("game HUD " + Parts + (value ? " hidden" : " shown") + " (" + Id + ")");
            }
        }
    }

    public sealed class ChatLook
    {
        public float TextPx { get; set; }
        public float InputPx { get; set; }
        public Color Text { get; set; }
        public Color Alert { get; set; }
        public Color Input { get; set; }
        public Color Caret { get; set; }
        public int IdleLines { get; set; }
        public float IdleSeconds { get; set; }
        public float IdleOpacity { get; set; }
    }

    /// <summary>A request to move the game's chat into a HUD region while Active.</summary>
    public sealed class GameChatMove
    {
        private bool _active;

        internal GameChatMove(string id, HudRegion region, int priority, float width, int lines)
        {
            Id = id;
            Region = region;
            Priority = priority;
            Width = width;
            Lines = lines;
        }

        public string Id { get; }
        public HudRegion Region { get; }
        public int Priority { get; }
        public float Width { get; }
        public int Lines { get; }
        public Color Accent { get; set; }
        public ChatLook? Look { get; set; }

        public event Action<string>? Released;

        public bool Active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                HudOut.Line("chat " + (value ? "moved to " + Region : "back in place") + " (" + Id + ")");
            }
        }
    }

    // ------------------------------------------------------------------ banners and notices

    public sealed class HudBanner
    {
        private readonly UIKitMod _mod;

        internal HudBanner(UIKitMod mod, string id)
        {
            _mod = mod;
            Id = id;
        }

        public string Id { get; }
        public string? Text { get; private set; }

        public void Show(UIText text, NoticeTone tone, float seconds, Sprite? icon)
        {
            Text = text.Resolve(_mod);
            HudOut.Line("banner " + Id + " (" + tone + "): " + Text);
        }

        public void Hide()
        {
            if (Text == null) return;
            Text = null;
            HudOut.Line("banner " + Id + " hidden");
        }
    }

    public sealed class HudNotices
    {
        private readonly UIKitMod _mod;

        internal HudNotices(UIKitMod mod, string id)
        {
            _mod = mod;
            Id = id;
        }

        public string Id { get; }

        public void Push(UIText text, NoticeTone tone, float seconds)
        {
            string shown = text.Resolve(_mod);
            HudOut.Line("notice " + Id + " (" + tone + "): " + shown);
        }
    }

    // ------------------------------------------------------------------ boot message and power-on

    /// <summary>The boot message: header, checks, the link message, and the shutdown word.</summary>
    public sealed class HudBootMessage
    {
        private readonly HashSet<string> _shownBeats = new();

        internal HudBootMessage(string id, BootMessageBeats beats, BootMessageLook look)
        {
            Id = id;
            Beats = beats;
            Look = look;
        }

        public string Id { get; }
        public BootMessageBeats Beats { get; }
        public BootMessageLook Look { get; }
        public BootMessageWords? Words { get; private set; }
        public bool Warmed { get; private set; }

        public void Prepare(BootMessageWords words)
        {
            Words = words;
        }

        public bool Warm()
        {
            Warmed = Words != null;
            return Warmed;
        }

        public void Stop() => _shownBeats.Clear();

        private void Beat(string key, float at, float t, string line)
        {
            if (t < at || !_shownBeats.Add(key)) return;
            HudOut.Line(Id + ": " + line);
        }

        /// <summary>Plays the message at a moment of its own clock.</summary>
        public void Play(float t)
        {
            if (Words == null || t < 0f || t >= Beats.Duration) return;
            Beat("header", Beats.HeaderStart, t, Words.Header);
            for (int i = 0; i < Words.Checks.Length && i < Beats.CheckStarts.Length; i++)
                Beat("check" + i, Beats.CheckStarts[i] + Beats.CheckOk, t, Words.Checks[i] + " " + Words.Ok);
            Beat("stall", Beats.StallStart, t, Words.Stall);
            Beat("message", Beats.MessageStart, t, Words.Message);
            Beat("lock", Beats.MessageLock, t, Words.Message + " (locked)");
        }

        /// <summary>Plays the shutdown word at a moment of the power-down.</summary>
        public void PowerDown(float d)
        {
            if (Words == null) return;
            Beat("down", Beats.DownStart, d, Words.Down);
        }
    }

    public sealed class PowerOnSpec
    {
        public float[][] Panels { get; set; } = Array.Empty<float[]>();
        public float[][] Seams { get; set; } = Array.Empty<float[]>();
        public PowerOnTimeline? Timeline { get; set; }
        public int Priority { get; set; }
        public Color Tint { get; set; }
        public Color ChannelLeft { get; set; }
        public Color ChannelMiddle { get; set; }
        public Color ChannelRight { get; set; }
    }

    /// <summary>The screen-wide power-on: its panels fold in group by group, and fold away on the power-down.</summary>
    public sealed class ScreenPowerOn
    {
        private string _state = "off";

        internal ScreenPowerOn(string id, PowerOnSpec spec)
        {
            Id = id;
            Spec = spec;
        }

        public string Id { get; }
        public PowerOnSpec Spec { get; }
        /// <summary>How many stagger groups are in place (power-on) or still up (power-down).</summary>
        public int GroupsUp { get; private set; }
        public float Black { get; private set; }

        private void State(string state)
        {
            if (state == _state) return;
            _state = state;
            HudOut.Line(Id + ": " + state);
        }

        public void Fade(float black)
        {
            Black = black;
            State(black > 0f ? "fading in" : "off");
        }

        public void PowerOn(float t)
        {
            var timeline = Spec.Timeline;
            if (timeline == null) return;
            int up = 0;
            for (int g = 0; g < timeline.Groups; g++)
                if (timeline.UpGroup(g, t) >= 1f) up++;
            GroupsUp = up;
            State(t >= timeline.Assembled ? "assembled" : "powering on " + up + "/" + timeline.Groups);
        }

        public void PowerDown(float d)
        {
            var timeline = Spec.Timeline;
            if (timeline == null) return;
            int up = 0;
            for (int g = 0; g < timeline.Groups; g++)
                if (timeline.DownGroup(g, d) > 0f) up++;
            GroupsUp = up;
            State(up == 0 ? "powered down" : "powering down " + up + "/" + timeline.Groups);
        }

        public void Hide()
        {
            GroupsUp = 0;
            State("off");
        }
    }

    // ------------------------------------------------------------------ bars, gauges, labels, slots, hints

    public sealed class HudSegmentBar : HudWidget
    {
        private readonly Func<float> _value;

        internal HudSegmentBar(UIKitMod mod, string id, Func<float> value, int segments) : base(mod, id)
        {
            _value = value;
            Segments = segments;
        }

        public int Segments { get; }
        public Func<bool>? OverlayShown { get; set; }
        public Func<float>? OverlayProgress { get; set; }
        public float OverlayHeight { get; set; }
        public Sprite? OverlayIcon { get; set; }
        public Func<float>? Overlay { get; set; }
        public float OverlayReadoutMax { get; set; }
        public float ReadoutMax { get; set; } = 1f;
        public Func<float>? Under { get; set; }
        public Func<float>? Infection { get; set; }
        public Color Colour { get; set; }
        public float EaseRate { get; set; }
        public float WarnAt { get; set; }
        public float CriticalAt { get; set; }
        public MeterPulse CriticalPulse { get; set; }
        public float FailAt { get; set; }

        public float Value => _value();

        public void Restart() { }

        public void RollUp() => HudOut.Line(Id + " rolls up");

        public override string Reading()
        {
            float v = Value;
            int lit = (int)Math.Ceiling(Ease.Clamp01(v) * Segments);
            string s = lit + "/" + Segments;
            if (ReadoutMax != 1f) s += " (" + Math.Round(Math.Clamp(v, 0f, 1f) * ReadoutMax) + ")";
            if (v <= FailAt) s += " failing";
            else if (v <= CriticalAt) s += " critical";
            else if (v <= WarnAt) s += " low";
            if (Overlay != null && (OverlayShown == null || OverlayShown()))
                s += " barrier " + Math.Round(Math.Clamp(Overlay(), 0f, 1f) * OverlayReadoutMax);
            return s;
        }
    }

    public sealed class HudArcGauge : HudWidget
    {
        private readonly Func<float> _value;

        internal HudArcGauge(UIKitMod mod, string id, Func<float> value, ArcSide side) : base(mod, id)
        {
            _value = value;
            Side = side;
        }

        public ArcSide Side { get; }
        public Func<float>? Refilling { get; set; }
        public Func<string>? EndReadout { get; set; }
        public bool InnerRing { get; set; }
        public Color Colour { get; set; }
        public float SteadyAlpha { get; set; }
        public Func<bool>? Critical { get; set; }
        public bool HigherIsWorse { get; set; }
        public Sprite? EndIcon { get; set; }
        public int Cells { get; set; }
        public UIText CriticalLabel { get; set; }

        public float Value => _value();

        public override string Reading()
        {
            float v = Value;
            string s = Cells > 0
                ? (int)Math.Round(Ease.Clamp01(v) * Cells) + "/" + Cells
                : Percent(v);
            float refill = Refilling?.Invoke() ?? -1f;
            if (refill >= 0f && refill < 1f) s += " refilling";
            if (EndReadout != null) s += " " + EndReadout();
            if (Critical != null && Critical()) s += " " + Shown(CriticalLabel);
            return s;
        }
    }

    public sealed class HudLabel : HudWidget
    {
        private readonly Func<string>[] _parts;

        internal HudLabel(UIKitMod mod, string id, HudSlot slot, Func<string>[] parts) : base(mod, id, slot)
        {
            _parts = parts;
        }

        public bool Inline { get; set; }
        public HudAlign Align { get; set; }

        public override string Reading() => string.Join(Inline ? "  " : " / ", _parts.Select(p => p()));
    }

    public sealed class HudSkillSlot : HudWidget
    {
        private readonly Func<float> _remaining;

        internal HudSkillSlot(UIKitMod mod, string id, Func<float> remaining, float full, UIText key, HudSlot slot)
            : base(mod, id, slot)
        {
            _remaining = remaining;
            Full = full;
            Key = key;
        }

        public float Full { get; }
        public UIText Key { get; set; }
        public UIText Label { get; set; }
        public Sprite? Icon { get; set; }
        public Func<float>? Progress { get; set; }
        public Func<int>? Count { get; set; }
        public float Cooldown { get; set; }
        public bool Active { get; set; }

        public void Deny() => HudOut.Line(Id + " denied");

        public override string Reading()
        {
            float remaining = _remaining();
            string key = Shown(Key);
            string s = (key.Length > 0 ? "[" + key + "] " : "") + Shown(Label);
            s += remaining > 0f ? " " + Math.Ceiling(remaining).ToString(CultureInfo.InvariantCulture) + "s" : " ready";
            if (Count != null) s += " x" + Count();
            if (Active) s += " active";
            return s;
        }
    }

    /// <summary>A key hint: the key, a word, and a hold ring that fills while the key is down.</summary>
    public sealed class HudKeyHint : HudWidget
    {
        private readonly KeyAction? _key;
        private readonly UIText _text;
        private float _held;

        internal HudKeyHint(UIKitMod mod, string id, KeyAction? key, UIText text, HudSlot slot) : base(mod, id, slot)
        {
            _key = key;
            _text = text;
        }

        public Sprite? Icon { get; set; }
        public float HoldSeconds { get; set; }
        public float FamiliarSeconds { get; private set; }
        public float FamiliarOpacity { get; private set; } = 1f;
        public int Uses { get; private set; }

        public void FadeWhenFamiliar(float seconds, float opacity)
        {
            FamiliarSeconds = seconds;
            FamiliarOpacity = opacity;
        }

        /// <summary>Feeds the hold ring; true once it is full.</summary>
        public bool Hold(bool down, float dt)
        {
            _held = down ? _held + dt : 0f;
            return HoldSeconds > 0f && _held >= HoldSeconds;
        }

        public void Attention() => HudOut.Line(Id + " flashes");

        public void Used() => Uses++;

        public override string Reading() => "[" + (_key?.Name ?? "?") + "] " + Shown(_text);
    }

    public readonly struct LoadoutAmmo
    {
        public LoadoutAmmo(int clip, int reserve, int clipSize, int reserveMax)
        {
            Clip = clip;
            Reserve = reserve;
            ClipSize = clipSize;
            ReserveMax = reserveMax;
        }

        public int Clip { get; }
        public int Reserve { get; }
        public int ClipSize { get; }
        public int ReserveMax { get; }

        public override string ToString() => Clip + "/" + ClipSize + " +" + Reserve;
    }

    public sealed class HudLoadout : HudWidget
    {
        internal HudLoadout(UIKitMod mod, string id) : base(mod, id) { }

        public UIText Title { get; set; }
        /// <summary>Ammo the mod shows for a slot instead of the game's; null keeps the game's.</summary>
        public Func<Player.InventorySlot, LoadoutAmmo?>? AmmoSource { get; set; }

        public override string Reading()
        {
            if (AmmoSource == null) return Shown(Title);
            var shown = new List<string>();
            foreach (Player.InventorySlot slot in Enum.GetValues(typeof(Player.InventorySlot)))
            {
                var ammo = AmmoSource(slot);
                if (ammo.HasValue) shown.Add(slot + " " + ammo.Value);
            }
            return Shown(Title) + (shown.Count > 0 ? " " + string.Join(", ", shown) : "");
        }
    }

    // ------------------------------------------------------------------ silhouette, teammates, objectives, ...

    public sealed class HudSilhouette : HudWidget
    {
        internal HudSilhouette(UIKitMod mod, string id, IReadOnlyList<Sprite> sides, HudSlot slot) : base(mod, id, slot)
        {
            Sides = sides;
        }

        public IReadOnlyList<Sprite> Sides { get; }
        public bool TickRing { get; set; }
        public UIText Caption { get; set; }
        public Sprite? Center { get; set; }
        public UIText CenterLabel { get; set; }
        public int Hits { get; private set; }

        public void Reset() => Hits = 0;

        public void Hit(float bearing, float damage, float wear)
        {
            Hits++;
            HudOut.Line(Id + ": hit from " + Math.Round(bearing) + "° for " + Math.Round(damage) + " (wear " + Percent(wear) + ")");
        }

        public override string Reading() => Shown(Caption) + " " + Shown(CenterLabel);
    }

    public sealed class TeammateTag
    {
        public float Bar { get; set; }

        public static readonly TeammateTag None = new() { Bar = float.NaN };
    }

    /// <summary>An extra reading on every teammate row.</summary>
    public sealed class TeammateTagHandle
    {
        internal TeammateTagHandle(string id, Func<SNetwork.SNet_Player, TeammateTag> tag)
        {
            Id = id;
            Tag = tag;
        }

        public string Id { get; }
        public Func<SNetwork.SNet_Player, TeammateTag> Tag { get; }
        public Color Colour { get; set; }
    }

    public sealed class HudTeammates : HudWidget
    {
        internal HudTeammates(UIKitMod mod, string id, HudSlot slot) : base(mod, id, slot) { }

        public float Width { get; set; }
        public float RowHeight { get; set; }
        public float RowStep { get; set; }
        public int Segments { get; set; }
        public Color RowBacking { get; set; }
        public Color RowFrame { get; set; }
        public Color IconColour { get; set; }
        public UIText Header { get; set; }
        public Sprite? HeaderIcon { get; set; }
        public Color AmmoWarnColour { get; set; }
        public Func<SNetwork.SNet_Player, Sprite?>? Icon { get; set; }

        public override string Reading() => Shown(Header);
    }

    public sealed class HudObjectives : HudWidget
    {
        internal HudObjectives(UIKitMod mod, string id, HudSlot slot) : base(mod, id, slot) { }

        public Sprite? TagIcon { get; set; }
        public bool Ruler { get; set; }
        public float Width { get; set; }
        public int MainLines { get; set; }
        public float TagPx { get; set; }
        public float HeaderPx { get; set; }
        public float TextPx { get; set; }
        public float SubPx { get; set; }
        public Color HeaderColour { get; set; }
        public Color TextColour { get; set; }
        public Color SubColour { get; set; }
        public Color Backing { get; set; }
        public float Chamfer { get; set; }
        public Color AccentBar { get; set; }
    }

    public sealed class HudInteraction : HudWidget
    {
        internal HudInteraction(UIKitMod mod, string id) : base(mod, id) { }

        public bool KeyBox { get; set; }
        public InteractionProgress ProgressStyle { get; set; }
        public bool AtGamePrompt { get; set; }
        public bool AtGameMessage { get; set; }
    }

    public sealed class HudSubtitles : HudWidget
    {
        internal HudSubtitles(UIKitMod mod, string id) : base(mod, id) { }
    }

    /// <summary>An arc of bearings: enemies near the wearer, and a compass.</summary>
    public sealed class HudBearingArc : HudWidget
    {
        internal HudBearingArc(UIKitMod mod, string id, int capacity) : base(mod, id)
        {
            Capacity = capacity;
        }

        public int Capacity { get; }
        public float EnemyRadius { get; private set; }
        public float EnemyRefresh { get; private set; }
        public bool HideInView { get; set; }
        public Sprite? RearIcon { get; set; }
        public UIText RearText { get; set; }
        public bool Compass { get; set; }
        public bool CompassTeammates { get; set; }

        public void AutoEnemies(float radius, float refreshSeconds)
        {
            EnemyRadius = radius;
            EnemyRefresh = refreshSeconds;
        }
    }

    public sealed class CrosshairAttachment : HudWidget
    {
        internal CrosshairAttachment(UIKitMod mod, string id) : base(mod, id) { }

        public bool Dot { get; set; }
        public bool HideWhileAiming { get; set; }
        public bool Ring { get; set; }
        public int Ticks { get; set; }
        public float TickLength { get; set; }
        public float Radius { get; set; }
        public float Tighten { get; set; }
        public Vector3? MarkAt { get; private set; }
        public bool MarkInRange { get; private set; }

        /// <summary>A mark on the world point the crosshair leads to.</summary>
        public void Mark(Vector3 at, bool inRange)
        {
            bool changed = MarkAt == null || MarkInRange != inRange;
            MarkAt = at;
            MarkInRange = inRange;
            if (changed) HudOut.Line(Id + " mark " + (inRange ? "in range" : "out of range"));
        }

        public void ClearMark()
        {
            if (MarkAt == null) return;
            MarkAt = null;
            HudOut.Line(Id + " mark cleared");
        }
    }

    /// <summary>Red flashes on the screen's edge toward where hits come from.</summary>
    public sealed class HitEdge
    {
        internal HitEdge(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public int Flashes { get; private set; }

        public void Flash(float bearing, float strength)
        {
            Flashes++;
            HudOut.Line(Id + ": flash at " + Math.Round(bearing) + "° strength " + Math.Round(strength, 2).ToString(CultureInfo.InvariantCulture));
        }

        public void Clear() => Flashes = 0;
    }

    public struct VisorState
    {
        public float Strength;
        public float Struts;
        public float Cracks;
        public float Heat;
        public float StrutSlide;
    }

    /// <summary>The visor drawn over the screen: cracks, heat haze, struts.</summary>
    public sealed class Visor
    {
        private string _shown = "";

        internal Visor(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public string? CracksPicture { get; set; }
        public bool IsShown { get; private set; }
        public VisorState State { get; private set; }

        public void Show(ref VisorState state)
        {
            State = state;
            IsShown = true;
            // Tenths, so a slow change prints once per step.
            string shown = "cracks " + Math.Round(state.Cracks, 1).ToString(CultureInfo.InvariantCulture)
                           + " heat " + Math.Round(state.Heat, 1).ToString(CultureInfo.InvariantCulture);
            if (shown == _shown) return;
            _shown = shown;
            HudOut.Line(Id + ": " + shown);
        }

        public void Hide()
        {
            if (!IsShown) return;
            IsShown = false;
            _shown = "";
            HudOut.Line(Id + " hidden");
        }

        public void Sweep(float seconds) => HudOut.Line(Id + " sweeps");

        public void Interfere(float strength, float seconds)
            => HudOut.Line(Id + " interference " + Math.Round(strength, 2).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Health bars over enemies while Active.</summary>
    public sealed class EnemyHealthBar
    {
        private bool _active;

        internal EnemyHealthBar(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public bool Active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                HudOut.Line("enemy health bars " + (value ? "on" : "off") + " (" + Id + ")");
            }
        }
    }

    public sealed class HitFeedbackStyle
    {
        public bool HitMarker { get; set; } = true;
        public float NumberPx { get; set; }
    }

    /// <summary>Damage numbers and hit markers while Active.</summary>
    public sealed class HitFeedback
    {
        private bool _active;

        internal HitFeedback(string id, HitFeedbackStyle style)
        {
            Id = id;
            Style = style;
        }

        public string Id { get; }
        public HitFeedbackStyle Style { get; }

        public bool Active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                HudOut.Line("hit feedback " + (value ? "on" : "off") + " (" + Id + ")");
            }
        }
    }

    // ------------------------------------------------------------------ waypoints

    public readonly struct WaypointId : IEquatable<WaypointId>
    {
        internal WaypointId(int value)
        {
            Value = value;
        }

        /// <summary>0: no waypoint.</summary>
        public int Value { get; }

        public bool Equals(WaypointId other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is WaypointId other && Equals(other);
        public override int GetHashCode() => Value;
    }

    public struct Waypoint
    {
        public Waypoint(Vector3 position, UIText label, CompassPointKind kind)
        {
            Position = position;
            Label = label;
            Kind = kind;
            Icon = null;
            Row = false;
            Colour = Color.white;
            Bar = float.NaN;
        }

        public Vector3 Position { get; set; }
        public UIText Label { get; set; }
        public CompassPointKind Kind { get; set; }
        public Sprite? Icon { get; set; }
        public bool Row { get; set; }
        public Color Colour { get; set; }
        public float Bar { get; set; }
    }

    /// <summary>Markers in the world, up to a capacity.</summary>
    public sealed class HudWaypoints
    {
        private readonly UIKitMod _mod;
        private int _next;

        internal HudWaypoints(UIKitMod mod, string id, int capacity)
        {
            _mod = mod;
            Id = id;
            Capacity = capacity;
        }

        public string Id { get; }
        public int Capacity { get; }
        public int Count => _lines.Count;
        public bool ShowDistance { get; set; } = true;
        public bool EdgeArrow { get; set; } = true;
        public float FadeStart { get; set; }
        public float FadeEnd { get; set; }
        public Color BarColour { get; set; }
        public bool Above { get; set; }

        /// <summary>Adds a waypoint; a default id when full.</summary>
        public WaypointId Add(ref Waypoint point)
        {
            if (_lines.Count >= Capacity) return default;
            var line = "waypoint " + Id + ": " + point.Label.Resolve(_mod) + " at " + point.Position;
            _lines[++_next] = line;
            // Cleared and added again just as it was, it stays on screen unchanged.
            if (!_cleared.Contains(line)) HudOut.Line(line);
            return new WaypointId(_next);
        }

        public bool Move(WaypointId id, Vector3 position) => _lines.ContainsKey(id.Value);

        public void Remove(WaypointId id)
        {
            if (_lines.Remove(id.Value)) HudOut.Line("waypoint " + Id + " removed");
        }

        public void Clear()
        {
            _cleared = new HashSet<string>(_lines.Values);
            _lines.Clear();
        }

        private readonly Dictionary<int, string> _lines = new();
        private HashSet<string> _cleared = new();
    }

    // ------------------------------------------------------------------ the mod's Add* for these pieces

    public sealed partial class UIKitMod
    {
        private readonly List<HudWidget> _widgets = new();
        private readonly List<string> _layers = new();
        private int _warmed;

        internal void Register(HudWidget widget) => _widgets.Add(widget);

        /// <summary>Host-facing: draws every shown piece once (prints the readings that changed).</summary>
        public void DrawHud()
        {
            foreach (var widget in _widgets.ToArray()) widget.Draw();
        }

        private T Layer<T>(string id, T piece)
        {
            _layers.Add(id);
            return piece;
        }

        /// <summary>Builds the next HUD layer not yet built; its id, or null when all are built.</summary>
        public string? WarmNextLayer() => _warmed < _layers.Count ? _layers[_warmed++] : null;

        public GameHudHide HideGameHud(string id, GameHudPart parts) => new(id, parts);

        public GameChatMove MoveGameChat(string id, HudRegion region, int priority, float width, int lines)
            => new(id, region, priority, width, lines);

        public HudBanner AddBanner(string id, int priority) => Layer(id, new HudBanner(this, id));
        public HudNotices AddNotices(string id) => Layer(id, new HudNotices(this, id));
        public HudBootMessage AddBootMessage(string id, BootMessageBeats beats, BootMessageLook look)
            => Layer(id, new HudBootMessage(id, beats, look));
        public ScreenPowerOn AddPowerOn(string id, PowerOnSpec spec) => Layer(id, new ScreenPowerOn(id, spec));

        public HudSilhouette AddSilhouette(string id, IReadOnlyList<Sprite> sides, HudSlot slot)
            => Layer(id, new HudSilhouette(this, id, sides, slot));
        public HudSegmentBar AddSegmentBar(string id, Func<float> value, int segments)
            => Layer(id, new HudSegmentBar(this, id, value, segments));
        public HudArcGauge AddArcGauge(string id, Func<float> value, ArcSide side)
            => Layer(id, new HudArcGauge(this, id, value, side));
        public CrosshairAttachment AddCrosshairAttachment(string id) => Layer(id, new CrosshairAttachment(this, id));
        public HudLoadout AddLoadout(string id) => Layer(id, new HudLoadout(this, id));
        public HudLabel AddLabel(string id, HudSlot slot, params Func<string>[] parts)
            => Layer(id, new HudLabel(this, id, slot, parts));
        public HudSkillSlot AddSkillSlot(string id, Func<float> remaining, float full, UIText key, HudSlot slot)
            => Layer(id, new HudSkillSlot(this, id, remaining, full, key, slot));
        public HudKeyHint AddKeyHint(string id, KeyAction? key, UIText text, HudSlot slot)
            => Layer(id, new HudKeyHint(this, id, key, text, slot));
        public HudTeammates AddTeammates(string id, HudSlot slot) => Layer(id, new HudTeammates(this, id, slot));
        public TeammateTagHandle AddTeammateTag(string id, Func<SNetwork.SNet_Player, TeammateTag> tag) => new(id, tag);
        public HudObjectives AddObjectives(string id, HudSlot slot) => Layer(id, new HudObjectives(this, id, slot));
        public HudInteraction AddInteraction(string id) => Layer(id, new HudInteraction(this, id));
        public HudSubtitles AddSubtitles(string id) => Layer(id, new HudSubtitles(this, id));
        public HudBearingArc AddBearingArc(string id, int capacity) => Layer(id, new HudBearingArc(this, id, capacity));
        public HitEdge AddHitEdge(string id) => Layer(id, new HitEdge(id));
        public Visor AddVisor(string id) => Layer(id, new Visor(id));
        public EnemyHealthBar AddEnemyHealthBars(string id) => new(id);
        public HitFeedback AddHitFeedback(string id, HitFeedbackStyle style) => new(id, style);
        public HudWaypoints AddWaypoints(string id, int capacity) => Layer(id, new HudWaypoints(this, id, capacity));
    }
}
