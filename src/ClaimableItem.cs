using System;
using ForgeCore;
using Il2CppInterop.Runtime.Injection;
using Player;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>What a claim offer shows on its prompt: <see cref="Claimable"/> false means the item
/// cannot be claimed.</summary>
public readonly struct ClaimPrompt
{
    public ClaimPrompt(string text, string key, bool claimable)
    {
        Text = text;
        Key = key;
        Claimable = claimable;
    }

    public string Text { get; }
    public string Key { get; }
    public bool Claimable { get; }
}

/// <summary>The host's verdict on a claim.</summary>
public readonly struct ClaimVerdict
{
    private ClaimVerdict(byte kind, string reason, Guid token)
    {
        Kind = kind;
        Reason = reason;
        Token = token;
    }

    internal byte Kind { get; }
    internal string Reason { get; }
    internal Guid Token { get; }

    /// <summary>Not decided yet: ask again later.</summary>
    public static ClaimVerdict Wait => default;

    /// <summary>
    /// Kind 0 waits, 1 refuses and 2 accepts; Wait is the default value.
    /// </summary>
    public static ClaimVerdict Refuse(string reason) => new(1, reason, default);

    public static ClaimVerdict Accept(Guid token) => new(2, "", token);
}

/// <summary>One attempt at installing a claimed item.</summary>
public sealed class ClaimInstall
{
    /// <summary>
    /// Attempt counts the tries for one throw, so a report can be matched to its try.
    /// </summary>
    internal ClaimInstall(ulong summoner, uint throwId, uint attempt, int bay = 0)
    {
        Summoner = summoner;
        ThrowId = throwId;
        Attempt = attempt;
        Bay = bay;
    }

    public ulong Summoner { get; }
    public uint ThrowId { get; }

    /// <summary>The bay the item landed at; 0 by default.</summary>
    public int Bay { get; }
    public uint Attempt { get; }

    /// <summary>Reports the item as installed.</summary>
    public void Installed() => OrdnanceClaims.Report(this, ClaimMessage.Installed);

    /// <summary>Reports the install as failed.</summary>
    public void Failed() => OrdnanceClaims.Report(this, ClaimMessage.Failed);
}

/// <summary>The host's record of one resolved attempt.</summary>
public readonly struct ClaimResult
{
    internal ClaimResult(ulong player, uint attempt, Guid token, bool ours)
    {
        Player = player;
        Attempt = attempt;
        Token = token;
        Ours = ours;
    }

    public ulong Player { get; }
    public uint Attempt { get; }
    public Guid Token { get; }

    /// <summary>True when the claim went to this player.</summary>
    public bool Ours { get; }
}
