// Stand-in for ForgeUI (UI kit): lobby buttons and strips, and the loadout picker with its cards, info page and stats.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CellMenu;
using SNetwork;
using UnityEngine;

namespace ForgeUI
{
    public enum LobbyArea { RightPanel }

    public enum LobbyWidth { ThirdPanel }

    /// <summary>One slot of a lobby strip: an icon, or a text when there is none.</summary>
    public readonly struct LobbyStripItem
    {
        public LobbyStripItem(Sprite? icon, string text)
        {
            Icon = icon;
            Text = text ?? "";
        }

        public Sprite? Icon { get; }
        public string Text { get; }

        public static readonly LobbyStripItem Empty = new(null, "");

        public override string ToString() => Icon != null ? "[" + Icon.name + "]" : Text.Length > 0 ? "[" + Text + "]" : "[ ]";
    }

    /// <summary>A row of slots drawn under each player in the lobby.</summary>
    public sealed class LobbyStrip
    {
        private readonly Func<SNet_Player, IReadOnlyList<LobbyStripItem>?> _items;
        private readonly Dictionary<object, string> _lastShown = new();

        internal LobbyStrip(string id, Func<SNet_Player, IReadOnlyList<LobbyStripItem>?> items, int slots)
        {
            Id = id;
            _items = items;
            Slots = slots;
        }

        public string Id { get; }
        public int Slots { get; }

        /// <summary>Host-facing: the lobby draws the strip for a player; prints it when it changed. Null: no strip.</summary>
        public IReadOnlyList<LobbyStripItem>? Draw(SNet_Player player)
        {
            var items = _items(player);
            string line = items == null ? "(none)" : string.Concat(items.Take(Slots).Select(i => i.ToString()));
            object key = (object?)player ?? this;
            if (!_lastShown.TryGetValue(key, out var last) || last != line)
            {
                _lastShown[key] = line;
                HudOut.Line("lobby " + Id + " " + (player == null ? "?" : player.NickName) + ": " + line);
            }
            return items;
        }
    }

    /// <summary>A button on a player's lobby bar with a note beside it.</summary>
    public sealed class LobbyButton
    {
        private readonly UIKitMod _mod;
        private readonly Action<CM_PlayerLobbyBar> _click;
        private readonly Func<string> _note;
        private readonly Func<CM_PlayerLobbyBar, bool> _visible;

        internal LobbyButton(UIKitMod mod, string id, LobbyArea area, LobbyWidth width, UIText label,
            Action<CM_PlayerLobbyBar> click, Func<string> note, Func<CM_PlayerLobbyBar, bool> visible)
        {
            _mod = mod;
            Id = id;
            Area = area;
            Width = width;
            Label = label;
            _click = click;
            _note = note;
            _visible = visible;
        }

        public string Id { get; }
        public LobbyArea Area { get; }
        public LobbyWidth Width { get; }
        public UIText Label { get; }

        public bool IsVisible(CM_PlayerLobbyBar bar) => _visible == null || _visible(bar);
        public string Note => _note == null ? "" : _note();

        /// <summary>Host-facing: the player clicks the button on a bar; false when it is not shown there.</summary>
        public bool Click(CM_PlayerLobbyBar bar)
        {
            if (!IsVisible(bar))
            {
                HudOut.Line("lobby button " + Id + " is not shown");
                return false;
            }
            HudOut.Line("lobby button " + Label.Resolve(_mod) + " (" + Note + ") clicked");
            _click(bar);
            return true;
        }
    }

    public enum PickerClick { Slot, Tab, Entry, Clear, Close }

    /// <summary>A card in the picker: a loadout slot or an entry to pick.</summary>
    public sealed class PickerCard
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public Color? Accent { get; set; }
        public Sprite? Icon { get; set; }
        /// <summary>The slot number (from 1) that holds this entry; 0 when none does.</summary>
        public int Equipped { get; set; }

        public override string ToString()
            => "[" + (Icon != null ? "icon " + Icon.name + " " : "") + Title + (Subtitle.Length > 0 ? " / " + Subtitle : "")
               + (Equipped > 0 ? " in " + Equipped : "") + "]";
    }

    public readonly struct PickerStat
    {
        public PickerStat(string name, int value, int max)
        {
            Name = name;
            Value = value;
            Max = max;
        }

        public string Name { get; }
        public int Value { get; }
        public int Max { get; }

        public override string ToString() => Name + " " + Value + "/" + Max;
    }

    /// <summary>A meter on the info page: a label, a value with its unit, and its share of a full meter.</summary>
    public readonly struct PickerReadout
    {
        public PickerReadout(string label, string value, string unit, float share)
        {
            Label = label;
            Value = value;
            Unit = unit;
            Share = share;
            IsUnlimited = false;
        }

        private PickerReadout(string label)
        {
            Label = label;
            Value = "∞";
            Unit = "";
            Share = 1f;
            IsUnlimited = true;
        }

        public string Label { get; }
        public string Value { get; }
        public string Unit { get; }
        public float Share { get; }
        public bool IsUnlimited { get; }

        public static PickerReadout Unlimited(string label) => new(label);

        public override string ToString()
            => Label + " " + Value + Unit + (IsUnlimited ? "" : " (" + Math.Round(Share * 100f).ToString(CultureInfo.InvariantCulture) + "%)");
    }

    /// <summary>The info page for an entry.</summary>
    public sealed class PickerInfo
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public Color? Accent { get; set; }
        public string Body { get; set; } = "";
        public Sprite? Icon { get; set; }
        public IReadOnlyList<Sprite> Badges { get; set; } = Array.Empty<Sprite>();
        public IReadOnlyList<PickerStat> Stats { get; set; } = Array.Empty<PickerStat>();
        public IReadOnlyList<PickerReadout> Readouts { get; set; } = Array.Empty<PickerReadout>();
    }

    /// <summary>What a picker shows and what a pick does; the mod's side of the loadout picker.</summary>
    public abstract class PickerSource
    {
        public abstract int SlotCount { get; }
        public abstract IReadOnlyList<string> Tabs { get; }
        public abstract int FirstSlot();
        public abstract int SlotAfterPick(int slot);
        public abstract PickerCard SlotCard(int slot, bool chosen);
        public abstract IReadOnlyList<PickerCard> Entries(int tab);
        public abstract PickerInfo Info(int slot, int tab, int entry);
        /// <summary>Puts an entry (or nothing) into a slot; a refusal's text, or null.</summary>
        public abstract string? Pick(int slot, int tab, int entry);
        public virtual void Clicked(PickerClick click) { }
    }

    /// <summary>The open loadout picker; the host clicks its cards.</summary>
    public sealed class PickerScreen
    {
        internal PickerScreen(CM_PlayerLobbyBar bar, PickerSource source)
        {
            Bar = bar;
            Source = source;
            Slot = source.FirstSlot();
        }

        public CM_PlayerLobbyBar Bar { get; }
        public PickerSource Source { get; }
        public int Slot { get; private set; }
        public int Tab { get; private set; }
        public string? LastRefusal { get; private set; }
        public IReadOnlyList<PickerCard> SlotCards { get; private set; } = Array.Empty<PickerCard>();
        public IReadOnlyList<string> Tabs { get; private set; } = Array.Empty<string>();
        public IReadOnlyList<PickerCard> EntryCards { get; private set; } = Array.Empty<PickerCard>();

        /// <summary>Reads the cards again from the source and prints them.</summary>
        internal void Draw()
        {
            int count = Source.SlotCount;
            if (count > 0 && (Slot < 0 || Slot >= count)) Slot = 0;
            var slots = new List<PickerCard>(count);
            for (int i = 0; i < count; i++) slots.Add(Source.SlotCard(i, i == Slot));
            SlotCards = slots;
            Tabs = Source.Tabs.ToList();
            if (Tab >= Tabs.Count) Tab = 0;
            EntryCards = Source.Entries(Tab).ToList();
            HudOut.Line("picker slots: " + string.Concat(slots.Select((c, i) => (i == Slot ? ">" : "") + c)));
            HudOut.Line("picker tabs: " + string.Join(" ", Tabs.Select((t, i) => i == Tab ? "<" + t + ">" : t))
                        + " entries: " + (EntryCards.Count == 0 ? "(none)" : string.Concat(EntryCards)));
        }

        public void ClickSlot(int slot)
        {
            Source.Clicked(PickerClick.Slot);
            Slot = slot;
            Draw();
        }

        public void ClickTab(int tab)
        {
            Source.Clicked(PickerClick.Tab);
            Tab = tab;
            Draw();
        }

        /// <summary>Picks the entry into the chosen slot; returns the refusal, or null.</summary>
        public string? ClickEntry(int entry)
        {
            Source.Clicked(PickerClick.Entry);
            return Pick(entry);
        }

        /// <summary>Empties the chosen slot.</summary>
        public string? ClickClear()
        {
            Source.Clicked(PickerClick.Clear);
            return Pick(-1);
        }

        private string? Pick(int entry)
        {
            LastRefusal = Source.Pick(Slot, Tab, entry);
            if (LastRefusal != null) HudOut.Line("picker: " + LastRefusal);
            else Slot = Source.SlotAfterPick(Slot);
            Draw();
            return LastRefusal;
        }

        /// <summary>Opens the info page of an entry of the open tab (outside the tab: the chosen slot's own).</summary>
        public PickerInfo ShowInfo(int entry)
        {
            var info = Source.Info(Slot, Tab, entry);
            HudOut.Line("picker info: " + info.Title + (info.Subtitle.Length > 0 ? " / " + info.Subtitle : "")
                        + (info.Badges.Count > 0 ? " " + string.Concat(info.Badges.Select(b => b == null ? "?" : b.name)) : ""));
            if (info.Body.Length > 0) HudOut.Line("picker info: " + info.Body);
            if (info.Stats.Count > 0) HudOut.Line("picker stats: " + string.Join(", ", info.Stats));
            if (info.Readouts.Count > 0) HudOut.Line("picker readouts: " + string.Join(", ", info.Readouts));
            return info;
        }
    }

    public static partial class UIKit
    {
        /// <summary>Host-facing: the open picker, or null.</summary>
        public static PickerScreen? Picker { get; private set; }

        public static bool IsShowing(PickerSource source) => Picker != null && ReferenceEquals(Picker.Source, source);

        public static void TogglePicker(CM_PlayerLobbyBar bar, PickerSource source)
        {
            if (IsShowing(source))
            {
                ClosePicker();
                return;
            }
            Picker = new PickerScreen(bar, source);
            HudOut.Line("picker open");
            Picker.Draw();
        }

        public static void ClosePicker()
        {
            if (Picker == null) return;
            Picker.Source.Clicked(PickerClick.Close);
            Picker = null;
            HudOut.Line("picker closed");
        }

        public static void RefreshPicker() => Picker?.Draw();
    }

    public sealed partial class UIKitMod
    {
        private readonly Dictionary<string, LobbyStrip> _strips = new(StringComparer.Ordinal);
        private readonly Dictionary<string, LobbyButton> _buttons = new(StringComparer.Ordinal);

        public LobbyStrip AddLobbyStrip(string id, Func<SNet_Player, IReadOnlyList<LobbyStripItem>?> items, int slots)
            => _strips[id] = new LobbyStrip(id, items, slots);

        public LobbyButton AddLobbyButton(string id, LobbyArea area, LobbyWidth width, UIText label,
            Action<CM_PlayerLobbyBar> click, Func<string> note, Func<CM_PlayerLobbyBar, bool> visible)
            => _buttons[id] = new LobbyButton(this, id, area, width, label, click, note, visible);

        // Host-facing reads.
        public LobbyStrip? LobbyStripOf(string id) => _strips.TryGetValue(id, out var s) ? s : null;
        public LobbyButton? LobbyButtonOf(string id) => _buttons.TryGetValue(id, out var b) ? b : null;
    }
}
