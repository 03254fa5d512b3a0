// Stand-in for ForgeVisual (renderer): body bones, pose links and reaches, and the pose a suit model takes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>The body bones ForgeVisual names. The humanoid spellings (Hips, LeftHand, ...) name the same bones.</summary>
    public enum BodyBone
    {
        None = 0,
        Pelvis, Spine1, Chest, Neck,
        ClavicleLeft, UpperArm_L, Fore_L, Hand_L,
        ClavicleRight, UpperArm_R, Fore_R, Hand_R,
        Thigh_L, Shin_L, Foot_L, Toe_L,
        Thigh_R, Shin_R, Foot_R, Toe_R,
    }

    /// <summary>What an armour piece on a bone is grown by: nothing, or the distance to the shoulders or the hips.</summary>
    public enum BodyMeasure { None, ToHips }

    /// <summary>One link of a rig: the model node that moves, the body bone it copies, its child and follower
    /// links (-1 for none), and for the chest the clavicles and neck it carries.</summary>
    public readonly record struct PoseLink(string Model, BodyBone Bone, int Child, int Follower,
        BodyBone Clavicle = BodyBone.None, BodyBone ClavicleAlt = BodyBone.None, BodyBone Neck = BodyBone.None);

    /// <summary>An arm as three links: upper arm, forearm, hand.</summary>
    public readonly record struct PoseReach(int Upper, int Fore, int Hand);

    /// <summary>One armour piece seated on a body bone: its model node, the bone, whether it widens, and its measure.</summary>
    public readonly record struct WearBone(string Bone, BodyBone Body, bool Widens, BodyMeasure Measure);

    /// <summary>A spawned suit's bones by link, read through the links its model follows.</summary>
    public sealed class PoseTarget
    {
        private readonly Transform[] _bones;
        private readonly Quaternion[] _rest;

        internal PoseTarget(ModelHandle model, Transform[] bones)
        {
            Model = model;
            _bones = bones;
            _rest = new Quaternion[bones.Length];
            for (var i = 0; i < bones.Length; i++) _rest[i] = bones[i].localRotation;
        }

        internal ModelHandle Model { get; }
        internal int Count => _bones.Length;

        public Transform Bone(int link) => _bones[link];

        /// <summary>Puts every bone back in the pose it had when read.</summary>
        public void Rest()
        {
            for (var i = 0; i < _bones.Length; i++)
                if (_bones[i] != null) _bones[i].localRotation = _rest[i];
        }
    }

    public static partial class Models
    {
        /// <summary>The bones of a spawned copy of a suit model, one per link the model follows; null when the
        /// model follows no body or the copy lacks one of the nodes.</summary>
        public static PoseTarget? ReadPoseTarget(GameObject root, ModelHandle model, string label)
        {
            if (root == null || model?.Links is not { } links) return null;
            var bones = new Transform[links.Length];
            for (var i = 0; i < links.Length; i++)
            {
                var bone = Find(root.transform, links[i].Model);
                if (bone == null)
                {
                    Log.Error($"{label}: the model has no node {links[i].Model}; it is not posed.");
                    return null;
                }
                bones[i] = bone;
            }
            return new PoseTarget(model, bones);
        }
    }
}
