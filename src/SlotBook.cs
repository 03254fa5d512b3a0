using System;
using System.Collections.Generic;
using System.Linq;

namespace ForgeOrdnance;

/// Per-player ordnance: which slots are in the loadout this level, how many of each remain, and when each may be thrown again.
internal sealed class SlotBook
{
    private readonly Dictionary<ulong, PlayerState> _players = [];
    /// <summary>
    /// This increases on every loadout change and on Clear, so a reader can tell whether its copy
    /// is stale by comparing versions.
    /// </summary>
    internal ulong LoadoutVersion { get; private set; }

    /// The ids of every player this book has an entry for.
    public IEnumerable<ulong> Players => _players.Keys;

    /// <summary>
    /// An unknown player gets an empty list rather than a failure.
    /// </summary>
    public IReadOnlyList<uint> LoadoutOf(ulong player) => _players.TryGetValue(player, out var state) ? state.Loadout : [];

    /// Called when a level's slots are declared: a player's first time gets the full loadout; afterwards a slot that was already
    /// known keeps what it has run down to, while a newly added one starts from its definition. A slot that enters or leaves the
    /// loadout loses its cooldown.
    public void SetLoadout(ulong player, IReadOnlyList<OrdnanceDefinition> definitions, double usesMultiplier)
    {
        // The version increases even when the new loadout equals the old one.
        LoadoutVersion++;
        var state = State(player);
        var previously = state.Loadout.ToHashSet();
        var current = definitions.Select(d => d.Key).ToHashSet();
        foreach (var (key, slot) in state.Slots)
        {
            // The cooldown is cleared only when membership changes; a slot present both before and
            // after keeps its cooldown, and so does one absent from both.
            if (previously.Contains(key) != current.Contains(key))
            {
                slot.CooldownEnd = 0;
            }
        }
        state.Loadout.Clear();
        foreach (var definition in definitions)
        {
            // Slots that leave the loadout stay in Slots with their uses, so a later re-entry
            // resumes from the count they had.
            state.Loadout.Add(definition.Key);
            if (!state.Slots.ContainsKey(definition.Key))
            {
                // -1 is unlimited: Consume never decrements it.
                var initialUses = definition.Unlimited ? OrdnanceDefinition.UnlimitedUses : (int)Math.Floor((definition.Uses * usesMultiplier) + 1e-9);
                state.Slots[definition.Key] = new Slot { Uses = initialUses, InitialUses = initialUses };
            }
        }
    }

    /// The client half, from a host's LevelLoadout packet: nothing is thrown on this side, so no uses or cooldown come with it.
    public void ApplyLoadout(ulong player, IReadOnlyList<uint> keys)
    {
        LoadoutVersion++;
        var state = State(player);
        state.Loadout.Clear();
        // Slot entries are left as they are; uses and cooldowns come separately through Apply.
        state.Loadout.AddRange(keys);
    }

    /// The client half: sets a slot's uses and cooldown from a host's LevelSlots packet rather than from a throw ordered here.
    public void Apply(ulong player, uint key, int uses, int initialUses, double cooldownRemaining, double now)
    {
        var state = State(player);
        if (!state.Slots.TryGetValue(key, out var slot))
        {
            state.Slots[key] = slot = new Slot();
        }
        slot.InitialUses = initialUses;
        slot.Uses = uses;
        // A negative remaining time is clamped, so the slot is simply off cooldown, with nothing
        // left over.
        slot.CooldownEnd = now + Math.Max(0, cooldownRemaining);
    }

    public Rejection Check(ulong player, uint key, double now)
    {
        if (!_players.TryGetValue(player, out var state) || !state.Loadout.Contains(key) || !state.Slots.TryGetValue(key, out var slot))
        {
            return Rejection.NotInLoadout;
        }
        // Only exactly 0 means out of uses; the unlimited value of -1 always passes this test.
        if (slot.Uses == 0)
        {
            return Rejection.NoUses;
        }
        return now < slot.CooldownEnd ? Rejection.Cooldown : Rejection.None;
    }

    public void Consume(ulong player, uint key, double now, double cooldownSeconds)
    {
        // Consume enforces the same rules as Check and throws rather than returning, so callers
        // are expected to Check first.
        var outcome = Check(player, key, now);
        if (outcome != Rejection.None)
        {
            throw new InvalidOperationException("Cannot consume: " + outcome + ".");
        }
        var slot = _players[player].Slots[key];
        if (slot.Uses > 0)
        {
            slot.Uses--;
        }
        // The cooldown always restarts from now, even for unlimited slots.
        slot.CooldownEnd = now + cooldownSeconds;
    }

    /// Gives back one use and pulls the cooldown in to at most cooldownSeconds from now; it is never extended.
    public void Refund(ulong player, uint key, double now, double cooldownSeconds)
    {
        if (!_players.TryGetValue(player, out var state) || !state.Slots.TryGetValue(key, out var slot))
        {
            return;
        }
        // -1 is unlimited and stays -1; the initial count is the ceiling, so a refund can never exceed what the level granted.
        if (slot.Uses >= 0 && slot.Uses < slot.InitialUses)
        {
            slot.Uses++;
        }
        // Min means a refund can only shorten the cooldown; a slot already off cooldown stays off
        // it.
        slot.CooldownEnd = Math.Min(slot.CooldownEnd, now + cooldownSeconds);
    }

    public bool TryGet(
        ulong player,
        uint key,
        double now,
        out int uses,
        out double cooldownRemaining)
    {
        uses = 0;
        cooldownRemaining = 0;
        if (!_players.TryGetValue(player, out var state) || !state.Slots.TryGetValue(key, out var slot))
        {
            return false;
        }
        uses = slot.Uses;
        cooldownRemaining = Math.Max(0, slot.CooldownEnd - now);
        return true;
    }

    /// The starting uses a level gave this slot.
    public int InitialOf(ulong player, uint key) => _players.TryGetValue(player, out var state) && state.Slots.TryGetValue(key, out var slot) ? slot.InitialUses : 0;

    public void Clear()
    {
        _players.Clear();
        LoadoutVersion++;
    }

    public SlotSnapshot Capture(double now)
    {
        var entries = new List<SlotSnapshot.Entry>();
        foreach (var (player, state) in _players)
        {
            foreach (var (key, slot) in state.Slots)
            {
                // Only the remaining cooldown is stored, not the absolute end time, so the
                // snapshot is independent of the clock. InitialUses and the loadout are not
                // captured.
                entries.Add(new SlotSnapshot.Entry(player, key, Math.Max(0, slot.CooldownEnd - now), slot.Uses));
            }
        }
        return new SlotSnapshot(entries);
    }

    /// Restores a previous level's state; a player or slot absent from the snapshot is put back to full uses and off cooldown.
    public void Restore(SlotSnapshot snapshot, double now)
    {
        var touched = new HashSet<(ulong, uint)>();
        foreach (var entry in snapshot.Entries)
        {
            var state = State(entry.Player);
            if (!state.Slots.TryGetValue(entry.Key, out var slot))
            {
                // A slot created here takes the captured uses as its ceiling, because the original
                // initial count was not saved.
                state.Slots[entry.Key] = slot = new Slot { InitialUses = entry.Uses };
            }
            slot.Uses = entry.Uses;
            slot.CooldownEnd = now + entry.CooldownRemaining;
            touched.Add((entry.Player, entry.Key));
        }
        foreach (var (player, state) in _players)
        {
            foreach (var (key, slot) in state.Slots)
            {
                if (!touched.Contains((player, key)))
                {
                    // This resets slots that the book holds but the snapshot lacks. It also
                    // applies to slots of players who appear nowhere in the snapshot.
                    slot.Uses = slot.InitialUses;
                    slot.CooldownEnd = 0;
                }
            }
        }
    }

    private PlayerState State(ulong player)
    {
        if (!_players.TryGetValue(player, out var state))
        {
            _players[player] = state = new PlayerState();
        }
        return state;
    }

    private sealed class Slot
    {
        public double CooldownEnd;
        public int Uses;
        public int InitialUses;
    }

    private sealed class PlayerState
    {
        public readonly List<uint> Loadout = [];
        public readonly Dictionary<uint, Slot> Slots = [];
    }
}
