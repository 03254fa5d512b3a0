/*
 * Draws the strike visuals and the short no-target note for the local player through the shared
 * StrikeFx library. That library is set up lazily from ArsenalArt.Sheets on first use, and every
 * effect call quietly does nothing while the art is missing. Tick runs only between EnterLevel and
 * LeaveLevel. It warms the effects, keeps prewarming sounds until that succeeds, and expires the
 * note. Shell trails live in eight fixed slots. Each slot holds either a rented Trail or a library
 * FxHandle with its own key, and callers keep the returned index for MoveTrail and EndTrail.
 */
using Il2CppInterop.Runtime;
using ForgeCore;
using ForgeVisual;
using Player;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// Strike effects: blasts, shell trails, warnings and the short no-target note near the local
/// player. Trail slots are bounded.
/// </summary>
internal static class StrikeBursts
{
    /// <summary>
    /// Each slot index selects the same entry in Shells, LibraryTrails and TrailKeys. A slot is
    /// free only when its Shells entry is null or not Alive and its LibraryTrails entry is null.
    /// </summary>
    private const int TrailSlots = 8;
    private static readonly Trail[] Shells = new Trail[TrailSlots];
    private static readonly FxHandle[] LibraryTrails = new FxHandle[TrailSlots];
    private static readonly int[] TrailKeys = new int[TrailSlots];
    /// <summary>
    /// Built on the first canister or emitter trail and reused for every later one.
    /// </summary>
    private static TrailStyle _canisterTrail;
    private static TrailStyle _emitterTrail;

    private static WorldText _noTarget;
    private static float _noTargetEnds;
    private const float NoTargetSeconds = 1.6f;
    private static bool _warmed;
    private static bool _inLevel;
    private static bool _priming;

    /// <summary>
    /// Initialises StrikeFx from the art sheets the first time they exist. The error is logged
    /// once, and every effect method below returns early while this is false.
    /// </summary>
    private static bool Ready()
    {
        if (StrikeFx.Ready) return true;
        var sheets = ArsenalArt.Sheets;
        if (sheets is null)
        {
            Plugin.Logger.ErrorOnce("arsenal-strike-art-missing", "Strike blasts and trails are not drawn: " + ArsenalArt.Failure);
            return false;
        }
        StrikeFx.Init(sheets);
        return true;
    }

    /// <summary>Readies the strike art when it is available.</summary>
    internal static void Prepare()
    {
        if (Ready() && StrikeEffects.Prepare()) StrikeFx.Prepare();
    }

    /// <summary>
    /// Warms the effects at a point 2 units in front of the local camera. _warmed is set only after
    /// this succeeds, and neither LeaveLevel nor Clear resets it, so Tick retries each frame until
    /// the first success.
    /// </summary>
    private static void Warm(float now)
    {
        if (!StrikeFx.Ready) return;
        var agent = Players.Local;
        if (agent == null || agent.WasCollected) return;
        var cam = agent.FPSCamera;
        if (cam == null) return;
        Transform t = cam.transform;
        StrikeFx.Warm(t.position + t.forward * 2.0f);
        _warmed = true;
    }

    internal static void Tick(float now)
    {
        if (!_inLevel) return;
        if (!_warmed) Warm(now);
        if (_priming) PrimeSounds();
        if (_noTarget is not null) TickNoTarget(now);
    }

    /// <summary>
    /// Creates the note lazily and reuses it, then repositions it and restarts its lifetime.
    /// Repeated misses extend one note rather than stacking several.
    /// </summary>
    internal static void NoTarget(Vector3 floor, float now)
    {
        var agent = Players.Local;
        if (agent == null || agent.WasCollected) return;
        _noTarget ??= WorldText.Create(null, "ForgeOrdnance.Arsenal.NoTarget",
            new WorldTextStyle { FontSize = 2.2f, Color = StrikeEffects.LaserColour });
        _noTarget.SetContent(OrdnanceText.T("strike.noTarget"), 8f);
        _noTarget.SetLocalPosition(floor + Vec.Up * NoTargetSeconds);
        _noTarget.SetShown(true);
        var cam = agent.FPSCamera;
        if (cam != null && !cam.WasCollected) _noTarget.FaceCamera(cam.transform);
        // TickNoTarget destroys the note once now reaches this time, or sooner if the note is no
        // longer Alive.
        _noTargetEnds = now + NoTargetSeconds;
    }

    private static void TickNoTarget(float now)
    {
        if (now >= _noTargetEnds || !_noTarget.Alive) EndNoTarget();
    }

    private static void EndNoTarget()
    {
        _noTarget?.Destroy();
        _noTarget = null;
    }

    /// <summary>
    /// Sound prewarming restarts on every level entry, and PrimeSounds clears the flag once
    /// ArsenalAudio.Prewarm reports true.
    /// </summary>
    internal static void EnterLevel()
    {
        _inLevel = true;
        _priming = true;
    }

    internal static void LeaveLevel()
    {
        _inLevel = false;
        _priming = false;
    }

    private static void PrimeSounds()
    {
        var agent = Players.Local;
        if (agent == null || agent.WasCollected || agent.FPSCamera == null) return;
        _priming = !ArsenalAudio.Prewarm();
    }

    /// <summary>
    /// Priming resumes only if still inside a level. All eight slots are ended, whether or not they
    /// are in use.
    /// </summary>
    internal static void Clear()
    {
        _priming = _inLevel;
        for (var i = 0; i < TrailSlots; i++) EndTrail(i);
        EndNoTarget();
    }

    /// <summary>Starts a trail the caller moves itself. Returns a slot, or -1 without art.</summary>
    internal static int BeginTrail(ShellLook look, StrikeKind kind, Vector3 from, float now)
    {
        if (!Ready()) return -1;
        // Canister and emitter shells rent a Trail tinted with the gas or stasis warning colour.
        // If the first free slot's rent returns null, the method gives up with -1 instead of
        // trying later slots.
        if (look is ShellLook.Canister or ShellLook.Emitter)
        {
            var style = look == ShellLook.Canister
                ? _canisterTrail ??= StrikeFx.DropTrail(StrikeFx.WarnColour(StrikeKind.Gas))
                : _emitterTrail ??= StrikeFx.DropTrail(StrikeFx.WarnColour(StrikeKind.Stasis));
            for (var i = 0; i < TrailSlots; i++)
            {
                var trail = Shells[i];
                if (trail is not null && trail.Alive) continue;
                if (LibraryTrails[i] is not null) continue;
                Shells[i] = Trails.Rent(from, style);
                return Shells[i] is not null ? i : -1;
            }
            return -1;
        }
        // Other shells claim the hunter or shell FxHandle plus a fresh key that MoveTrail passes
        // to Fx.Hold. For example, with slots 0 and 1 busy this returns 2.
        var slot = kind == StrikeKind.Hunter ? ArsenalFxSlots.HunterTrail : ArsenalFxSlots.ShellTrail;
        if (slot is null) return -1;
        for (var i = 0; i < TrailSlots; i++)
        {
            var trail = Shells[i];
            if (trail is not null && trail.Alive) continue;
            if (LibraryTrails[i] is not null) continue;
            LibraryTrails[i] = slot;
            TrailKeys[i] = Fx.NewKey();
            return i;
        }
        return -1;
    }

    /// <summary>
    /// Out-of-range slots, including the -1 failure value, are ignored. A library slot uses the
    /// heading and ignores progress, while a rented Trail uses progress and ignores the heading.
    /// </summary>
    internal static void MoveTrail(int slot, Vector3 position, Vector3 heading,
        float progress, float now)
    {
        if (slot < 0 || slot >= TrailSlots) return;
        var library = LibraryTrails[slot];
        if (library is not null) Fx.Hold(library, TrailKeys[slot], position, heading);
        else Shells[slot]?.Move(position, progress);
    }

    /// <summary>
    /// The stale TrailKeys entry is left in place, and BeginTrail overwrites it when the slot is
    /// next claimed.
    /// </summary>
    internal static void EndTrail(int slot)
    {
        if (slot < 0 || slot >= TrailSlots) return;
        LibraryTrails[slot] = null;
        Shells[slot]?.End();
        Shells[slot] = null;
    }

    /// <summary>A supporting burst for a known shell's landing.</summary>
    internal static void Blast(StrikeKind kind, Vector3 at, float radius, float now)
    {
        if (!Ready()) return;
        switch (kind)
        {
            case StrikeKind.Precision or StrikeKind.Hunter:
                StrikeFx.BigBlast(at, radius); break;
            case StrikeKind.Incendiary:
                StrikeFx.FireSplash(at, radius); break;
            case StrikeKind.Cluster:
                // Cluster bomblets draw at 70% of the radius, so a radius of 4 gives 2.8.
                StrikeFx.BombletBlast(at, radius * 0.7f); break;
            default:
                StrikeFx.SmallBlast(at, radius); break;
        }
    }

    internal static void ClusterCentre(Vector3 at, float blast, float now)
    {
        if (Ready()) StrikeFx.ClusterCentre(at, blast, now);
    }

    internal static void ClusterBurst(Vector3 burst, float now)
    {
        if (Ready()) StrikeFx.ClusterBurst(burst);
    }

    internal static void Warn(StrikeKind kind, Vector3 at, Vector3 from, float radius,
        float seconds, float now)
    {
        if (Ready()) StrikeFx.Warn(kind, at, from, radius, seconds);
    }

    internal static void ImpactColumn(Vector3 at, Vector3 from, float radius, float now)
    {
        if (Ready()) StrikeFx.ImpactColumn(at, from, radius);
    }

    internal static void RunHit(Vector3 at, Vector3 direction, Color colour, float now)
    {
        if (Ready()) StrikeFx.RunHit(at, direction, colour);
    }

    internal static void StasisBeat(Vector3 centre, float radius, float now)
    {
        if (Ready()) StrikeFx.StasisBeat(centre, radius);
    }

    internal static void GasBurst(Vector3 at, float radius, float now)
    {
        if (Ready()) StrikeFx.GasBurst(at, radius);
    }

    internal static void StasisPulse(Vector3 centre, float radius, float now)
    {
        if (Ready()) StrikeFx.StasisPulse(centre, radius, now);
    }

    internal static void BeamCharge(Vector3 at, float now)
    {
        if (Ready()) StrikeFx.BeamCharge(at);
    }

    internal static void BeamMark(Vector3 at, Color colour, float now)
    {
        if (Ready()) StrikeFx.BeamMark(at, colour);
    }

    /// <summary>
    /// The glow sits 0.55 ahead, 0.14 to the right and 0.14 below the camera, low and to the right
    /// in view. The camera null check happens before the art is initialised.
    /// </summary>
    internal static void ReturnGlow(PlayerAgent agent, float now)
    {
        var cam = agent.FPSCamera;
        if (cam == null || !Ready()) return;
        Transform t = cam.transform;
        StrikeFx.ReturnGlow(t.position + t.forward * 0.55f + t.right * 0.14f - t.up * 0.14f);
    }

}
