/*
 * Runs hold-E claims on delivered items, with the host deciding every outcome. A peer's Aim picks
 * a ready claim it is looking at and sends a Reserve. The host's OnRequest checks range and the
 * one-at-a-time book, then broadcasts Start. The claimant runs the spec's Install and reports
 * Installed. The host's Tick then polls HostVerify until it broadcasts Take, or until a timeout or
 * refusal broadcasts Clear. Every peer applies these broadcasts in OnState to the shared static
 * list of claims, keyed by summoner, throw id and bay, while _ours tracks the single local
 * attempt.
 */
namespace ForgeOrdnance;

/// <summary>
/// Host-decided one-at-a-time hold-E on an arrived item. The host reserves, asks,
/// verifies, then commits or cancels; overlapping requests are denied.
/// </summary>
public sealed class OrdnanceClaimable
{
    public ulong Summoner { get; }
    public uint ThrowId { get; }
    internal ClaimableSpec Spec { get; }
    internal OrdnancePod Pod { get; }
    internal int Bay { get; }
    internal UnityEngine.Vector3 Fallback { get; }

    /// <summary>
    /// These fields are the claim's live state. The host's exchange writes them and OnState mirrors
    /// them on every peer; PendingPlayer 0 means nobody holds a reservation.
    /// </summary>
    internal float OpenAt;
    internal bool Open;
    internal bool Taken;
    internal bool Gone;
    internal ulong PendingPlayer;
    internal uint Attempt;
    /// <summary>
    /// A Time.time deadline that Reserve sets eight seconds ahead; only the host's Tick reads it.
    /// </summary>
    internal float Expires;
    /// <summary>
    /// Set only when the reserving player's Installed report matches the book; until then
    /// CheckInstall returns at once.
    /// </summary>
    internal bool Installed;

    internal OrdnanceClaimable(ulong summoner, uint throwId, ClaimableSpec spec,
        OrdnancePod pod, int bay, UnityEngine.Vector3 fallback)
    {
        Summoner = summoner;
        ThrowId = throwId;
        Spec = spec;
        Pod = pod;
        Bay = bay;
        Fallback = fallback;
    }

    /// <summary>
    /// The point you hold E at. A pod's claim belongs to its own bay.
    /// </summary>
    internal UnityEngine.Vector3 Position
    {
        get
        {
            // Prefers the live bay anchor on the pod. A pod-less claim, a missing anchor or one
            // Unity has destroyed falls back to the position given at creation.
            UnityEngine.Transform anchor = Pod?.WeaponAnchorAt(Bay);
            return anchor == null || anchor.WasCollected ? Fallback : anchor.position;
        }
    }

    /// <summary>
    /// A pod claim also waits for its pod to open, with OpenAt adding the open delay; a pod-less
    /// claim waits only for OpenAt.
    /// </summary>
    internal bool Ready(float now) =>
        !Gone && !Taken && (Pod == null || Open) && now >= OpenAt;

    /// <summary>Withhold the thing.</summary>
    public void Withdraw() => OrdnanceClaims.Remove(this);

    /// <summary>Whether the pod has opened.</summary>
    public bool IsOpen => Open;

    public bool IsTaken => Taken;
    public bool IsReady => Ready(UnityEngine.Time.time);
}

internal static class OrdnanceClaims
{
    /// <summary>
    /// Every live claim in registration order; Aim offers the first eligible one, so earlier claims
    /// win when several are in view.
    /// </summary>
    private static readonly System.Collections.Generic.List<OrdnanceClaimable> All = new();
    private static readonly ClaimBook Book = new();
    private static readonly ForgeUI.InteractPrompt Prompt =
        ForgeUI.UIKit.Mod("EvtaNix.ForgeOrdnance").AddInteractPrompt("Claim");

    /// <summary>
    /// The host's Reserve allows ReachMetres plus ReachLag, 3.0 m or 9.0 squared, a little more
    /// than the 2.4 m the local prompt uses.
    /// </summary>
    private const float ReachMetres = 2.4f;
    private const float ReachLag = 0.6f;
    /// <summary>
    /// A cosine limit: a claim counts only within about 23 degrees of the camera's forward.
    /// </summary>
    private const float AimDot = 0.92f;
    private const float InstallSeconds = 8f;
    private const float RequestCooldown = 1f;

    private const byte ActionReserve = 0;
    private const byte ActionInstalled = 1;
    private const byte ActionCancel = 2;
    private const byte StateStart = 0;
    private const byte StateTake = 1;
    private const byte StateClear = 2;
    /// <summary>
    /// These are the verdict kinds from HostVerify; CheckInstall treats any other kind as
    /// acceptance and commits the take.
    /// </summary>
    private const int VerdictHold = 0;
    private const int VerdictRefuse = 1;

    private static ClaimInstall _ours;
    /// <summary>
    /// Starts far in the past, so the one-second cooldown never holds back the first press.
    /// </summary>
    private static float _requestedAt = -10f;
    private static uint _nextAttempt;

    // --- Host: registering ---

    internal static OrdnanceClaimable Add(ulong summoner, uint throwId,
        ClaimableSpec spec, OrdnancePod pod, int bay,
        UnityEngine.Vector3 fallback, float openAfter)
    {
        if (spec == null) throw new System.ArgumentNullException(nameof(spec));
        // CheckInstall calls HostVerify with no null check.
        if (spec.Prompt == null || spec.Install == null || spec.HostVerify == null)
            throw new System.ArgumentException(
                "A claimable needs Prompt, Install and HostVerify.", nameof(spec));

        var claimable = new OrdnanceClaimable(summoner, throwId, spec, pod, bay, fallback);
        All.Add(claimable);

        if (pod == null)
        {
            // A negative openAfter is clamped to zero, so at the earliest a pod-less claim opens
            // at once.
            claimable.OpenAt = UnityEngine.Time.time + System.Math.Max(0f, openAfter);
            return claimable;
        }

        // An already open pod adds no delay; otherwise the claim opens ItemsAfterOpen seconds
        // after the pod's Opened event.
        if (pod.IsOpen)
        {
            Opened(claimable, 0f);
        }
        else
        {
            pod.Opened += () => Opened(claimable, DeliveryTiming.ItemsAfterOpen);
        }

        // Leaving without opening must not strand the spec's resource.
        pod.Left += () => Remove(claimable);
        return claimable;
    }

    private static void Opened(OrdnanceClaimable claimable, float after)
    {
        // Ignores a second open and an open that arrives after removal, so the spec's Opened
        // handler runs at most once.
        if (claimable.Gone || claimable.Open) return;
        claimable.Open = true;
        claimable.OpenAt = UnityEngine.Time.time + after;
        Run(claimable.Spec.Opened, "opened");
    }

    internal static void Remove(OrdnanceClaimable claimable)
    {
        if (claimable.Gone) return;
        // Only the host cancels, which releases the book and broadcasts a clear before the claim
        // goes.
        if (ForgeCore.Session.IsHost && claimable.PendingPlayer != 0)
            Cancel(claimable, claimable.PendingPlayer, claimable.Attempt);

        // Setting Gone first makes repeat calls return early, such as Withdraw followed by the
        // pod's Left event.
        claimable.Gone = true;
        Book.Close(claimable.Summoner, claimable.ThrowId, claimable.Bay);
        All.Remove(claimable);
        Run(claimable.Spec.Removed, "removed");
    }

    /// <summary>
    /// A linear search on the key every message carries; it returns null when this peer never
    /// registered the claim or has already removed it.
    /// </summary>
    private static OrdnanceClaimable Find(ulong summoner, uint throwId, int bay)
    {
        foreach (var c in All)
            if (c.Summoner == summoner && c.ThrowId == throwId && c.Bay == bay) return c;
        return null;
    }
    internal static void HostOpen(ulong summoner, uint throwId, int bay = 0) => Book.Open(summoner, throwId, bay);

    // --- Host: cleanup ---

    internal static void Clear()
    {
        // Snapshots before emptying the list. Handlers that withdraw other claims then cannot
        // disturb the loop, and the loop skips those claims because they are already Gone.
        var removed = All.ToArray();
        All.Clear();
        Book.Clear();
        Prompt?.Hide();
        var ours = _ours;
        _ours = null;
        _requestedAt = -10f;

        foreach (var c in removed)
        {
            if (c.Gone) continue;
            c.Gone = true;
            // Matches summoner, throw and bay but not attempt, and sends nothing over the network;
            // only the local attempt's target gets its Cancelled handler.
            if (ours != null && ours.Summoner == c.Summoner
                && ours.ThrowId == c.ThrowId && ours.Bay == c.Bay)
                Run(c.Spec.Cancelled, ours, "cancelled");
            Run(c.Spec.Removed, "removed");
        }
    }

    /// <summary>
    /// Drops every reservation without broadcasting or running handlers; claims stay registered and
    /// open for requests to the new host.
    /// </summary>
    internal static void HostChanged()
    {
        Book.Clear();
        Prompt?.Hide();
        _ours = null;
        _requestedAt = -10f;
        foreach (var c in All)
        {
            c.PendingPlayer = 0;
            c.Attempt = 0;
            c.Installed = false;
        }
    }

    internal static bool HoldsPod(ulong summoner, uint throwId)
    {
        foreach (var c in All)
            if (!c.Gone && !c.Taken && c.Pod != null && c.Summoner == summoner && c.ThrowId == throwId)
                return true;
        return false;
    }

    // --- Host: the exchange. ---

    internal static void OnRequest(ulong sender, ClaimMessage m)
    {
        // Unknown or taken claims are ignored, so late or duplicate requests have no effect.
        if (!ForgeCore.Session.IsHost) return;
        var c = Find(m.Thrower, m.ThrowId, m.Bay);
        if (c == null || c.Taken) return;

        switch (m.Action)
        {
            case ActionReserve: Reserve(c, sender, m.Attempt); break;
            case ActionInstalled:
                // Installed is accepted only from the player and attempt the book holds. A stale
                // report leaves the flag alone, and CheckInstall then returns early unless an
                // earlier report set it.
                if (Book.Matches(m.Thrower, m.ThrowId, m.Bay, sender, m.Attempt)) c.Installed = true;
                CheckInstall(c);
                break;
            case ActionCancel: Cancel(c, sender, m.Attempt); break;
        }
    }

    private static void Reserve(OrdnanceClaimable c, ulong player, uint attempt)
    {
        var agent = ForgeCore.Level.PlayerByLookup(player);
        // A dead, unknown or out-of-range player is dropped with no broadcast, so the requester's
        // _ours goes unanswered.
        if (agent == null || !agent.Alive ||
            !(ForgeCore.Vec.SqrLength((agent.EyePosition - c.Position))
              <= (ReachMetres + ReachLag) * (ReachMetres + ReachLag)))
            return;                                  // out of range: no interrupt
        // TryClaim fails while another reservation is held, which denies an overlapping request
        // without a reply.
        if (!Book.TryClaim(c.Summoner, c.ThrowId, c.Bay, player, attempt)) return;  // one at a time

        bool refused;
        // Anything non-null from HostCheck, or an exception, counts as a refusal. Cancel then
        // frees the book entry just taken and broadcasts the clear.
        try { refused = c.Spec.HostCheck?.Invoke(agent) != null; }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce("A claim check failed: " + e); refused = true; }
        if (refused) { Cancel(c, player, attempt); return; }

        c.PendingPlayer = player;
        c.Attempt = attempt;
        c.Expires = UnityEngine.Time.time + InstallSeconds;
        c.Installed = false;
        Announce(c, StateStart, player, attempt, System.Guid.Empty);
    }

    private static void CheckInstall(OrdnanceClaimable c)
    {
        if (c.PendingPlayer == 0 || !c.Installed) return;
        var player = c.PendingPlayer;
        var attempt = c.Attempt;
        var agent = ForgeCore.Level.PlayerByLookup(player);
        if (agent == null || !agent.Alive) { Cancel(c, player, attempt); return; }

        ClaimVerdict verdict;
        try { verdict = c.Spec.HostVerify(agent); }
        catch (System.Exception e)
        { Plugin.Logger.ErrorOnce("Verifying a claim failed: " + e); Cancel(c, player, attempt); return; }

        // Hold keeps the reservation. Tick calls again each frame until the verdict changes or
        // Expires passes.
        if (verdict.Kind == VerdictHold) return;
        if (verdict.Kind == VerdictRefuse)
        { Plugin.Logger.Error("A claim was refused after it was installed: " + verdict.Reason);
            Cancel(c, player, attempt); return; }

        // Commits only while the book still holds this player and attempt; otherwise the claim
        // stays pending until expiry cancels it.
        if (!Book.Confirm(c.Summoner, c.ThrowId, c.Bay, player, attempt)) return;
        c.PendingPlayer = 0;
        Announce(c, StateTake, player, attempt, verdict.Token);
    }

    private static void Cancel(OrdnanceClaimable c, ulong player, uint attempt)
    {
        // Book.Cancel rejects a player or attempt it does not hold, so a stale cancel cannot free
        // someone else's newer reservation.
        if (!Book.Cancel(c.Summoner, c.ThrowId, c.Bay, player, attempt)) return;
        c.PendingPlayer = 0;
        c.Installed = false;
        Announce(c, StateClear, player, attempt, System.Guid.Empty);
    }

    private static void Announce(OrdnanceClaimable c, byte state, ulong player, uint attempt, System.Guid token)
    {
        // Bay travels as a byte, so only bays 0 to 255 keep their value.
        var m = new ClaimStateMessage
        {
            Thrower = c.Summoner, ThrowId = c.ThrowId,
            Player = player, Attempt = attempt, State = state, Token = token, Bay = (byte)c.Bay
        };
        OrdnanceNetwork.ClaimState.Broadcast(m);
        // The host applies its own broadcast locally through the same path as every other peer.
        OnState(m);
    }

    // --- Everyone: the result ---

    internal static void OnState(ClaimStateMessage m)
    {
        var c = Find(m.Thrower, m.ThrowId, m.Bay);
        // mine compares summoner, throw id and attempt but not bay; the attempt counter makes each
        // local request distinct.
        var mine = _ours != null
                   && SNetwork.SNet.LocalPlayer?.Lookup == m.Player
                   && _ours.Summoner == m.Thrower && _ours.ThrowId == m.ThrowId
                   && _ours.Attempt == m.Attempt;

        switch (m.State)
        {
            case StateStart:
            {
                if (c == null) return;
                // Every peer records the holder, so its own Aim stops offering the claim.
                c.PendingPlayer = m.Player;
                c.Attempt = m.Attempt;
                if (!mine) return;
                try { c.Spec.Install(_ours); }
                catch (System.Exception e) { Plugin.Logger.ErrorOnce("Installing a claim failed: " + e); _ours.Failed(); }
                return;
            }
            case StateClear:
            {
                // Frees the holder only for the same player and attempt, so a late clear cannot
                // release a newer reservation.
                if (c != null && c.PendingPlayer == m.Player && c.Attempt == m.Attempt)
                    c.PendingPlayer = 0;
                if (mine && c != null) Run(c.Spec.Cancelled, _ours, "cancelled");
                return;
            }
            case StateTake:
            {
                if (c == null) return;
                // Taken makes Ready false on every peer, which ends the prompt for this claim.
                c.Taken = true;
                c.PendingPlayer = 0;
                if (c.Spec.Committed != null)
                {
                    try { c.Spec.Committed(new ClaimResult(m.Player, m.Attempt, m.Token, mine)); }
                    catch (System.Exception e) { Plugin.Logger.ErrorOnce("A claim's committed handler failed: " + e); }
                }
                // A pod outlives a taken claim unless its spec chose to withdraw.
                if (c.Pod == null) Remove(c);
                return;
            }
        }
    }

    /// <summary>
    /// An install reports Installed or Cancel through here. On the host the message goes straight
    /// to OnRequest with the local lookup as sender, as a client's message would arrive.
    /// </summary>
    internal static void Report(ClaimInstall claim, byte action)
    {
        if (SNetwork.SNet.LocalPlayer == null) return;
        var m = new ClaimMessage
        {
            Thrower = claim.Summoner, ThrowId = claim.ThrowId,
            Attempt = claim.Attempt, Action = action, Bay = (byte)claim.Bay
        };
        if (ForgeCore.Session.IsHost)
            OnRequest(SNetwork.SNet.LocalPlayer.Lookup, m);
        else
            OrdnanceNetwork.Claim.ToHost(m);
    }

    // --- Everyone: the prompt. ---

    internal static void Tick(float now)
    {
        // Iterates backwards because a commit on a pod-less claim removes it from All during the
        // loop.
        if (ForgeCore.Session.IsHost)
            for (var i = All.Count - 1; i >= 0; i--)
            {
                var c = All[i];
                if (c.PendingPlayer == 0) continue;
                // Expired reservations are cancelled and live ones are re-verified, which is how a
                // Hold verdict later resolves.
                if (now >= c.Expires) Cancel(c, c.PendingPlayer, c.Attempt);
                else CheckInstall(c);
            }

        // With no claims, aiming still runs while the prompt is up, so Aim can hide it.
        if (All.Count == 0 && !(Prompt?.IsShown ?? false)) return;
        try { Aim(now); }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce("The claim prompt failed: " + e); }
    }

    private static void Aim(float now)
    {
        var local = ForgeCore.Players.Local;
        OrdnanceClaimable target = null;

        // Only a living local player in first-person focus targets anything; otherwise target
        // stays null and the prompt hides.
        if (local != null && !local.WasCollected && local.Alive
            && FocusStateManager.CurrentState == eFocusState.FPS && All.Count > 0)
        {
            var cam = local.FPSCamera;
            if (cam != null && !cam.WasCollected)
            {
                var t = cam.transform;
                foreach (var c in All)
                {
                    if (c.PendingPlayer != 0 || !c.Ready(now)) continue;
                    var to = c.Position - t.position;
                    // 2.4 m squared is 5.76: a claim 2 m away passes, one 2.5 m away does not.
                    if (ForgeCore.Vec.SqrLength(to) > ReachMetres * ReachMetres) continue;
                    if (ForgeCore.Vec.Dot(t.forward, to.normalized) < AimDot) continue;
                    target = c;
                    break;
                }
            }
        }

        if (target == null) { Prompt?.Hide(); return; }

        var shown = target.Spec.Prompt();
        Prompt?.Show(shown.Text, shown.Key);
        var button = InputMapper.GetButtonDown;
        // The prompt stays shown even when a press is ignored: not claimable, within a second of
        // the last request, or no input mapper.
        if (!shown.Claimable || now - _requestedAt < RequestCooldown
            || button == null || !button(InputAction.Interact, eFocusState.FPS)) return;

        _requestedAt = now;
        // Skips zero on wrap-around, so an attempt never equals the 0 that HostChanged resets to.
        if (++_nextAttempt == 0) _nextAttempt++;
        // Replacing _ours abandons any earlier local attempt; its broadcasts no longer count as
        // mine.
        _ours = new ClaimInstall(target.Summoner, target.ThrowId, _nextAttempt, target.Bay);
        // Send the request, and let the host's copy be processed locally too.
        var m = new ClaimMessage
        {
            Thrower = target.Summoner, ThrowId = target.ThrowId,
            Attempt = _nextAttempt, Action = ActionReserve, Bay = (byte)target.Bay
        };
        if (ForgeCore.Session.IsHost)
            OnRequest(SNetwork.SNet.LocalPlayer.Lookup, m);
        else
            OrdnanceNetwork.Claim.ToHost(m);
    }

    // --- Shared ---

    private static void Run(System.Action handler, string what)
    {
        // Handler failures are logged once and swallowed, so one spec cannot stop the exchange or
        // cleanup for others.
        if (handler == null) return;
        try { handler(); }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce("A claim's " + what + " handler failed: " + e); }
    }

    private static void Run(System.Action<ClaimInstall> handler, ClaimInstall claim, string what)
    {
        if (handler == null) return;
        try { handler(claim); }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce("A claim's " + what + " handler failed: " + e); }
    }
}
