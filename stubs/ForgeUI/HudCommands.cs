// Stand-in for ForgeUI (UI kit): the HUD command list, hint lines, arrow glyphs, interact prompts and countdown markers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// Renders HUD command lists, crosshair prompts and countdown markers as text lines through
    /// HudOut, and mostly prints only when what would be shown has changed. A command list builds
    /// its whole line on each Show and prints it only if it differs from the last one; Hide clears
    /// that memory, so the next Show prints again. Prompts report hold progress in 25% steps, and
    /// markers reprint when the rounded-up count of remaining seconds changes. Prompts and arrow
    /// sprites are cached by id and by direction, while each AddCommandList or AddCountdownMarker
    /// call makes a new object.
    /// </summary>
    public enum ArrowDirection { Up, Down, Left, Right }

    public enum CommandListMode { Menu, Entering, Holding }

    /// <summary>One piece of a hint line: a word, or a key (held: to be held rather than pressed).</summary>
    public readonly struct HintPart
    {
        private HintPart(UIText word, string key, bool isKey, bool hold)
        {
            WordText = word;
            KeyName = key;
            IsKey = isKey;
            Hold = hold;
        }

        public UIText WordText { get; }
        public string KeyName { get; }
        public bool IsKey { get; }
        public bool Hold { get; }

        public static HintPart Word(UIText word) => new(word, "", false, false);
        public static HintPart Key(string key, bool hold) => new(UIText.Empty, key, true, hold);

        internal string Shown(UIKitMod mod) => IsKey ? (Hold ? "[hold " + KeyName + "]" : "[" + KeyName + "]") : WordText.Resolve(mod);
    }

    public static class UIKitSprites
    {
        private static readonly Dictionary<ArrowDirection, Sprite> Arrows = new();

        internal static string Glyph(ArrowDirection d) => d switch
        {
            ArrowDirection.Up => "↑",
            ArrowDirection.Down => "↓",
            ArrowDirection.Left => "←",
            _ => "→",
        };

        /// <summary>The kit's arrow glyph as a sprite (named by the glyph).</summary>
        public static Sprite ArrowGlyph(ArrowDirection direction)
        {
            if (!Arrows.TryGetValue(direction, out var sprite)) Arrows[direction] = sprite = UIKit.NewSprite(Glyph(direction));
            return sprite;
        }
    }

    /// <summary>One entry of a command list: a name, its arrow code, its colour, its uses and cooldown.</summary>
    public sealed class CommandItem
    {
        public CommandItem(string name, ArrowDirection[] code, Color colour)
        {
            Name = name;
            Code = code;
            Colour = colour;
        }

        public string Name { get; }
        public IReadOnlyList<ArrowDirection> Code { get; }
        public Color Colour { get; }
        public int Uses { get; set; }
        public double CooldownRemaining { get; private set; }
        public double CooldownTotal { get; private set; }

        public void SetCooldown(double remaining, double total)
        {
            CooldownRemaining = remaining;
            CooldownTotal = total;
        }

        internal string Shown()
        {
            var s = new StringBuilder(Name).Append(' ');
            foreach (var d in Code) s.Append(UIKitSprites.Glyph(d));
            s.Append(" x").Append(Uses.ToString(CultureInfo.InvariantCulture));
            if (CooldownRemaining > 0)
                s.Append(" cooldown ").Append(Math.Ceiling(CooldownRemaining).ToString(CultureInfo.InvariantCulture)).Append('s');
            return s.ToString();
        }
    }

    /// <summary>A HUD list of commands with arrow codes; prints its line whenever what it shows changes.</summary>
    public sealed class HudCommandList
    {
        private readonly UIKitMod _mod;
        private HintPart[] _hint = Array.Empty<HintPart>();
        private string _lastLine = "";

        internal HudCommandList(UIKitMod mod, string id, UIText title, UIText ready, UIText throwText, int maxItems, int maxCode)
        {
            _mod = mod;
            Id = id;
            Title = title;
            Ready = ready;
            Throw = throwText;
            MaxItems = maxItems;
            MaxCode = maxCode;
        }

        public string Id { get; }
        public UIText Title { get; }
        public UIText Ready { get; }
        public UIText Throw { get; }
        public int MaxItems { get; }
        public int MaxCode { get; }

        // What it shows now (host-facing).
        public bool Shown { get; private set; }
        public IReadOnlyList<CommandItem> Items { get; private set; } = Array.Empty<CommandItem>();
        public IReadOnlyList<ArrowDirection> Typed { get; private set; } = Array.Empty<ArrowDirection>();
        public string HintLine => string.Join(" ", _hint.Select(p => p.Shown(_mod)));

        public void Notify(string text, float seconds) => HudOut.Line(Id + " notice: " + text);

        public void Hide()
        {
            if (Shown) HudOut.Line(Id + " hidden");
            Shown = false;
            _lastLine = "";
        }

        public void SetHint(HintPart[] parts) => _hint = parts ?? Array.Empty<HintPart>();

        public void Show(CommandListMode mode, IReadOnlyList<CommandItem> items, IReadOnlyList<ArrowDirection> typed, CommandItem? held)
        {
            Shown = true;
            Items = items.Take(MaxItems).ToList();
            Typed = typed.ToList();
            var s = new StringBuilder(Id).Append(" [").Append(Title.Resolve(_mod)).Append("] ").Append(mode);
            if (mode == CommandListMode.Holding && held != null)
                s.Append(": ").Append(Ready.Resolve(_mod)).Append(' ').Append(held.Name).Append(" - ").Append(Throw.Resolve(_mod));
            else
                s.Append(": ").Append(Items.Count == 0 ? "(empty)" : string.Join(" | ", Items.Select(i => i.Shown())));
            if (Typed.Count > 0)
                s.Append(" typed ").Append(string.Concat(Typed.Take(MaxCode).Select(UIKitSprites.Glyph)));
            string hint = HintLine;
            if (hint.Length > 0) s.Append(" hint: ").Append(hint);
            string line = s.ToString();
            if (line == _lastLine) return;
            _lastLine = line;
            HudOut.Line(line);
        }
    }

    /// <summary>A prompt at the crosshair: a header, a line, and an optional hold ring.</summary>
    public sealed class InteractPrompt
    {
        internal InteractPrompt(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public bool IsShown { get; private set; }
        public string Header { get; private set; } = "";
        public string Text { get; private set; } = "";
        /// <summary>The hold ring's fill 0..1; below zero, no ring.</summary>
        public float Fill { get; private set; } = -1f;

        public void Show(string header, string line)
        {
            if (IsShown && header == Header && line == Text) return;
            IsShown = true;
            Header = header ?? "";
            Text = line ?? "";
            HudOut.Line("prompt " + Id + ": " + Header + (Text.Length > 0 ? " - " + Text : ""));
        }

        public void Progress(float fill)
        {
            int before = Quarter(Fill), after = Quarter(fill);
            Fill = fill;
            if (IsShown && after != before && after >= 0)
                HudOut.Line("prompt " + Id + " hold " + after * 25 + "%");
        }

        private static int Quarter(float fill) => fill < 0f ? -1 : (int)Math.Floor(Math.Min(fill, 1f) * 4f);

        public void Hide()
        {
            if (!IsShown) return;
            IsShown = false;
            Fill = -1f;
            HudOut.Line("prompt " + Id + " hidden");
        }
    }

    /// <summary>A marker in the world with a name and a countdown to a moment on the game clock.</summary>
    public sealed class NavMarkerHandle
    {
        private int _shownSeconds;

        internal NavMarkerHandle(Vector3 position, UIText label, float arriveAt, Color colour, string shownLabel)
        {
            Position = position;
            Label = label;
            ArriveAt = arriveAt;
            Colour = colour;
            ShownLabel = shownLabel;
            _shownSeconds = Seconds;
            HudOut.Line("marker " + ShownLabel + " at " + Position + ": " + _shownSeconds + " s");
        }

        public Vector3 Position { get; }
        public UIText Label { get; }
        public string ShownLabel { get; }
        public float ArriveAt { get; }
        public Color Colour { get; }
        public bool Removed { get; private set; }
        public float Remaining => Math.Max(0f, ArriveAt - Time.time);
        private int Seconds => (int)Math.Ceiling(Remaining);

        /// <summary>Redraws the countdown.</summary>
        public void Update()
        {
            if (Removed) return;
            int seconds = Seconds;
            if (seconds == _shownSeconds) return;
            _shownSeconds = seconds;
            HudOut.Line("marker " + ShownLabel + ": " + seconds + " s");
        }

        public void Remove()
        {
            if (Removed) return;
            Removed = true;
            HudOut.Line("marker " + ShownLabel + " removed");
        }
    }

    public sealed partial class UIKitMod
    {
        private readonly Dictionary<string, InteractPrompt> _prompts = new(StringComparer.Ordinal);

        public HudCommandList AddCommandList(string id, UIText title, UIText ready, UIText throwText, int maxItems, int maxCode)
            => new(this, id, title, ready, throwText, maxItems, maxCode);

        public InteractPrompt AddInteractPrompt(string id)
        {
            if (!_prompts.TryGetValue(id, out var prompt)) _prompts[id] = prompt = new InteractPrompt(id);
            return prompt;
        }

        public NavMarkerHandle AddCountdownMarker(Vector3 position, UIText label, float arriveAt, Color colour)
            => new(position, label, arriveAt, colour, label.Resolve(this));
    }
}
