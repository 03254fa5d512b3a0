// Stand-in for ForgeCore (support library), world side: what a mod changes about the local player — hits and
// infection, movement stats, noise, input and the eye camera — through the stand-in game's questions.
using System;
using System.Collections.Generic;
using Player;
using StandIn;
using UnityEngine;
using Agent = global::Agents.Agent;

namespace ForgeCore
{
    /// <summary>Hits and infection reaching players, with one redirect per mod id; nothing infects here, so no gate is kept.</summary>
    public static class PlayerHits
    {
        static readonly Dictionary<string, Func<Dam_PlayerDamageBase, float, Agent, float>> Redirects = new(StringComparer.Ordinal);

        static PlayerHits()
        {
            World.PlayerHit.Asked += asked =>
            {
                foreach (var redirect in new List<Func<Dam_PlayerDamageBase, float, Agent, float>>(Redirects.Values))
                    asked.Value = redirect(asked.About.Item1, asked.Value, asked.About.Item2);
            };
        }

        /// <summary>Every hit on a player passes through `redirect` (receiver, damage, source) and takes what it returns.</summary>
        public static void Redirect(string id, Func<Dam_PlayerDamageBase, float, Agent, float> redirect) => Redirects[id] = redirect;

        /// <summary>Infection reaches a player only while every gate allows it.</summary>
        public static void GateInfection(string id, Func<Dam_PlayerDamageBase, pInfection, bool> allow) { }
    }

    /// <summary>The local player's movement numbers, changed by the mods' rules.</summary>
    public static class PlayerStats
    {
        /// <summary>The walk velocity passes through `walk` (owner, velocity) each frame.</summary>
        public static void Walk(Func<PlayerAgent, Vector3, Vector3> walk)
            => World.WalkVelocity.Asked += asked => asked.Value = walk(asked.About, asked.Value);

        /// <summary>While `unslowed` says so, carrying a heavy item does not slow the walk.</summary>
        public static void CarryUnslowed(Func<bool> unslowed)
            => World.CarrySlowdown.Asked += asked => { if (asked.Value && unslowed()) asked.Value = false; };

        /// <summary>The jump's take-off speed is multiplied by what `jump` returns for the owner.</summary>
        public static void Jump(Func<PlayerAgent, float> jump)
            => World.JumpSpeed.Asked += asked => asked.Value *= jump(asked.About);

        /// <summary>While `noStamina` says so for the owner, running drains no stamina.</summary>
        public static void NoStamina(Func<PlayerAgent, bool> noStamina)
            => World.StaminaDrain.Asked += asked => { if (asked.Value && noStamina(asked.About)) asked.Value = false; };

        /// <summary>While `noFlinch` says so, a hit does not flinch the view.</summary>
        public static void NoFlinch(Func<bool> noFlinch)
            => World.Flinch.Asked += asked => { if (asked.Value && noFlinch()) asked.Value = false; };
    }

    public static class PlayerNoise
    {
        internal static readonly List<PlayerNoiseLease> Live = new();

        static PlayerNoise()
        {
            World.PlayerNoise.Asked += asked =>
            {
                foreach (var lease in Live)
                    if (lease.Agent == asked.About) asked.Value *= lease.Factor;
            };
        }

        /// <summary>The noise the player's moves make is multiplied by `factor` while the lease is held.</summary>
        public static PlayerNoiseLease Scale(PlayerAgent agent, float factor, string owner)
        {
            var lease = new PlayerNoiseLease(agent, factor, owner);
            Live.Add(lease);
            return lease;
        }
    }

    public sealed class PlayerNoiseLease : IDisposable
    {
        internal PlayerNoiseLease(PlayerAgent agent, float factor, string owner) { Agent = agent; Factor = factor; Owner = owner; }
        internal PlayerAgent Agent { get; }
        internal float Factor { get; }
        internal string Owner { get; }
        public void Dispose() => PlayerNoise.Live.Remove(this);
    }

    /// <summary>
    /// A hold on the game's own input: blocked actions read as released (axes as 0) to the game, and a steer replaces
    /// the walk axes. The static readers see the raw input, blocked or not.
    /// </summary>
    public sealed class InputLease : IDisposable
    {
        static readonly List<InputLease> Held = new();
        readonly HashSet<InputAction> _blocked = new();
        Vector2? _steer;

        InputLease(string owner) => Owner = owner;

        internal string Owner { get; }
        public bool IsHeld => Held.Contains(this);

        public static InputLease Take(string owner)
        {
            var lease = new InputLease(owner);
            Held.Add(lease);
            return lease;
        }

        /// <summary>The actions read as released by the game while this lease is held (added to any blocked before).</summary>
        public void Block(params InputAction[] actions)
        {
            foreach (var action in actions) _blocked.Add(action);
            Apply();
        }

        /// <summary>The game reads the walk axes as (x, y) while this lease is held.</summary>
        public void Steer(float x, float y)
        {
            _steer = new Vector2(x, y);
            Apply();
        }

        public void Dispose()
        {
            if (Held.Remove(this)) Apply();
        }

        /// <summary>The raw axis, as the player moves it.</summary>
        public static float Axis(InputAction action) => InputMapper.GetAxisRaw(action);

        /// <summary>The raw button press this frame, as the player pressed it.</summary>
        public static bool Down(InputAction action) => InputMapper.GetButtonDownRaw(action);

        /// <summary>Tells the game's input what the held leases block and steer (the latest steer wins).</summary>
        static void Apply()
        {
            InputMapper.Blocked.Clear();
            InputMapper.Steer = null;
            foreach (var lease in Held)
            {
                foreach (var action in lease._blocked) InputMapper.Blocked.Add(action);
                if (lease._steer is { } steer) InputMapper.Steer = steer;
            }
        }
    }

    /// <summary>
    /// A hold on the local player's eye camera: lift it above where the game puts it, or put it at a pose, and change its
    /// near clip. The game places the camera every frame; the held lease is applied again after it. Disposing gives the
    /// camera back to the game with its own near clip.
    /// </summary>
    public sealed class CameraLease : IDisposable
    {
        static CameraLease? _current;
        readonly FPSCamera _camera;
        readonly float _ownNear;
        float _lift, _applied;
        (Vector3 Position, Quaternion Rotation)? _look;
        (Vector3 Position, Quaternion Rotation) _gamePlace;

        static CameraLease() => World.CameraPlaced += camera => { if (_current != null && _current._camera == camera) _current.Placed(); };

        CameraLease(string owner, FPSCamera camera)
        {
            Owner = owner;
            _camera = camera;
            _ownNear = camera.m_camera != null ? camera.m_camera.nearClipPlane : 0f;
        }

        internal string Owner { get; }
        internal bool Held => ReferenceEquals(_current, this);

        /// <summary>Takes the local player's camera (a lease taken before is let go first).</summary>
        public static CameraLease Take(string owner)
        {
            var camera = Players.Local?.FPSCamera ?? throw new InvalidOperationException("There is no local player camera to take.");
            _current?.Dispose();
            return _current = new CameraLease(owner, camera);
        }

        /// <summary>The camera stands `lift` metres above where the game puts it (0: where the game puts it).</summary>
        public void Lift(float lift)
        {
            if (!Held) return;
            if (_look != null)
            {
                _look = null;
                GamePlace();
            }
            _lift = lift;
            Apply();
        }

        /// <summary>The camera stands at this pose in the world (until the next Lift).</summary>
        public void Look(Vector3 position, Quaternion rotation)
        {
            if (!Held) return;
            if (_look == null) _gamePlace = (_camera.transform.localPosition - Vector3.up * _applied, _camera.transform.localRotation);
            _look = (position, rotation);
            Apply();
        }

        /// <summary>The camera's near clip distance; null gives back the camera's own.</summary>
        public void NearClip(float? near)
        {
            if (!Held || _camera.m_camera == null) return;
            _camera.m_camera.nearClipPlane = near ?? _ownNear;
        }

        public void Dispose()
        {
            if (!Held) return;
            _current = null;
            if (_camera == null || _camera.WasCollected) return;
            if (_look != null) GamePlace();
            else _camera.transform.localPosition -= Vector3.up * _applied;
            _applied = 0f;
            if (_camera.m_camera != null) _camera.m_camera.nearClipPlane = _ownNear;
        }

        /// <summary>Back from a set pose to the game's own place, as it was when the pose was set.</summary>
        void GamePlace()
        {
            _camera.transform.localPosition = _gamePlace.Position;
            _camera.transform.localRotation = _gamePlace.Rotation;
            _applied = 0f;
        }

        /// <summary>The game just put the camera at its own place: nothing of the lease is applied any more.</summary>
        void Placed()
        {
            _applied = 0f;
            if (_look != null) _gamePlace = (_camera.transform.localPosition, _camera.transform.localRotation);
            Apply();
        }

        void Apply()
        {
            if (_camera == null || _camera.WasCollected) return;
            if (_look is { } pose)
            {
                _camera.transform.SetPositionAndRotation(pose.Position, pose.Rotation);
                _applied = 0f;
                return;
            }
            _camera.transform.localPosition += Vector3.up * (_lift - _applied);
            _applied = _lift;
        }
    }
}
