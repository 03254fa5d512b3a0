using ForgeCore;
using ForgeVisual;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>
/// Dresses each assembled sentry with an Ordnance turret model in place of its
/// gun meshes. The sentry keeps firing, detecting and syncing as before. The
/// model follows the host's aim point, or the synced target direction on a
/// client. The native muzzle rides the model's barrel tip.
/// </summary>
internal static partial class TurretLooks
{
    private const float LockDegrees = 8f;
    private const float TurnDegrees = 360f;
    private const float ScanTurnDegrees = 90f;
    private const float PitchDegrees = 240f;
    /// <summary>
    /// How fast the barrel settles back to level once the track is lost.
    /// </summary>
    private const float RestPitchDegrees = 60f;
    private const float MaxUp = -40f;
    private const float MaxDown = 65f;
    private static readonly Quaternion RestYaw = new(-0.70710677f, 0, 0, 0.70710677f);
    private static readonly Quaternion Flip = Quaternion.Euler(0, 180f, 0);
    private const float ScanFadeOut = 0.2f;
    private const float ScanFadeIn = 1.5f;
    private const float PollSeconds = 0.2f;
    /// <summary>
    /// A sentry whose rig does not resolve within this long keeps the game's look.
    /// </summary>
    private const float GiveUpSeconds = 15f;
    /// <summary>
    /// How long after mounting the gun meshes are hidden again, for meshes
    /// that arrive late.
    /// </summary>
    private const float LateMeshSeconds = 3f;

    private static readonly System.Collections.Generic.List<Pending> Waiting = new();
    private static readonly System.Collections.Generic.List<Look> Looks = new();
    private static readonly System.Collections.Generic.List<Renderer> Hidden = new();

    /// <summary>
    /// Queues a freshly assembled sentry for a look, once. The native gun
    /// shows until the sentry's rig resolves and the look mounts.
    /// </summary>
    internal static void Assembled(SentryGunInstance sentry)
    {
        // A sentry already waiting or already dressed is not queued twice, so repeated assembly
        // call-outs for one sentry mount a single look.
        foreach (var pending in Waiting)
            if (pending.Sentry.Pointer == sentry.Pointer) return;
        foreach (var live in Looks)
            if (live.Sentry.Pointer == sentry.Pointer) return;
        float now = UnityEngine.Time.time;
        // The first poll runs on the next tick; Since starts the give-up clock.
        Waiting.Add(new Pending { Sentry = sentry, Since = now, NextPoll = now });
    }

    /// <summary>
    /// Returns the rig only when every part the look needs is present; otherwise missing names the
    /// first part not found, for the give-up message.
    /// </summary>
    private static Rig? Resolve(SentryGunInstance sentry, out string missing)
    {
        missing = "";
        var animator = sentry.m_rotationAnimator;
        if (animator == null || animator.WasCollected) { missing = "rotation animator"; return null; }
        var yaw = Models.Find(animator.transform, "a_yaw");
        var pitch = yaw != null ? Models.Find(yaw, "a_pitch") : null;
        if (yaw == null || pitch == null) { missing = yaw == null ? "a_yaw" : "a_pitch"; return null; }
        var firing = sentry.m_firingComp?.TryCast<SentryGunInstance_Firing_Bullets>();
        var muzzle = firing?.MuzzleAlign;
        if (firing == null || muzzle == null || muzzle.WasCollected) { missing = "firing muzzle"; return null; }
        // A rig whose gun meshes have not yet spawned is treated as unresolved, so hiding the body
        // later has something to hide.
        if (CountBody(sentry, pitch) == 0) { missing = "gun meshes under a_pitch"; return null; }
        return new Rig { Animator = animator, Yaw = yaw, Pitch = pitch, Muzzle = muzzle, Firing = firing };
    }

    /// <summary>
    /// Gun meshes under the given part, leaving out ours and the sentry's
    /// effect renderers.
    /// </summary>
    private static int CountBody(SentryGunInstance sentry, Transform under)
    {
        // Renderers under the sentry's own transform that belong to our look, and the sentry's
        // effect renderers, are not counted as gun meshes.
        var effects = Models.KeepsSentryEffects(sentry);
        nint root = sentry.transform.Pointer;
        int count = 0;
        foreach (var renderer in under.GetComponentsInChildren<Renderer>(true))
            if (Models.IsMesh(renderer) && !Ours(renderer, root) && !effects(renderer)) count++;
        return count;
    }

    /// <summary>
    /// Hides the sentry's own gun meshes, keeping the renderers of our look.
    /// </summary>
    private static int HideBody(SentryGunInstance sentry)
    {
        // Hidden is shared scratch state and is emptied before each hide pass.
        Hidden.Clear();
        nint top = sentry.transform.Pointer;
        return Models.HideSentryBody(sentry, Hidden,
            renderer => Ours(renderer, top));
    }

    /// <summary>
    /// Mounts the sentry's own turret look and returns its state, or null
    /// when the prefab is unknown or cannot be spawned.
    /// </summary>
    private static Look? Mount(SentryGunInstance sentry, TurretLooks.Rig rig,
        string prefab, int mount, float now)
    {
        // An unknown prefab id leaves the sentry with the game's look and logs nothing here.
        if (!OrdnanceTurrets.TryGet(prefab, out var handle, out var spec)) return null;
        var sentryT = sentry.transform;
        var parent = rig.Yaw.parent;
        var yawRotation = rig.Yaw.rotation;
        Vector3 up = parent != null ? parent.up : sentryT.up;
        Vector3 sentryAim = Vector3.ProjectOnPlane(sentryT.forward, up).normalized;
        // The sentry's forward is turned by the yaw part's rotation relative to its parent at
        // rest, then flattened onto the floor plane, so the model starts facing where the rig
        // points.
        Vector3 aim = Vector3.ProjectOnPlane(
            (parent != null ? yawRotation * Quaternion.Inverse(parent.rotation * RestYaw) : Vec.Identity) * sentryAim,
            up).normalized;
        // A near-zero result falls back to the sentry's flattened forward, so LookRotation never
        // gets a zero vector.
        if (Vec.SqrLength(aim) < 0.0001f) aim = sentryAim;
        // The turret stands on the sentry's placement pad, under the rig's
        // yaw part; without a pad the sentry's own position marks the floor.
        var pad = Models.Find(sentryT, "Ground_PlacementAlign");
        float floor = pad != null ? Vec.Dot(pad.position, up) : Vec.Dot(sentryT.position, up);
        Vector3 yawPos = rig.Yaw.position;
        // The yaw part's position is slid along up until it lies on the floor plane; the model
        // spawns there, parented to the sentry.
        Vector3 rigOnFloor = yawPos - up * (Vec.Dot(yawPos, up) - floor);
        var presentation = handle.Spawn(rigOnFloor, Quaternion.LookRotation(aim, up) * Flip, sentryT);
        if (presentation == null)
        {
            Plugin.Logger.ErrorOnce("Ordnance sentry keeps the game's look: the turret look "
                                    + prefab + " could not be spawned.");
            return null;
        }
        presentation.name = "ForgeOrdnance.TurretLook";
        var look = presentation.transform;
        Vector3 sentryScale = sentryT.lossyScale;
        float meanScale = (sentryScale.x + sentryScale.y + sentryScale.z) / 3f;
        // Dividing by the sentry's mean scale cancels the parent's scale: with WorldScale 1 under
        // a sentry scaled 2, the local scale is 0.5 and the model shows at world size 1.
        look.localScale = Vector3.one * (spec.WorldScale / meanScale);
        // A prefab missing any required part throws; the exception leaves Mount and LateTick.
        if (look.Find(spec.Base) == null) throw new System.InvalidOperationException(prefab + " has no " + spec.Base);
        var yawPart = look.Find(spec.Yaw) ?? throw new System.InvalidOperationException(prefab + " has no " + spec.Yaw + " part");
        var head = look.Find(spec.Head) ?? throw new System.InvalidOperationException(prefab + " has no " + spec.Head);
        var muzzle = look.Find(spec.Muzzle) ?? throw new System.InvalidOperationException(prefab + " has no " + spec.Muzzle + " point");
        // The model's muzzle point rides the head, so it follows the barrel.
        muzzle.SetParent(head, true);
        yawPart.name = "ForgeOrdnance.TurretYaw";
        // The head hangs on a holder at its own pose, so elevation swings
        // around the head's pivot.
        var pitchHolder = new GameObject("ForgeOrdnance.TurretPitch").transform;
        pitchHolder.SetPositionAndRotation(head.position, head.rotation);
        pitchHolder.SetParent(look, true);
        head.SetParent(pitchHolder, true);
        head.name = "ForgeOrdnance.TurretHead";
        var barrel = head.Find(spec.Barrel);
        // The native muzzle starts at the model's barrel tip.
        rig.Muzzle.position = muzzle.position;
        HideBody(sentry);
        var detection = sentry.m_detection?.TryCast<SentryGunInstance_Detection>();
        if (detection == null)
            Plugin.Logger.ErrorOnce("ordnance-sentry-no-detection",
                "sentry look " + prefab + ": the sentry has no detection component, so the host's gun cannot lay on its target.");
        // Rest poses and offsets below are captured after the holder is built and before any
        // animation, so Draw can apply each frame as a delta from them.
        var elevationRest = pitchHolder.rotation;
        var started = new Look
        {
            Sentry = sentry, Prefab = prefab, Yaw = rig.Yaw, Turn = yawPart,
            Holder = pitchHolder, Head = head, Root = presentation, RootFrame = look,
            Barrel = barrel, Motion = spec.Motion, Show = OrdnanceTurrets.ShowOf(prefab),
            Firing = rig.Firing, ShellEject = rig.Firing.ShellEjectAlign,
            RescanUntil = now + LateMeshSeconds,
            NextRescan = now + 0.25f,
            Mount = mount,
            ModelMuzzle = muzzle, NativeMuzzle = rig.Muzzle,
            Detection = detection,
            Sync = sentry.m_sync?.TryCast<SentryGunInstance_Sync>(),
            Up = up, Facing = aim, Heading = aim,
            YawForward = Quaternion.Inverse(yawRotation) * aim,
            HolderOffset = pitchHolder.position - yawPart.position,
            TurnRest = yawPart.rotation,
            HolderRest = elevationRest,
            HeadRest = head.localPosition,
            HeadBack = Quaternion.Inverse(elevationRest) * -aim,
        };
        if (barrel != null)
        {
            started.BarrelRest = barrel.localPosition;
            started.BarrelRestRotation = barrel.localRotation;
            started.BarrelAxis = Quaternion.Inverse(head.rotation) * aim;
            // Dividing by WorldScale undoes the model's scale so the slide is measured in world
            // units in the barrel's local space.
            started.BarrelBack = -started.BarrelAxis / spec.WorldScale;
        }
        return started;
    }

    internal static void LateTick(float now)
    {
        // Both lists are walked backwards so RemoveAt does not skip the next entry.
        for (int i = Waiting.Count - 1; i >= 0; i--)
        {
            var pending = Waiting[i];
            if (pending.Sentry == null || pending.Sentry.WasCollected) { Waiting.RemoveAt(i); continue; }
            if (now < pending.NextPoll) continue;
            pending.NextPoll = now + PollSeconds;
            // A sentry with a zero look key is dropped without a look; one without an identity
            // waits until it gives up, without a log.
            bool marked = GearPayload.TryIdentity(pending.Sentry, out ulong identity, out uint lookKey);
            // A sentry with a zero look key carries no turret id and is dropped at once.
            if (marked && lookKey == 0) { Waiting.RemoveAt(i); continue; }
            string missing = "Ordnance marker";
            var rig = marked ? Resolve(pending.Sentry, out missing) : null;
            if (rig == null)
            {
                if (now - pending.Since >= GiveUpSeconds)
                {
                    // The sentry keeps its native gun.
                    Waiting.RemoveAt(i);
                    if (marked)
                        Plugin.Logger.ErrorOnce("Ordnance sentry look not mounted after " + GiveUpSeconds +
                            " s: the sentry rig still has no " + missing + "; it keeps the game's look.");
                }
                continue;
            }
            Waiting.RemoveAt(i);
            // Attempt counts how many times this sentry has been mounted, including rebuilds after
            // a part was lost.
            var started = Mount(pending.Sentry, rig, OrdnanceTurrets.IdOf(lookKey),
                pending.Attempt + 1, now);
            if (started != null) Looks.Add(started);
        }
        if (Looks.Count == 0) return;
        float dt = UnityEngine.Time.deltaTime;
        for (int i = Looks.Count - 1; i >= 0; i--)
        {
            var look = Looks[i];
            if (look.Sentry == null || look.Sentry.WasCollected) { Looks.RemoveAt(i); continue; }
            if (look.Yaw == null || look.Yaw.WasCollected
                || look.Turn == null || look.Turn.WasCollected
                || look.Holder == null || look.Holder.WasCollected
                || look.Head == null || look.Head.WasCollected
                || look.ModelMuzzle == null || look.ModelMuzzle.WasCollected
                || look.NativeMuzzle == null || look.NativeMuzzle.WasCollected)
            {
                // A part the animation writes is gone: drop the look and
                // queue the sentry for a fresh mount.
                Looks.RemoveAt(i);
                if (look.Root != null && !look.Root.WasCollected) Object.Destroy(look.Root);
                Waiting.Add(new Pending { Sentry = look.Sentry, Since = now, NextPoll = now,
                    Attempt = look.Mount });
                continue;
            }
            Draw(look, dt);
            // Gun meshes that spawn after mounting are hidden again every 0.25 s for
            // LateMeshSeconds after the mount.
            if (now < look.RescanUntil && now >= look.NextRescan)
            {
                look.NextRescan = now + 0.25f;
                HideBody(look.Sentry);
            }
        }
    }

    /// <summary>
    /// One animation frame: heading, elevation, recoil and barrel spin, then
    /// the native muzzle on the model's barrel tip.
    /// </summary>
    private static void Draw(Look look, float dt)
    {
        var motion = look.Motion;
        bool locked = TryAim(look, out Vector3 wanted);
        // The scan sweep fades in while no target is held and out on lock.
        look.ScanWeight = Mathf.MoveTowards(look.ScanWeight,
            !locked && motion.ScanDegrees > 0f ? 1f : 0f,
            dt / (locked ? ScanFadeOut : ScanFadeIn));
        look.ScanClock += dt * look.ScanWeight;
        // A sine sweep of ScanDegrees each side with period ScanSeconds; ScanClock only advances
        // by the weight, so the sweep resumes smoothly after a lock.
        float scanYaw = Mathf.Sin(look.ScanClock * 2f * Mathf.PI / motion.ScanSeconds)
                        * motion.ScanDegrees * look.ScanWeight;
        // The heading follows the rig's yaw, plus the scan sweep.
        Vector3 spinForward = Vector3.ProjectOnPlane(look.Yaw.rotation * look.YawForward, look.Up);
        Vector3 desired = Quaternion.AngleAxis(scanYaw, look.Up)
                          * (Vec.SqrLength(spinForward) > 0.0001f
                              ? spinForward.normalized : look.Heading);
        look.Heading = Vector3.RotateTowards(look.Heading, desired,
            (locked ? TurnDegrees : ScanTurnDegrees) * Mathf.Deg2Rad * dt, 0f);
        Quaternion spin = Quaternion.AngleAxis(
            Vector3.SignedAngle(look.Facing, look.Heading, look.Up), look.Up);
        look.Turn.rotation = spin * look.TurnRest;
        look.Holder.position = look.Turn.position + spin * look.HolderOffset;
        // Elevation is measured around the lift axis and clamped to the
        // turret's range; without a target the barrel settles level.
        Vector3 liftAxis = Vector3.Cross(look.Up, look.Heading).normalized;
        // Pitch is the angle between heading and target around the lift axis, limited to 40
        // degrees up and 65 down.
        float wantedPitch = locked
            ? Mathf.Clamp(Vector3.SignedAngle(look.Heading,
                Vector3.ProjectOnPlane(wanted, liftAxis), liftAxis), MaxUp, MaxDown)
            : 0f;
        look.Elevation = Mathf.MoveTowards(look.Elevation, wantedPitch,
            (locked ? PitchDegrees : RestPitchDegrees) * dt);
        // Recoil offsets decay back to rest.
        float decay = Mathf.Exp(-motion.RecoilReturn * dt);
        look.Recoil *= decay;
        look.BarrelSlide *= decay;
        look.Tip *= decay;
        Quaternion aimed = Quaternion.AngleAxis(look.Elevation, liftAxis);
        look.Holder.rotation = Quaternion.AngleAxis(-look.Tip, liftAxis)
                               * aimed * spin * look.HolderRest;
        look.Head.localPosition = look.HeadRest + look.HeadBack * look.Recoil;
        if (look.Barrel != null && !Gone(look.Barrel))
        {
            look.SpinSpeed = Mathf.MoveTowards(look.SpinSpeed, 0f,
                motion.BarrelSpin / motion.SpinDownSeconds * dt);
            // Spin wraps at 360 so the angle stays bounded over long sessions.
            look.Spin = (look.Spin + look.SpinSpeed * dt) % TurnDegrees;
            look.Barrel.localPosition = look.BarrelRest + look.BarrelBack * look.BarrelSlide;
            look.Barrel.localRotation = Quaternion.AngleAxis(look.Spin, look.BarrelAxis)
                                        * look.BarrelRestRotation;
        }
        // The native muzzle sits on the model's barrel tip and fires along
        // the target line once the barrel is within the lock cone.
        look.NativeMuzzle.position = look.ModelMuzzle.position;
        Vector3 forward = aimed * look.Heading;
        // Shots go straight at the target only within 8 degrees of the barrel; outside that they
        // leave along the barrel as drawn.
        Vector3 fireDir = locked && Vector3.Angle(forward, wanted) <= LockDegrees
            ? wanted : forward;
        look.NativeMuzzle.rotation = Quaternion.LookRotation(fireDir, look.Up);
        if (!Gone(look.ShellEject))
            look.ShellEject!.position = look.Holder.position + liftAxis * (0.08f * look.RootFrame.lossyScale.x);
    }

    private static bool TryAim(Look look, out Vector3 wanted)
    {
        wanted = default;
        if (Session.IsHost)
        {
            var point = AimPoint(look);
            if (point == null) return false;
            // On the host the wanted direction runs from the model's barrel tip to the aim point,
            // so it accounts for the muzzle's offset.
            wanted = point.Value - look.ModelMuzzle.position;
            return Vec.SqrLength(wanted) > 0.0001f;
        }
        var sync = look.Sync;
        if (sync == null) return false;
        var data = sync.LastSyncData;
        // A client uses the last synced target direction, and has no target when none was synced.
        if (!data.hasTarget || Vec.SqrLength(data.targetDir) < 0.0001f) return false;
        wanted = data.targetDir;
        return true;
    }

    private static bool Gone(Transform? t) => t == null || t.WasCollected;

    /// <summary>
    /// The look of the sentry with this thrower's and throw's identity.
    /// </summary>
    private static Look? LookOf(ulong thrower, uint throwId)
    {
        // Matches on the combined identity, so only a look whose sentry carries that identity is
        // found.
        ulong id = SentryIdentity.For(thrower, throwId);
        foreach (var look in Looks)
            if (look.Sentry != null && !look.Sentry.WasCollected
                && GearPayload.TryIdentity(look.Sentry, out ulong live) && live == id)
                return look;
        return null;
    }

    /// <summary>
    /// Whether an Ordnance look already owns the sentry for this thrower id.
    /// </summary>
    internal static bool HasLookOf(ulong thrower, uint throwId)
        => LookOf(thrower, throwId) != null;

    /// <summary>
    /// Retires a sentry's look and destroys its model, handing back the
    /// heading and elevation it was drawn at.
    /// </summary>
    /// <returns>Whether a look of the old identity existed.</returns>
    internal static bool Retire(ulong thrower, uint throwId,
        out Vector3 facing, out float pitch)
    {
        // With no look the defaults are forward and level.
        facing = Vec.Forward;
        pitch = 0f;
        var look = LookOf(thrower, throwId);
        if (look == null) return false;
        facing = look.Heading;
        pitch = look.Elevation;
        Looks.Remove(look);
        if (look.Root != null && !look.Root.WasCollected)
            Object.Destroy(look.Root);
        return true;
    }

    /// <summary>
    /// Pending and live entries are forgotten without destroying any spawned model.
    /// </summary>
    internal static void Clear()
    {
        Waiting.Clear();
        Looks.Clear();
    }

    private sealed class Pending
    {
        internal SentryGunInstance Sentry = null!;
        internal float Since;
        internal float NextPoll;
        /// <summary>
        /// Mounts already spent on this sentry; a rebuild carries the count
        /// forward.
        /// </summary>
        internal int Attempt;
    }

    private sealed class Look
    {
        internal SentryGunInstance Sentry = null!;
        internal string Prefab = "";
        internal Transform Yaw = null!;
        internal Transform Turn = null!;
        internal Transform Holder = null!;
        internal Transform Head = null!;
        internal Transform? Barrel;
        internal Transform? ShellEject;
        internal GameObject Root = null!;
        internal Transform RootFrame = null!;
        internal TurretMotionSpec Motion = null!;
        internal TurretLookShow Show;
        internal SentryGunInstance_Firing_Bullets Firing = null!;
        internal Transform ModelMuzzle = null!;
        internal Transform NativeMuzzle = null!;
        internal SentryGunInstance_Detection? Detection;
        internal SentryGunInstance_Sync? Sync;
        internal Vector3 Up, Facing, YawForward, HolderOffset, HeadBack, HeadRest, BarrelBack, BarrelAxis, BarrelRest;
        internal Quaternion TurnRest, HolderRest, BarrelRestRotation;
        internal Vector3 Heading;
        internal float Elevation, ScanWeight, ScanClock, Recoil, BarrelSlide, Tip, Spin, SpinSpeed;
        internal nint TargetPointer;
        internal Transform? Body;
        /// <summary>
        /// Until when the sentry's gun meshes are hidden again at each rescan,
        /// for meshes that arrive late.
        /// </summary>
        internal float RescanUntil;
        /// <summary>
        /// When the next rescan runs.
        /// </summary>
        internal float NextRescan;
        /// <summary>
        /// Mounts already spent on this sentry, carried into a rebuild.
        /// </summary>
        internal int Mount;
    }

    private sealed class Rig
    {
        internal Animator Animator = null!;
        internal Transform Yaw = null!;
        /// <summary>
        /// The rig's pitch part; a look mounts only once gun meshes sit under it.
        /// </summary>
        internal Transform Pitch = null!;
        internal Transform Muzzle = null!;
        internal SentryGunInstance_Firing_Bullets Firing = null!;
    }
}
