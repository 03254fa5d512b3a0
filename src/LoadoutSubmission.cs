namespace ForgeOrdnance;

/// <summary>
/// Whether the local loadout still has to reach the host: set by a change or a reset, cleared
/// once it is sent.
/// </summary>
internal sealed class LoadoutSubmission
{
    private bool _pending = true;

    internal void Changed() => _pending = true;

    /// <summary>A new level or a new host has not seen the loadout yet.</summary>
    internal void Reset() => _pending = true;

    internal void Sent() => _pending = false;

    /// <summary>Sent only once the host is ready, and never in the middle of a call.</summary>
    internal bool Due(bool hostReady, bool callInProgress) => _pending && hostReady && !callInProgress;
}
