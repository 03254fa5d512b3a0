// Stand-in for ForgeVisual (renderer): players' bodies hidden, driven by a clip, copied onto a suit, or worn in first person; sentry bodies hidden.
using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace ForgeVisual
{
    public sealed class PersonHideOptions
    {
        /// <summary>Renderers left shown.</summary>
        public Func<Renderer, bool>? Keep { get; set; }
    }

    /// <summary>A person's body hidden until released.</summary>
    public sealed class PersonHide
    {
        private readonly string _who;
        private readonly List<Renderer> _hidden;
        private bool _released;

        internal PersonHide(string who, List<Renderer> hidden)
        {
            _who = who;
            _hidden = hidden;
        }

        public void Release()
        {
            if (_released) return;
            _released = true;
            Models.ShowRenderers(_hidden);
            Console.WriteLine($"[fx] {_who} shown again");
        }
    }

    public static class Persons
    {
        /// <summary>Hides a player's body (all but the kept renderers), saying why.</summary>
        public static PersonHide Hide(PlayerAgent agent, string why, PersonHideOptions? options = null)
        {
            if (agent == null) throw new ArgumentNullException(nameof(agent));
            var hidden = new List<Renderer>();
            Models.HideRenderers(agent.transform, options?.Keep, hidden);
            Console.WriteLine($"[fx] {agent.name} hidden ({why})");
            return new PersonHide(agent.name, hidden);
        }
    }

    /// <summary>A proxy rig that plays clips: its root, the model the clips play on, and its bones under the hip.</summary>
    public sealed class BodyClipRig
    {
        internal BodyClipRig(Transform root, GameObject model, Transform hip, string label)
        {
            Root = root;
            Model = model;
            Hip = hip;
            Label = label;
        }

        internal Transform Root { get; }
        internal GameObject Model { get; }
        internal Transform Hip { get; }
        internal string Label { get; }

        /// <summary>A bone of the rig by name (the hip or under it); null when it has none.</summary>
        public Transform? Bone(string name) => Hip.name == name ? Hip : Models.Find(Hip, name);
    }

    public sealed class BodyClipOptions
    {
        /// <summary>Nodes of the body left out of the first-person view.</summary>
        public string[] FirstPersonSkip { get; set; } = Array.Empty<string>();
        public string Label { get; set; } = "";
    }

    /// <summary>A player's body driven by a rig's clips.</summary>
    public sealed class BodyClip
    {
        private readonly PlayerAgent _agent;
        private readonly BodyClipRig _rig;
        private readonly BodyClipOptions _options;
        private AnimationClip? _playing;

        internal BodyClip(PlayerAgent agent, BodyClipRig rig, BodyClipOptions options)
        {
            _agent = agent;
            _rig = rig;
            _options = options;
        }

        public bool FirstPersonOn { get; private set; }

        /// <summary>Poses the body at a clip's time, with the rig at a world pose; false once the player is gone.</summary>
        public bool Pose(AnimationClip clip, float time, Vector3 position, Quaternion rotation)
        {
            if (_agent == null || _agent.WasCollected || clip == null || _rig.Root == null) return false;
            _rig.Root.SetPositionAndRotation(position, rotation);
            clip.SampleAnimation(_rig.Model, time);
            if (_playing != clip)
            {
                _playing = clip;
                Console.WriteLine($"[fx] {_options.Label} plays {clip.name}");
            }
            return true;
        }

        public void Stop()
        {
            if (_playing == null) return;
            _playing = null;
            Console.WriteLine($"[fx] {_options.Label} stops");
        }

        /// <summary>Shows the body to its own camera (all but the skipped nodes), or not.</summary>
        public void FirstPerson(bool on, Camera? camera = null) => FirstPersonOn = on;
    }

    public sealed class FirstPersonWearOptions
    {
        /// <summary>The armour pieces seated on the body's bones.</summary>
        public WearBone[] Bones { get; set; } = Array.Empty<WearBone>();
        /// <summary>Nodes that follow their parent piece instead of a bone.</summary>
        public string[] FollowParent { get; set; } = Array.Empty<string>();
        public string Label { get; set; } = "";
    }

    /// <summary>A suit's armour pieces worn on a player's first-person body.</summary>
    public sealed class FirstPersonWear
    {
        private readonly GameObject _look;
        private readonly string _label;

        internal FirstPersonWear(GameObject look, string label)
        {
            _look = look;
            _label = label;
        }

        public bool Alive => _look != null;

        public void SetColor(string property, Color colour)
        {
            if (!Alive) return;
            foreach (var renderer in _look.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.sharedMaterials) material.SetColor(property, colour);
        }

        public void Activate()
        {
            if (!Alive || _look.activeSelf) return;
            _look.SetActive(true);
            Console.WriteLine($"[fx] first-person {_label} worn");
        }

        public void Deactivate()
        {
            if (!Alive || !_look.activeSelf) return;
            _look.SetActive(false);
            Console.WriteLine($"[fx] first-person {_label} off");
        }

        public void Destroy()
        {
            if (Alive) UnityEngine.Object.Destroy(_look);
        }
    }

    /// <summary>The gun a posed suit holds, mirrored on its held link.</summary>
    public sealed class HeldMirror
    {
        private readonly Transform _node;

        internal HeldMirror(Transform node) { _node = node; }

        public bool ShadowOnlyOn { get; private set; }
        public bool Hidden { get; private set; }

        public void ShadowOnly(bool on) => ShadowOnlyOn = on;

        public void Hide() => Hidden = true;

        internal void Show() => Hidden = false;

        internal Transform Node => _node;

        /// <summary>The mirrored gun's muzzle; false while it is hidden or gone.</summary>
        public bool TryMuzzle(ref Vector3 muzzle)
        {
            if (Hidden || _node == null) return false;
            muzzle = _node.position;
            return true;
        }
    }

    /// <summary>A pilot's pose copied onto a suit's bones each frame.</summary>
    public sealed class PoseCopy
    {
        private readonly Animator _body;
        private readonly PoseTarget _target;
        private readonly Transform?[] _sources;

        internal PoseCopy(Animator body, PoseTarget target, Transform?[] sources, HeldMirror? held)
        {
            _body = body;
            _target = target;
            _sources = sources;
            Held = held;
        }

        public HeldMirror? Held { get; private set; }

        /// <summary>Copies the body's bone rotations onto the suit; false once the body is gone.</summary>
        public bool Apply()
        {
            if (_body == null || _body.WasCollected) return false;
            for (var i = 0; i < _sources.Length; i++)
                if (_sources[i] is { } source) _target.Bone(i).rotation = source.rotation;
            return true;
        }

        /// <summary>Puts the held gun back on the suit's held link.</summary>
        public void PlaceHeld()
        {
            if (Held == null) return;
            Held.Node.localPosition = Vector3.zero;
            Held.Node.localRotation = Quaternion.identity;
            Held.Show();
        }

        public void Release()
        {
            if (Held != null) UnityEngine.Object.Destroy(Held.Node.gameObject);
            Held = null;
        }
    }

    public static partial class Models
    {
        /// <summary>A rig over a proxy whose clips play on <paramref name="model"/>; null when it has no hip node.</summary>
        public static BodyClipRig? BodyClipRig(Transform root, GameObject model, string hip, string label)
        {
            if (root == null || model == null) return null;
            var hipNode = model.name == hip ? model.transform : Find(model.transform, hip);
            return hipNode == null ? null : new BodyClipRig(root, model, hipNode, label);
        }

        /// <summary>Binds a player's body to a rig's clips; null when the player is gone.</summary>
        public static BodyClip? BindBodyClip(PlayerAgent agent, BodyClipRig rig, BodyClipOptions? options = null)
        {
            if (agent == null || agent.WasCollected || rig == null) return null;
            return new BodyClip(agent, rig, options ?? new BodyClipOptions());
        }

        /// <summary>Copies a body's pose onto a suit's bones: each link copies the body's bone of the same name.
        /// Null when the body is gone.</summary>
        public static PoseCopy? CopyPose(Animator body, PoseTarget pose, string label)
        {
            if (body == null || body.WasCollected || pose?.Model.Links is not { } links) return null;
            var sources = new Transform?[pose.Count];
            for (var i = 0; i < sources.Length && i < links.Length; i++)
                sources[i] = Find(body.transform, links[i].Bone.ToString());
            HeldMirror? held = null;
            if (pose.Model.HeldLink >= 0)
            {
                var node = new GameObject("ForgeVisual.Held " + label).transform;
                node.SetParent(pose.Bone(pose.Model.HeldLink), false);
                held = new HeldMirror(node);
            }
            return new PoseCopy(body, pose, sources, held);
        }

        /// <summary>Wears a suit's armour pieces on a player's first-person body, shown once activated. Null, logged,
        /// when the model lacks a piece.</summary>
        public static FirstPersonWear? WearFirstPerson(PlayerAgent agent, ModelHandle model, FirstPersonWearOptions options)
        {
            if (agent == null || model == null) return null;
            options ??= new FirstPersonWearOptions();
            foreach (var bone in options.Bones)
                if (!model.HasNode(path => Last(path) == bone.Bone))
                {
                    Log.Error($"{options.Label}: the model has no piece {bone.Bone}; no first-person shell.");
                    return null;
                }
            var look = model.Spawn(agent.transform.position, agent.transform.rotation, agent.transform);
            if (look == null) return null;
            look.name = "ForgeVisual.FirstPerson " + options.Label;
            look.SetActive(false);
            return new FirstPersonWear(look, options.Label);
        }

        /// <summary>The sentry's effect renderers (its laser, flashes and other effects, by their nodes' names), which
        /// a new look leaves shown.</summary>
        public static Func<Renderer, bool> KeepsSentryEffects(SentryGunInstance sentry) =>
            renderer => IsEffect(renderer, sentry != null ? sentry.transform : null);

        /// <summary>Hides a sentry's own gun meshes, leaving its effects and the renderers <paramref name="keep"/> keeps;
        /// adds them to <paramref name="hidden"/> and returns how many were hidden.</summary>
        public static int HideSentryBody(SentryGunInstance sentry, List<Renderer> hidden, Func<Renderer, bool>? keep)
        {
            if (sentry == null) return 0;
            var count = 0;
            foreach (var renderer in sentry.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled || !IsMesh(renderer) || IsEffect(renderer, sentry.transform)
                    || (keep != null && keep(renderer))) continue;
                renderer.enabled = false;
                hidden.Add(renderer);
                count++;
            }
            return count;
        }

        private static readonly string[] EffectNames = { "laser", "flash", "fx", "effect" };

        private static bool IsEffect(Renderer renderer, Transform? top)
        {
            for (var t = renderer.transform; t != null && t != top; t = t.parent)
                foreach (var word in EffectNames)
                    if (t.name.Contains(word, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
