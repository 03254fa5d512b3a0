using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using ForgeCore;

namespace ForgeOrdnance.Arsenal;

/// <summary>The ballistic layer: the grenade launcher's rounds, cast here in full. The host
/// authorises and simulates each round; other peers show a prediction until the host answers.</summary>
internal static class Grenades
{
    // ---- The launch -------------------------------------------------------------------------

    private const float Gravity = 9.81f;
    /// A round the host's arithmetic never settles on is removed at this age; a remembered
    /// burst is kept this long plus two seconds.
    private const float Lifetime = 6f;
    /// How far ahead of the eye the round leaves when no muzzle point is usable.
    private const float Spawn = 0.7f;
    /// A muzzle point farther than this from the camera is not used as the launch point.
    private const float MuzzleReach = 2f;
    /// The round's radius against enemies when its path is swept.
    private const float RoundRadius = 0.15f;
    private const float PredictionWindow = 1.5f;
    /// <summary>
    /// Pre-incremented before use, so the first shot carries 1. Sequence 0 is never sent, and
    /// OnBurst treats 0 as invalid.
    /// </summary>
    private static uint _nextShot;

    /// Marks the local launcher shot so the game's own bullet is withheld.
    internal static void BeforeFire(Gear.BulletWeapon weapon)
    {
        if (HeavyWeapons.ActiveLauncher == null
            || weapon.Owner == null || weapon.Owner != ForgeCore.Players.Local
            || weapon.ItemDataBlock?.inventorySlot != Player.InventorySlot.GearSpecial) return;

        // Read and cleared in AfterFire. While it is set, WithheldBullet skips the game's bullet
        // hit call for this shot.
        WithheldBullet.Launcher = true;
    }

    /// After the fire call: the withheld bullet becomes a launcher round.
    internal static void AfterFire(Gear.BulletWeapon weapon)
    {
        if (!WithheldBullet.Launcher) return;

        WithheldBullet.Launcher = false;
        var spec = HeavyWeapons.ActiveLauncher;
        var owner = weapon.Owner;
        if (spec == null || owner == null) return;

        var eye = owner.FPSCamera.transform;
        Vector3 origin = LaunchPoint(weapon, eye);
        Vector3 forward = eye.forward;

        var shot = new GrenadeShot
        {
            Shooter = SNetwork.SNet.LocalPlayer.Lookup,
            Loan = HeavyWeapons.ActiveLauncherIdentity,
            Sequence = ++_nextShot,
            OX = origin.x, OY = origin.y, OZ = origin.z,
            VX = forward.x, VY = forward.y, VZ = forward.z,
        };

        // On the host there is no round trip. The shot goes through the same authorisation and
        // cadence as a peer's, keyed by the host's own id.
        if (ForgeCore.Session.IsHost)
        {
            OnShot(SNetwork.SNet.LocalPlayer.Lookup, shot);
            return;
        }

        var predicted = shot;
        var grenade = spec.Spec.Grenade;
        float speed = grenade.Speed;
        predicted.VX *= speed;
        predicted.VY = predicted.VY * speed + PredictionWindow;
        predicted.VZ *= speed;
        predicted.TrueEdge = grenade.TrueDamage ? grenade.EdgeShare : -1f;
        if (!ArsenalNetwork.Shot.ToHost(shot))
        {
            Plugin.Logger.ErrorOnce("arsenal-launcher-not-sent",
                "a launcher shot was not sent: there is no host, or the host's Forge Ordnance does not match this one (yet); no round is shown.");
            return;
        }

        // The round is presented as fired so the trigger does not wait on a host. The host's
        // copy of the shot decides the burst.
        Launch(predicted, Time.time + PredictionWindow);
    }

    /// Where the shell is loosed: the shown muzzle, where the weapon has one within reach,
    /// else `Spawn` ahead of the eye.
    private static Vector3 LaunchPoint(Gear.BulletWeapon weapon, Transform eye)
    {
        var muzzle = weapon.MuzzleAlign;
        Vector3 eyePosition = eye.position;
        if (muzzle != null && !muzzle.WasCollected)
        {
            Vector3 shown = ForgeCore.Combat.ShownMuzzle(weapon, eyePosition);
            // Summing the three components makes one IsFinite test catch a NaN or infinity in any
            // of them.
            if (float.IsFinite(shown.x + shown.y + shown.z)
                && Vec.SqrLength(shown - eyePosition) <= MuzzleReach * MuzzleReach)
                return shown;
        }

        return eyePosition + eye.forward * Spawn;
    }

    /// One fired round: authorised by the host, or the host's copy taken by a peer.
    internal static void OnShot(ulong sender, GrenadeShot shot)
    {
        float now = Time.time;
        if (ForgeCore.Session.IsHost)
        {
            if (!HeavyWeapons.AuthorizeGrenade(sender, ref shot, out float wait, out string rejection))
            {
                Plugin.Logger.ErrorOnce("arsenal-launcher-refused",
                    $"a launcher shot was refused: {rejection}.");
                return;
            }

            if (wait > 0f)
            {
                // A wait longer than the 1.5 s prediction means the shooter's predicted round is
                // removed before the host's copy exists.
                if (wait > PredictionWindow)
                    Plugin.Logger.ErrorOnce("arsenal-launcher-host-queued",
                        $"a launcher shot waits on the host's cadence longer than the shooter's {PredictionWindow} s prediction (shots arrived bunched); the shooter sees that round late.");

                // The shot is held with the time it becomes valid. Tick launches it once that time
                // passes, and only while this peer is still the host.
                Pending.Add((shot, now + wait));
                return;
            }

            LaunchHost(shot);
            return;
        }

        if (!FromHost(sender)) return;

        // A predicted round that aged out is answered late here. The log works out the delay from
        // the time it was removed plus the 1.5 s window, since removal happens that long after the
        // shot.
        if (Unanswered.Remove((shot.Shooter, shot.Loan, shot.Sequence), out float asked))
            Plugin.Logger.ErrorOnce("arsenal-launcher-host-late",
                $"the host answered launcher shot {shot.Sequence} {(now - asked + PredictionWindow):0.0} s after it was fired, after its predicted round was removed; the host's round flies from the muzzle now.");
        // The host's copy of a round the asker already fired replaces the prediction —
        // and a round whose burst is already settled is not launched a second time.
        RemoveFlight(shot.Shooter, shot.Loan, shot.Sequence);
        if (Settled.ContainsKey((shot.Shooter, shot.Loan, shot.Sequence))) return;
        Launch(shot);
    }

    /// The launcher's host-authored messages are accepted only from the host.
    private static bool FromHost(ulong sender)
    {
        if (OrdnanceNetwork.Channel.FromHost(sender)) return true;
        Plugin.Logger.ErrorOnce("arsenal-launcher-not-from-host",
            $"a launcher message only the host sends came from player {sender}, who is not the host here (or this peer is the host); it is ignored.");
        return false;
    }

    /// The host's decision, once: present it, and tell the peers.
    private static void LaunchHost(GrenadeShot shot)
    {
        ArsenalNetwork.Shot.Broadcast(shot);
        Launch(shot);
    }

    private static readonly List<Flight> Flights = new();
    /// Admitted shots still waiting on the host's cadence.
    private static readonly List<(GrenadeShot Shot, float Time)> Pending = new();

    /// Rounds whose burst is settled, kept until the stored time so a late copy of the same
    /// round is not launched again.
    private static readonly System.Collections.Generic.Dictionary<(ulong Shooter, System.Guid Loan, uint Sequence), float> Settled = new();
    private static readonly List<(ulong Shooter, System.Guid Loan, uint Sequence)> Expired = new();
    /// Predicted rounds removed before the host answered, with the time they were removed.
    private static readonly System.Collections.Generic.Dictionary<(ulong Shooter, System.Guid Loan, uint Sequence), float> Unanswered = new();
    /// Scenery and enemy spaces, swept separately; the nearer hit wins.
    private static readonly SweepQuery WorldSweep = new(4);
    private static readonly SweepQuery EnemySweep = new(8);

    /// One round in flight. Every peer advances it; only the host sweeps it and bursts it.
    private sealed class Flight
    {
        internal ForgeVisual.Trail Trail;
        internal ulong Shooter;
        internal System.Guid Loan;
        internal uint Sequence;
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal float Damage;
        internal float Radius;
        internal float Ends;
        internal float PredictedUntil;
        internal GameObject Look;
        internal float TrueEdge = -1f;
        internal Enemies.EnemyAgent Struck;
    }

    /// One round, presented: the look, the flash and sound of it, and — on the host — the
    /// first check that decides whether it bursts where it was fired.
    private static void Launch(GrenadeShot s, float predictedUntil = 0f)
    {
        var flight = new Flight
        {
            Shooter = s.Shooter, Loan = s.Loan, Sequence = s.Sequence,
            Position = new Vector3(s.OX, s.OY, s.OZ),
            Velocity = new Vector3(s.VX, s.VY, s.VZ),
            Damage = s.Damage, Radius = s.Radius, TrueEdge = s.TrueEdge,
            Ends = Time.time + Lifetime,
            PredictedUntil = predictedUntil,
        };
        // A round with any non-finite coordinate or velocity is dropped before it is added, so
        // Tick never steps NaN positions.
        if (!float.IsFinite(flight.Position.x + flight.Position.y + flight.Position.z
            + flight.Velocity.x + flight.Velocity.y + flight.Velocity.z)) return;
        var ahead = (flight.Velocity - Vec.Up * PredictionWindow).normalized;
        Flights.Add(flight);
        // A flash plays for remote shooters, on the host, and for a local prediction. A non-host
        // shooter's own round returning from the host gets no second muzzle effect.
        try { ShowLaunch(flight, ahead, flash: s.Shooter != SNetwork.SNet.LocalPlayer.Lookup
            || ForgeCore.Session.IsHost || predictedUntil > 0f); }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce("arsenal-launcher-look-failed", $"a launcher shot's look failed: {e}"); }

        // Only the host sweeps and bursts. Peers just advance the look until the host's burst or a
        // timeout removes it.
        if (!ForgeCore.Session.IsHost) return;

        // A round that starts inside an enemy, or right against a wall, bursts at once; a wall
        // burst lands where it struck, a touch off the face.
        var struck = ForgeCore.Enemies.Near(flight.Position, RoundRadius);
        // Of the enemies overlapping the launch point, only the first returned becomes the one
        // struck.
        if (struck.Length > 0) flight.Struck = struck[0];
        bool hit = struck.Length > 0;
        var at = flight.Position;
        if (!hit && Sweep(flight.Position, ahead, Spawn, out var rayHit, out flight.Struck))
        {
            hit = true;
            // The burst point is moved 0.1 m along the surface normal, so the blast sits just in
            // front of the face instead of in the geometry.
            at = rayHit.point + rayHit.normal * 0.1f;
        }

        if (!hit) return;

        // The flight is taken out before Burst, so Tick never advances a round that has already
        // burst.
        Flights.Remove(flight);
        Burst(flight, at);
    }

    /// The shell's look in the air and, when asked, its flash and sound at the muzzle.
    private static void ShowLaunch(Flight flight, Vector3 forward, bool flash)
    {
        // TrueEdge is -1 for an ordinary grenade and 0 or more for a true-damage round. The same
        // test picks rocket art, effects, trail and burst throughout.
        var ordnance = flight.TrueEdge >= 0f ? ArsenalArt.Rocket : ArsenalArt.Grenade;
        if (ordnance != null)
            flight.Look = ordnance.Spawn(flight.Position, Quaternion.LookRotation(flight.Velocity) * ArsenalArt.FrontToForward);

        if (!flash) return;
        if (flight.TrueEdge >= 0f)
        {
            ArsenalFxSlots.Play(ArsenalFxSlots.RocketMuzzle, flight.Position, forward);
            ArsenalFxSlots.Play(ArsenalFxSlots.RocketBackblast, flight.Position - forward * HeavyWeapons.HeldLength(flight.Shooter), -forward);
            ArsenalAudio.PlayAt("weapon.recoilless_fire", flight.Position, 0f);
            ArsenalAudio.PlayAt("weapon.recoilless_backblast", flight.Position, 0f);
        }
        else
        {
            ArsenalFxSlots.Play(ArsenalFxSlots.GrenadeMuzzle, flight.Position, forward);
            ArsenalAudio.PlayAt("weapon.grenade_fire", flight.Position, 0f);
        }
    }

    /// Advancing every round: queued shots released, remembered answers expired, gravity on
    /// the velocity, the path swept on the host, the look trailed.
    internal static void Tick(float now)
    {
        // The index advances only when nothing is removed, because RemoveAt shifts the next entry
        // into slot p.
        for (int p = 0; p < Pending.Count;)
        {
            var (shot, validAt) = Pending[p];
            if (now < validAt) p++;
            else
            {
                Pending.RemoveAt(p);
                if (ForgeCore.Session.IsHost)
                    LaunchHost(shot);
            }
        }

        // Expired keys are gathered first and removed afterwards, because a Dictionary cannot be
        // changed while it is enumerated. The same list is reused for both dictionaries.
        Expired.Clear();
        foreach (var entry in Settled)
            if (now >= entry.Value) Expired.Add(entry.Key);
        foreach (var key in Expired)
            Settled.Remove(key);

        if (Unanswered.Count > 0)
        {
            Expired.Clear();
            foreach (var entry in Unanswered)
                if (now - entry.Value >= Lifetime) Expired.Add(entry.Key);
            foreach (var key in Expired)
            {
                Unanswered.Remove(key);
                Plugin.Logger.ErrorOnce("arsenal-launcher-host-silent", $"the host never answered launcher shot {key.Sequence}; its predicted round was removed.");
            }
        }

        if (Flights.Count == 0) return;

        float dt = Time.deltaTime;
        // The loop walks backwards so RemoveAt on the current index leaves the rounds not yet
        // visited in place.
        for (int i = Flights.Count - 1; i >= 0; i--)
        {
            var f = Flights[i];
            try
            {
                // A prediction past its window is removed and awaits the host's answer.
                if (!ForgeCore.Session.IsHost && f.PredictedUntil > 0f && now >= f.PredictedUntil)
                {
                    Flights.RemoveAt(i);
                    Retire(f);
                    // The removal time is kept so a later host answer can be reported as late, or
                    // the shot as silent after 6 s.
                    Unanswered[(f.Shooter, f.Loan, f.Sequence)] = now;
                    continue;
                }
                // A peer drops a round the host never settled after its lifetime plus two seconds.
                if (!ForgeCore.Session.IsHost && now >= f.Ends + 2f)
                {
                    Flights.RemoveAt(i);
                    Retire(f);
                    Plugin.Logger.ErrorOnce($"Grenade settlement timed out for {f.Shooter}/{f.Sequence}; projectile removed without a predicted explosion.");
                    continue;
                }

                // The position moves with the velocity from before this frame's gravity. Example:
                // 0.02 s at 20 m/s moves 0.4 m, then gravity takes 0.196 m/s off the vertical
                // speed.
                var flat = f.Position + f.Velocity * dt;
                f.Velocity += Vec.Down * (Gravity * dt);
                var step = flat - f.Position;

                // Only the host ends a round at its age limit and gives it a burst. Peers rely on
                // the host's burst or the 2 s grace.
                bool expired = ForgeCore.Session.IsHost && now >= f.Ends;
                var at = flat;
                // The sweep covers exactly this frame's step from the old position, so a fast
                // round cannot pass through a thin wall between frames.
                if (ForgeCore.Session.IsHost && !expired
                    && Sweep(f.Position, step.normalized, Vec.Length(step), out var hit, out f.Struck))
                {
                    expired = true;
                    at = hit.point + hit.normal * 0.1f;
                }

                f.Position = at;

                if (expired)
                {
                    Flights.RemoveAt(i);
                    Burst(f, at);
                    continue;
                }
                try
                {
                    f.Trail ??= ShellTrails.Rent(at, f.TrueEdge >= 0f);
                    f.Trail?.Move(at);
                    if (f.Look != null && !f.Look.WasCollected)
                    {
                        var t = f.Look.transform;
                        t.position = at;
                        // LookRotation needs a nonzero direction. 0.01 squared is a speed of 0.1
                        // m/s, and below that the last rotation is kept.
                        if (Vec.SqrLength(f.Velocity) > 0.01f)
                            t.rotation = Quaternion.LookRotation(f.Velocity) * ArsenalArt.FrontToForward;
                    }
                }
                catch (System.Exception e) { Plugin.Logger.ErrorOnce("arsenal-launcher-round-look-failed", $"a launcher round's look failed: {e}"); }
            }
            catch (System.Exception e)
            {
                // Remove by reference, not by index, because the failure may come after the round
                // was already taken out at i.
                Flights.Remove(f);
                Retire(f);
                Plugin.Logger.ErrorOnce($"A grenade failed: {e}");
            }
        }
    }

    /// The round is gone: the trail ended, the look gone with it.
    private static void Retire(Flight f)
    {
        f.Trail?.End();
        f.Trail = null;
        if (f.Look != null && !f.Look.WasCollected)
            Object.Destroy(f.Look);
    }

    /// Whether anything stands in the way of a round about to cover `distance`.
    internal static bool Blocked(Vector3 from, Vector3 direction, float distance)
    {
        return Sweep(from, direction, distance, out _, out _);
    }

    private static bool Sweep(Vector3 from, Vector3 direction, float distance,
        out RaycastHit hit, out Enemies.EnemyAgent struck)
    {
        struck = null;
        // Scenery is swept as a thin ray that ignores triggers. Enemies are swept with the round's
        // 0.15 m radius and include trigger colliders.
        bool world = WorldSweep.Cast(from, 0f, direction, distance,
            LayerManager.MASK_WORLD, QueryTriggerInteraction.Ignore) > 0;
        bool enemyHit = EnemySweep.Cast(from, RoundRadius, direction, distance,
            LayerManager.MASK_ENEMY_DAMAGABLE, QueryTriggerInteraction.Collide) > 0;
        // When both sweeps hit, the enemy counts only if it is strictly nearer. A tie goes to the
        // world hit.
        bool enemyNearer = enemyHit && (!world || EnemySweep[0].distance < WorldSweep[0].distance);
        hit = enemyNearer ? EnemySweep[0] : (world ? WorldSweep[0] : default);
        if (enemyNearer) struck = hit.collider.GetComponentInParent<Enemies.EnemyAgent>();
        // The return is true when either sweep hit, even if the enemy hit lost to a nearer wall.
        return world || enemyHit;
    }

    /// The damage and the marker, present here and announced: the same burst on every peer.
    private static void Burst(Flight f, Vector3 at)
    {
        try
        {
            if (f.TrueEdge >= 0f)
                ForgeCore.Combat.AreaDamage(at, f.Radius, f.Damage, f.TrueEdge, 600f, BlastLine.World, null, f.Struck);
            else
                ForgeCore.Combat.Explode(at, f.Radius, f.Damage, 600f);
        }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce("arsenal-launcher-blast-failed", $"a launcher round's blast failed: {e}"); }

        // Settled is filled before the burst is broadcast, so a copy of the same shot that the
        // host handles afterwards meets the key and is not launched again. Each entry lives 8 s: 6
        // s Lifetime plus 2.
        Settled[(f.Shooter, f.Loan, f.Sequence)] = Time.time + Lifetime + 2f;
        try
        {
            ArsenalNetwork.Burst.Broadcast(new GrenadeBurst
                { Shooter = f.Shooter, Loan = f.Loan, Sequence = f.Sequence, X = at.x, Y = at.y, Z = at.z,
                    Rocket = (byte)(f.TrueEdge >= 0f ? 1 : 0) });
        }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce("arsenal-launcher-burst-message-failed", $"a launcher round's burst message failed: {e}"); }
        try
        {
            f.Trail?.Move(at);
            Retire(f);
            ShowBurst(at, f.TrueEdge >= 0f);
        }
        catch (System.Exception e) { Plugin.Logger.ErrorOnce("arsenal-launcher-burst-look-failed", $"a launcher round's burst look failed: {e}"); }
    }

    /// The host's burst, told to a peer — once per round, however often the message is heard.
    internal static void OnBurst(ulong sender, GrenadeBurst burst)
    {
        // Zero shooter, empty loan, zero sequence, a Rocket byte above 1 or a non-finite point all
        // drop the message before it can touch Settled or Flights.
        if (!FromHost(sender) || burst.Shooter == 0 || burst.Loan == System.Guid.Empty || burst.Sequence == 0 || burst.Rocket > 1
            || !float.IsFinite(burst.X) || !float.IsFinite(burst.Y) || !float.IsFinite(burst.Z))
            return;
        var key = (burst.Shooter, burst.Loan, burst.Sequence);
        // TryAdd fails on a key already present, so a repeated burst message, or a burst this peer
        // already showed, is dropped without a second effect.
        if (!Settled.TryAdd(key, Time.time + Lifetime + 2f)) return;

        RemoveFlight(burst.Shooter, burst.Loan, burst.Sequence);
        ShowBurst(new Vector3(burst.X, burst.Y, burst.Z), burst.Rocket == 1);
    }

    /// Take a round out of the air, wherever it is.
    private static void RemoveFlight(ulong shooter, System.Guid loan, uint sequence)
    {
        for (int i = Flights.Count - 1; i >= 0; i--)
        {
            var f = Flights[i];
            if (f.Shooter != shooter || f.Loan != loan || f.Sequence != sequence) continue;

            Retire(f);
            Flights.RemoveAt(i);
        }
    }

    internal static void ShowBurst(Vector3 at, bool rocket = false)
    {
        string cue = rocket ? "weapon.recoilless_burst" : "weapon.grenade_burst";

        if (rocket)
            ArsenalFxSlots.Play(ArsenalFxSlots.RocketBlast, at, Vec.Up);
        else
            ForgeVisual.HeavyBlast.Play(at);
        ArsenalAudio.PlayAt(cue, at);
    }

    internal static void Clear()
    {
        foreach (var f in Flights) Retire(f);
        Flights.Clear();
        if (Pending.Count > 0)
            Plugin.Logger.ErrorOnce("arsenal-launcher-pending-dropped", "admitted launcher shots still waiting on the host's cadence were dropped with the level or checkpoint they belonged to.");
        Pending.Clear();
        Unanswered.Clear();
        Settled.Clear();
        Expired.Clear();
        // A shot cut off mid-fire by a level change would otherwise leave the flag set and skip
        // the next bullet hit.
        WithheldBullet.Launcher = false;
    }
}

/// The launcher's reload cue, played when a reload of the held launcher starts.
internal static class LauncherReload
{
    internal static void Subscribe()
    {
        ForgeCore.GameHooks.ReloadTriggered.Around(
            item => item.IsReloading,
            (item, wasReloading, ran) => Postfix(item, ran, wasReloading));
    }

    private static void Postfix(Gear.ItemEquippable __instance, bool __runOriginal, bool __state)
    {
        // __state is whether the item was reloading before the call — so the cue plays on the
        // press that started a reload, not on one already under way.
        var back = Player.PlayerBackpackManager.LocalBackpack;
        // __state is whether the item was already reloading before the call. The cue plays only on
        // the false-to-true change, and only when the held special-slot item is this instance.
        if (__runOriginal && !__state && __instance.IsReloading
            && __instance.Owner != null && __instance.Owner == ForgeCore.Players.Local
            && __instance.ItemDataBlock?.inventorySlot == Player.InventorySlot.GearSpecial
            && HeavyWeapons.ActiveLauncher != null && back != null
            && back.TryGetBackpackItem(Player.InventorySlot.GearSpecial, out var held)
            && held?.Instance == __instance)
        {
            ArsenalAudio.PlayAttached("weapon.grenade_reload",
                __instance.gameObject, (int)__instance.Owner.DimensionIndex, true);
        }
    }
}

/// The fire hooks a launcher shot and the heavy weapons' muzzle effects go through.
internal static class LauncherFire
{
    internal static void Subscribe()
    {
        // The third hook clears the withheld flag on the path where the fire call did not complete
        // normally, so a stale flag cannot swallow the next ordinary bullet.
        ForgeCore.GameHooks.Fire.BulletWeapon.Around(
            (Gear.BulletWeapon weapon) =>
            {
                try { Grenades.BeforeFire(weapon); }
                catch (System.Exception e) { Plugin.Logger.ErrorOnce($"Grenade launcher fire hook failed: {e}"); }
                return true;
            },
            (weapon, _, _) =>
            {
                try { Grenades.AfterFire(weapon); HeavyFx.AfterFire(weapon); }
                catch (System.Exception e) { Plugin.Logger.ErrorOnce($"Grenade launcher fire hook failed: {e}"); }
            },
            (_, _, _) => WithheldBullet.Launcher = false);

        // Remote shots announce themselves through the synced weapon's fire.
        ForgeCore.GameHooks.Fire.BulletWeaponSynced.After((weapon, _) =>
        {
            try { HeavyFx.AfterSyncedFire(weapon); }
            catch (System.Exception e) { Plugin.Logger.ErrorOnce($"Heavy weapon remote effect failed: {e}"); }
        });
    }
}

/// A carried round draws no bullet: while either flag is set, the game's bullet hit call is
/// skipped.
internal static class WithheldBullet
{
    internal static bool Launcher;
    internal static bool Homing;

    internal static void Subscribe()
    {
        ForgeCore.GameHooks.BulletHit.Before(call =>
        {
            // Either flag withholds the game's hit. Launcher is set only between BeforeFire and
            // AfterFire of the local special-slot shot.
            if (Launcher || Homing)
                call.Skip();
        });
    }
}

/// The heavy weapons' muzzle flashes, for the local shooter and for remote shots.
internal static class HeavyFx
{
    internal static void AfterFire(Gear.BulletWeapon weapon)
    {
        // Launcher and homing rounds show their own launch effects.
        if (HeavyWeapons.ActiveLauncher != null || HeavyWeapons.ActiveHoming != null)
            return;

        string model = HeavyWeapons.ActiveModel;
        var owner = weapon.Owner;
        if (model == null || owner == null || owner != ForgeCore.Players.Local
            || weapon.ItemDataBlock?.inventorySlot != Player.InventorySlot.GearSpecial) return;

        var eye = owner.FPSCamera.transform;
        Vector3 origin = eye.position;
        Vector3 forward = eye.forward;
        // Where the barrel is, not where the eyes are.
        Vector3 bore = weapon.MuzzleAlign != null
            ? ForgeCore.Combat.ShownMuzzle(weapon, origin)
            : origin + forward * 0.8f;
        Draw(model, bore, forward);
    }

    internal static void AfterSyncedFire(Gear.ItemEquippable weapon)
    {
        if (weapon.MuzzleAlign == null || !HeavyWeapons.TryWornModel(weapon.Pointer, out string model))
            return;
        Draw(model, weapon.MuzzleAlign.position, weapon.MuzzleAlign.forward);
    }

    private static void Draw(string model, Vector3 bore, Vector3 forward)
    {
        var muzzle = HeavyModels.MuzzleOf(model);
        // A model without a muzzle kind draws nothing. Amr gets its own effect, and every other
        // kind uses the machine-gun flash.
        if (muzzle == HeavyMuzzle.None) return;
        ArsenalFxSlots.Play(muzzle == HeavyMuzzle.Amr ? ArsenalFxSlots.AmrMuzzle : ArsenalFxSlots.MgMuzzle, bore, forward);
    }

}
