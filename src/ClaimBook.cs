using System.Collections.Generic;

namespace ForgeOrdnance;

/// <summary>
/// Which player holds which open throw, and by which attempt. A throw is opened,
/// claimed once, then confirmed, cancelled or closed.
/// Keyed by who threw, what was thrown and the bay.
/// </summary>
internal sealed class ClaimBook
{
    /// Who holds what: the player and the attempt, per summoner, throw and bay.
    private readonly Dictionary<(ulong Summoner, uint ThrowId, int Bay), (ulong Player, uint Attempt)> _claims = new();
    /// <summary>
    /// Throws that may still be claimed; a key stays here while claimed until Confirm or Close.
    /// </summary>
    private readonly HashSet<(ulong Summoner, uint ThrowId, int Bay)> _open = new();

    /// <summary>
    /// Reopening an open throw does nothing: the set ignores duplicates.
    /// </summary>
    public void Open(ulong summoner, uint throwId, int bay = 0) => _open.Add((summoner, throwId, bay));

    public bool IsOpen(ulong summoner, uint throwId, int bay = 0) => _open.Contains((summoner, throwId, bay));

    public bool TryClaim(ulong summoner, uint throwId, int bay, ulong player, uint attempt)
    {
        var key = (summoner, throwId, bay);
        // Attempt zero is never accepted, so it can never match a held claim.
        if (attempt == 0 || !_open.Contains(key) || _claims.ContainsKey(key)) return false;
        // A player holds at most one claim at a time.
        foreach (var owner in _claims.Values)
            if (owner.Player == player) return false;
        _claims[key] = (player, attempt);
        return true;
    }

    /// <summary>
    /// Whether the claim on this throw is held by this player and attempt; an absent
    /// claim is not a match.
    /// </summary>
    public bool Matches(ulong summoner, uint throwId, int bay, ulong player, uint attempt) =>
        _claims.TryGetValue((summoner, throwId, bay), out var claim)
        && claim.Player == player && claim.Attempt == attempt;

    public bool Confirm(ulong summoner, uint throwId, int bay, ulong player, uint attempt)
    {
        // Only a matching confirmation consumes the claim and closes the throw.
        if (!Matches(summoner, throwId, bay, player, attempt) || !_open.Remove((summoner, throwId, bay)))
            return false;
        _claims.Remove((summoner, throwId, bay));
        return true;
    }

    /// <summary>
    /// Only the claim is dropped; the throw stays open for someone else to claim.
    /// </summary>
    public bool Cancel(ulong summoner, uint throwId, int bay, ulong player, uint attempt) =>
        _open.Contains((summoner, throwId, bay))
        && Matches(summoner, throwId, bay, player, attempt)
        && _claims.Remove((summoner, throwId, bay));

    /// <summary>
    /// Drops the throw whoever holds it, with no player or attempt check.
    /// </summary>
    public void Close(ulong summoner, uint throwId, int bay = 0)
    {
        // Both maps, whichever still holds the key.
        _open.Remove((summoner, throwId, bay));
        _claims.Remove((summoner, throwId, bay));
    }

    public void Clear()
    {
        _claims.Clear();
        _open.Clear();
    }
}
