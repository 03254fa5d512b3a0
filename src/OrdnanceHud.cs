using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP;
using ForgeCore;
using ForgeUI;
using UnityEngine;
using static ForgeOrdnance.LoadoutValidator;

namespace ForgeOrdnance
{
    /// <summary>
    /// The call-in list on the HUD, drawn through ForgeUI's command list.
    /// </summary>
    internal sealed class OrdnanceHud
    {
        /// <summary>
        /// Null when ForgeUI gave no list; Update then draws nothing.
        /// </summary>
        private readonly HudCommandList _list;
        // The loadout it was last drawn for, by identity: the items are rebuilt only when it changes.
        private IReadOnlyList<OrdnanceDefinition> _shownFor;
        private bool _hidden;
        // What was drawn, as it was last drawn. Outside holding, the panel is redrawn about
        // thirty times a second so the cooldowns move; while holding, only on a change.
        private OrdnanceDefinition _heldShown;
        private float _nextShow;

        // One item a loadout can hold is resolved once; a level with nothing to show builds and
        // localises nothing.
        private readonly Dictionary<OrdnanceDefinition, CommandItem> _items =
            new Dictionary<OrdnanceDefinition, CommandItem>(ReferenceEqualityComparer.Instance);

        // How long a notice stays up.
        private const float NoticeSeconds = 3.5f;
        // Thirty redraws a second.
        private const float RefreshSeconds = 1f / 30f;

        // The items the frame was last drawn with, and the code typed so far.
        private List<CommandItem> _shown = new List<CommandItem>();
        private readonly List<ArrowDirection> _typed = new List<ArrowDirection>();
        // The phase the hint was last set for; none yet.
        private OrdnancePhase _hintPhase = (OrdnancePhase)(-1);
        /// <summary>
        /// -1 so the first visible frame counts as changed.
        /// </summary>
        private int _typedShown = -1;

        internal OrdnanceHud(OrdnanceController controller)
        {
            _list = UIKit.Mod("EvtaNix.ForgeOrdnance").AddCommandList(
                "CallIns", UIText.Key("hud.title"), UIText.Key("hud.ready"), UIText.Key("hud.throw"), 8, 8);
            UIKit.HideInWeaponList(BeaconItem.BlockId);
            UIKit.LanguageChanged += LanguageChanged;
            controller.NoticePosted += text => _list?.Notify(text, NoticeSeconds);
        }

        /// <summary>
        /// Clearing _shownFor makes the next Update rebuild _shown from fresh items.
        /// </summary>
        private void LanguageChanged()
        {
            // The names and the hint come from the loaded wording; the cached ones are rebuilt.
            _items.Clear();
            _shownFor = null;
            _hintPhase = (OrdnancePhase)(-1);
        }

        /// <summary>
        /// Any value other than the three named ones maps to Right.
        /// </summary>
        internal static ArrowDirection Arrow(Direction direction)
        {
            switch (direction) {
                case Direction.Up: return ArrowDirection.Up;
                case Direction.Down: return ArrowDirection.Down;
                case Direction.Left: return ArrowDirection.Left;
                default: return ArrowDirection.Right;
            }
        }

        internal void Update(OrdnanceController controller, OrdnanceSession session, float now)
        {
            if (_list == null) return;
            if (!session.InLevel || session.CallMenuOff) {
                if (!_hidden) _list.Hide();
                _hidden = true;
                return;
            }

            var loadout = session.LocalLoadout();
            var phase = controller.CurrentPhase;
            var typed = controller.Entered;
            var held = controller.Held;
            // Any change forces a draw at once, even between refresh ticks; the typed count stands
            // in for the typed code, so only a length change counts.
            bool changed = _hidden || phase != _hintPhase || !ReferenceEquals(loadout, _shownFor)
                           || typed.Count != _typedShown || !ReferenceEquals(held, _heldShown);
            // Holding draws only on a change, so the refresh tick is not checked there.
            if (!changed && (phase == OrdnancePhase.Holding || now < _nextShow)) return;
            _hidden = false;
            _nextShow = now + RefreshSeconds;
            _typedShown = typed.Count;
            _heldShown = held;

            // The hint phase starts at -1, so the first visible frame always sets a hint.
            if (phase != _hintPhase) SetHint(phase);

            if (!ReferenceEquals(loadout, _shownFor)) {
                _shownFor = loadout;
                // A new list, since the one handed to Show last time may still be held by the
                // list.
                _shown = new List<CommandItem>(loadout.Count);
                foreach (var definition in loadout) _shown.Add(ItemOf(definition));
            }
            // Cooldowns and uses are not refreshed while holding; the items keep their last
            // values.
            if (phase != OrdnancePhase.Holding && loadout.Count != 0) {
                // Shared by every entry in this pass, so the lobby rules are read at most once per
                // redraw.
                double? multiplier = null;
                ulong local = OrdnanceSession.Local;
                for (int i = 0; i < loadout.Count; i++)
                    Refresh(_shown[i], session, local, loadout[i], now, ref multiplier);
            }

            _typed.Clear();
            foreach (var direction in typed) _typed.Add(Arrow(direction));

            CommandListMode mode;
            switch (phase) {
                case OrdnancePhase.Entering: mode = CommandListMode.Entering; break;
                case OrdnancePhase.Holding: mode = CommandListMode.Holding; break;
                default: mode = CommandListMode.Menu; break;
            }
            // The held call uses the same cached item as its row in the loadout.
            _list.Show(mode, _shown, _typed, held == null ? null : ItemOf(held));
        }

        // The key line under the frame, set once per phase.
        private void SetHint(OrdnancePhase phase)
        {
            _hintPhase = phase;
            string summon = OrdnanceKeys.Summon.Name;
            switch (phase) {
                case OrdnancePhase.Entering:
                    _list.SetHint(new[] {
                        HintPart.Word(UIText.Key("hud.release")),
                        HintPart.Key(summon, false),
                        HintPart.Word(UIText.Key("hud.cancel"))
                    });
                    return;
                case OrdnancePhase.Holding:
                    _list.SetHint(new[] {
                        HintPart.Key(UIKitKeys.Binding(InputAction.Fire, "Fire"), false),
                        HintPart.Word(UIText.Key("hud.throwWord")),
                        HintPart.Key(summon, true),
                        HintPart.Word(UIText.Key("hud.putAway"))
                    });
                    return;
                default:
                    _list.SetHint(Array.Empty<HintPart>());
                    return;
            }
        }

        // One item per definition, built the first time it appears and kept: a loadout is a
        // handful of distinct objects, and the item they turn into does not change.
        private CommandItem ItemOf(OrdnanceDefinition definition)
        {
            // Keyed by reference, so two equal definitions that are distinct objects get distinct
            // items.
            if (_items.TryGetValue(definition, out var item)) return item;
            var code = new ArrowDirection[definition.Code.Count];
            for (int i = 0; i < code.Length; i++) code[i] = Arrow(definition.Code[i]);
            item = new CommandItem(OrdnanceContent.Name(definition), code, Colours.FromRgb(definition.CategoryBeamRgb));
            _items.Add(definition, item);
            return item;
        }

        private static void Refresh(CommandItem item, OrdnanceSession session, ulong local,
                                    OrdnanceDefinition definition, float now, ref double? multiplier)
        {
            // An entry the book has no record of shows no uses and no cooldown.
            if (!session.Book.TryGet(local, definition.Key, now, out int remaining, out double remainingSeconds)) {
                item.Uses = 0;
                item.SetCooldown(0, 0);
                return;
            }
            item.Uses = remaining;
            // The total is the definition's cooldown under the lobby's multiplier, read once per
            // redraw and only while something is cooling down.
            if (remainingSeconds > 0 && multiplier == null
                                     && LobbyRules.TryCurrent(out var rules, out _))
                multiplier = rules.CooldownMultiplier;
            // With no lobby rules the total is 0, leaving only the remaining time.
            item.SetCooldown(remainingSeconds, multiplier == null ? 0 : definition.Cooldown * multiplier.Value);
        }
    }
}
