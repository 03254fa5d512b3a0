using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;
using ForgeUI;
using UnityEngine;
using static ForgeOrdnance.LoadoutValidator;

namespace ForgeOrdnance
{
    /// <summary>
    /// The loadout picker behind the lobby button: a slot per loadout entry and a tab per
    /// category that has something to pick.
    /// </summary>
    internal sealed class OrdnanceLoadout : PickerSource
    {
        private OrdnanceLevelRules _rules = new OrdnanceLevelRules();
        private List<OrdnanceDefinition> _available = new List<OrdnanceDefinition>();
        private readonly List<string> _tabs = new List<string>();
        // The tab names, resolved on every read so a language change shows at once.
        private readonly List<string> _tabNames = new List<string>();
        private readonly List<Func<string>> _tabNameOf = new List<Func<string>>();
        private int _size;

        internal static void Register()
        {
            // Rules can change while the picker is open.
            LobbyRules.Changed += Instance.RulesChanged;
            UIKit.Mod("EvtaNix.ForgeOrdnance").AddLobbyButton("Loadout",
                LobbyArea.RightPanel, LobbyWidth.ThirdPanel, UIText.Key("lobby.button"),
                bar => Instance.Toggle(bar), Note,
                bar => bar.m_player != null && bar.m_player.IsLocal && !PickerOff);
        }

        // The button is hidden once agreed rules turn the lobby picker off.
        internal static bool PickerOff => LobbyRules.TryCurrent(out var rules, out _) && !rules.LobbyPicker;

        private static string Note()
        {
            if (!LobbyRules.TryCurrent(out var rules, out _)) return OrdnanceText.T("lobby.wait");
            // Only filled slots whose id the current rules allow are counted, so a pick the rules
            // forbid is left out of the count.
            int chosen = LoadoutStore.Slots(rules.LoadoutSize).Count(s => s != null && rules.IsAllowed(s.Id));
            return chosen + "/" + rules.LoadoutSize;
        }

        private void Toggle(CellMenu.CM_PlayerLobbyBar bar)
        {
            OrdnanceCues.Local(OrdnanceSound.Click);
            if (!UIKit.IsShowing(this)) {
                if (!LobbyRules.TryCurrent(out var rules, out _))
                    return; // the host's answer arrives on its own
                Load(rules);
            }
            UIKit.TogglePicker(bar, this);
        }

        private void Load(OrdnanceLevelRules rules)
        {
            _rules = rules;
            _size = rules.LoadoutSize;
            _available = OrdnanceContent.Set.Definitions.Where(d => d.Callable && rules.IsAllowed(d.Id)).ToList();
            _tabs.Clear();
            _tabNameOf.Clear();
            // Tab 0 is the All tab; its null category never matches a definition.
            _tabs.Add(null);
            _tabNameOf.Add(() => OrdnanceText.T("picker.all"));
            foreach (var category in OrdnanceApi.Categories.Ordered) {
                // Tabs are capped at five
                if (_tabs.Count == 5) return;
                if (_available.Any(d => d.Category == category.Id)) {
                    _tabs.Add(category.Id);
                    _tabNameOf.Add(category.NameOf);
                }
            }
        }

        // Reloads an open picker when the rules change, or closes it when they no longer allow one
        private void RulesChanged()
        {
            if (!UIKit.IsShowing(this)) return;
            if (!LobbyRules.TryCurrent(out var rules, out _) || !rules.LobbyPicker) {
                UIKit.ClosePicker();
                return;
            }
            Load(rules);
            UIKit.RefreshPicker();
        }

        /// <summary>
        /// Zero until Load has run, which leaves the slot loops doing nothing.
        /// </summary>
        public override int SlotCount => _size;

        public override IReadOnlyList<string> Tabs
        {
            get {
                _tabNames.Clear();
                foreach (var nameOf in _tabNameOf) _tabNames.Add(nameOf());
                return _tabNames;
            }
        }

        // The first empty slot, or slot 0 when every slot is taken.
        public override int FirstSlot()
        {
            for (int i = 0; i < _size; i++)
                if (LoadoutStore.Get(i) == null) return i;
            // Slot 0 is also returned when the size is zero.
            return 0;
        }

        // A pick advances to the next empty slot, wrapping and skipping the filled ones,
        // and it stays where it is while every slot is taken.
        public override int SlotAfterPick(int slot)
        {
            // Step runs to _size, so the slot itself is checked last; with size 0 the loop does
            // nothing and slot is returned.
            for (int step = 1; step <= _size; step++) {
                int next = (slot + step) % _size;
                if (LoadoutStore.Get(next) == null) return next;
            }
            return slot;
        }

        private static Sprite Icon(OrdnanceDefinition definition)
            => OrdnanceContent.TryGetIconPath(definition, out string path) ? UIKit.LoadIcon(path) : null;

        // The entries a tab shows: all of them on the All tab
        private List<OrdnanceDefinition> InTab(int tab)
            => tab <= 0 || tab >= _tabs.Count
                ? _available
                : _available.Where(d => d.Category == _tabs[tab]).ToList();

        // A card's own category colour
        private static Color Accent(OrdnanceDefinition definition)
            => Colours.FromRgb(definition.CategoryBeamRgb);

        public override PickerCard SlotCard(int slot, bool chosen)
        {
            var held = LoadoutStore.Get(slot);
            return new PickerCard
            {
                Title = held == null ? OrdnanceText.T("picker.empty") : OrdnanceContent.Name(held).ToUpperInvariant(),
                Accent = held == null ? (Color?)null : Accent(held),
                Icon = held == null ? null : Icon(held)
            };
        }

        public override IReadOnlyList<PickerCard> Entries(int tab)
        {
            var slots = LoadoutStore.Slots(_size);
            return InTab(tab).Select(d =>
                new PickerCard
                {
                    Subtitle = OrdnanceContent.CategoryName(d),
                    Title = OrdnanceContent.Name(d).ToUpperInvariant(),
                    Accent = Accent(d),
                    Equipped = HeldIn(slots, d) + 1,
                    Icon = Icon(d)
                }).ToList();
        }

        private static int HeldIn(IReadOnlyList<OrdnanceDefinition> slots, OrdnanceDefinition definition)
        {
            // Matched by key
            for (int i = 0; i < slots.Count; i++)
                if (slots[i] != null && slots[i].Key == definition.Key) return i;
            return -1;
        }

        public override PickerInfo Info(int slot, int tab, int entry)
        {
            var inTab = InTab(tab);
            // An entry index outside the tab shows the slot's own definition instead.
            var definition = entry >= 0 && entry < inTab.Count ? inTab[entry] : LoadoutStore.Get(slot);
            if (definition == null)
                return new PickerInfo();
            string desc = OrdnanceContent.Description(definition);
            string sec = OrdnanceText.T("picker.unit.seconds");
            double cd = definition.Cooldown * _rules.CooldownMultiplier;
            // Each meter against the largest among the available call-ins
            double cdMax = _available.Count == 0 ? 0 : _available.Max(d => d.Cooldown) * _rules.CooldownMultiplier;
            double delayMax = _available.Count == 0 ? 0 : _available.Max(d => d.CallInDelay);
            // Unlimited entries are left out, so the uses meter compares limited uses only.
            int usesMax = _available.Where(d => !d.Unlimited).Select(d => d.Uses).DefaultIfEmpty(0).Max();
            var uses = definition.Unlimited
                ? PickerReadout.Unlimited(OrdnanceText.T("picker.uses"))
                : new PickerReadout(OrdnanceText.T("picker.uses"), Math.Floor(definition.Uses * _rules.UsesMultiplier + 1e-9).ToString(System.Globalization.CultureInfo.InvariantCulture), "", Share(definition.Uses, usesMax));
            return new PickerInfo
            {
                Title = OrdnanceContent.Name(definition).ToUpperInvariant(),
                Subtitle = OrdnanceContent.CategoryName(definition),
                Accent = Accent(definition),
                Body = desc.ToUpperInvariant(),
                Icon = Icon(definition),
                // The code's arrows
                Badges = definition.Code.Select(d => UIKitSprites.ArrowGlyph(OrdnanceHud.Arrow(d))).ToList(),
                Stats = definition.Stats.Select(s => new PickerStat(s.Name.ToUpperInvariant(), s.Value, s.Max))
                    .ToList(),
                // The call-in's meters, against the other call-ins': cooldown and call-in time
                // count seconds, and uses count themselves whether limited or not
                Readouts = new[]
                {
                    new PickerReadout(OrdnanceText.T("picker.cooldown"), DescriptionText.Number(cd), sec,
                        Share(cd, cdMax)),
                    uses,
                    new PickerReadout(OrdnanceText.T("picker.arrives"), DescriptionText.Number(definition.CallInDelay),
                        sec, Share(definition.CallInDelay, delayMax))
                }
            };
        }

        // A meter's share of the largest; one with nothing to compare against says nothing
        private static float Share(double value, double largest)
            => largest > 0 ? (float)Math.Clamp(value / largest, 0.0, 1.0) : 0;

        public override string Pick(int slot, int tab, int entry)
        {
            var inTab = InTab(tab);
            var chosen = entry >= 0 && entry < inTab.Count ? inTab[entry] : null;
            // Null clears the slot; only a filled one is checked for a clashing code
            if (chosen != null) {
                // Checked against every slot but the target, so re-picking into the same slot is
                // not a clash.
                var clash = CodeConflict(LoadoutStore.Slots(_size), slot, chosen);
                // Named by the clashing entry's name.
                if (clash != null)
                    return OrdnanceText.T("picker.clash", OrdnanceContent.Name(clash).ToUpperInvariant());
            }
            // A null pick clears the slot without a clash check.
            LoadoutStore.Set(slot, chosen);
            OrdnanceCues.Local(chosen == null ? OrdnanceSound.EquipRemove : OrdnanceSound.EquipAdd);
            return null;
        }

        public override void Clicked(PickerClick click)
        {
            if (click == PickerClick.Slot) OrdnanceCues.Local(OrdnanceSound.SlotSelect);
        }

        private static readonly OrdnanceLoadout Instance = new OrdnanceLoadout();
    }
}
