using System;
using Player;

namespace ForgeOrdnance;

/// <summary>The callbacks a claimable item is built from: its prompt, the host's checks, its
/// install and the notices of its life.</summary>
public sealed class ClaimableSpec
{
    /// <summary>The offer's current prompt on this client.</summary>
    public Func<ClaimPrompt> Prompt { get; set; } = null!;

    /// <summary>The reason the host cannot install, or null when it can.</summary>
    public Func<PlayerAgent, string?>? HostCheck { get; set; }

    /// <summary>Installs one attempt on the host.</summary>
    public Action<ClaimInstall> Install { get; set; } = null!;

    /// <summary>Called when an attempt ends without being installed.</summary>
    public Action<ClaimInstall>? Cancelled { get; set; }

    /// <summary>Called when the item opens on this client.</summary>
    public Action? Opened { get; set; }

    /// <summary>The counterpart to <see cref="Opened"/>.</summary>
    public Action? Removed { get; set; }

    /// <summary>Decides a claim on the host: <see cref="ClaimVerdict.Accept"/>,
    /// <see cref="ClaimVerdict.Refuse"/> or <see cref="ClaimVerdict.Wait"/>.</summary>
    public Func<PlayerAgent, ClaimVerdict> HostVerify { get; set; } = null!;

    /// <summary>Called with the result once a claim is committed.</summary>
    public Action<ClaimResult>? Committed { get; set; }
}
