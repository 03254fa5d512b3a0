using System.Collections.Generic;
using ForgeVisual;

namespace ForgeOrdnance.Frames;

/// <summary>The spec's <c>FrameBodyBone</c> names over the bone convention ForgeVisual applies.</summary>
internal static class FrameBodyRig
{
    /// <summary>The pose link that moves each arm — <c>PoseLinks</c> chains them in the GTFO rig's order, Upper=4, Fore=5, Hand=6 then their mirror.</summary>
    internal const int LeftUpperArmLink = 4;
    /// <summary>
    /// Right arm links mirror the left three places on, so 7 and 9 are 4 and 6 plus three.
    /// </summary>
    internal const int RightUpperArmLink = 7;
    internal const int LeftHandLink = 6;
    internal const int RightHandLink = 9;

    /// <summary>
    /// Every node name the frame's visual instantiation reads — model tree, each hinged part, each armor piece's anchor,
    /// the rocket launcher's bone — paired with the path it came from, in an order a reader can map back to the JSON.
    /// </summary>
    internal static IEnumerable<(string Path, string Node)> MissingNodes(FrameSpec spec, System.Func<string, bool> has)
    {
        // Only the model tree names are checked here. The bones in PoseLinks themselves are not,
        // so a rig that lacks them still passes.
        foreach (ForgeVisual.PoseLink link in PoseLinks)
        {
            if (!has(link.Model))
            {
                yield return ("Model", link.Model);
            }
        }

        // A spec without an opening has no hinged parts, so nothing here can be missing.
        if (spec.Opening != null)
        {
            for (int i = 0; i < spec.Opening.Parts.Length; i++)
            {
                if (!has(spec.Opening.Parts[i].Node))
                {
                    yield return ($"Opening.Parts[{i}].Node", spec.Opening.Parts[i].Node);
                }
            }
        }

        // Shell is read without a null check, so every spec must carry at least an empty Shell
        // array.
        for (int i = 0; i < spec.Shell.Length; i++)
        {
            if (!has(spec.Shell[i].Bone))
            {
                yield return ($"Shell[{i}].Bone", spec.Shell[i].Bone);
            }
        }

        // Rockets is optional, but once present its Launcher must be non-null, since it is
        // dereferenced here without a check.
        if (spec.Rockets != null && !has(spec.Rockets.Launcher.Bone))
        {
            yield return ("Rockets.Launcher.Bone", spec.Rockets.Launcher.Bone);
        }
    }

    /// <summary>The armor pieces the wear path seats, each with its body bone and measure.</summary>
    internal static ForgeVisual.WearBone[] ShellBones(IReadOnlyList<ShellBone> shell)
    {
        // The output keeps the input's order and length, so wear[i] always describes shell[i].
        ForgeVisual.WearBone[] wear = new ForgeVisual.WearBone[shell.Count];
        for (int i = 0; i < shell.Count; i++)
        {
            ForgeVisual.BodyBone body = Body(shell[i].Body);
            // Arm pieces never widen; every other bone does. Measure is chosen separately by bone.
            wear[i] = new ForgeVisual.WearBone(shell[i].Bone, body, Widens: !IsArm(body), Measure(body));
        }
        return wear;
    }

    /// <summary>The parts a cycle holds back until their own stage fires.</summary>
    internal static string[] HingedParts(OpeningSpec opening)
    {
        if (opening == null)
        {
            return System.Array.Empty<string>();
        }
        // Parts are copied in spec order, one node name each; duplicate names are kept as
        // duplicates.
        string[] hinged = new string[opening.Parts.Length];
        for (int i = 0; i < hinged.Length; i++)
        {
            hinged[i] = opening.Parts[i].Node;
        }
        return hinged;
    }

    /// <summary>A named body bone as ForgeVisual's bone: the spec names humanoid bones, ForgeVisual the GTFO rig's;
    /// an upper chest and a head, which the rig lacks, take the bone they hang from, as PoseLinks does.</summary>
    internal static ForgeVisual.BodyBone Body(FrameBodyBone bone) => bone switch
    {
        FrameBodyBone.Hips => ForgeVisual.BodyBone.Pelvis,
        FrameBodyBone.Spine => ForgeVisual.BodyBone.Spine1,
        FrameBodyBone.Chest or FrameBodyBone.UpperChest => ForgeVisual.BodyBone.Chest,
        FrameBodyBone.Neck or FrameBodyBone.Head => ForgeVisual.BodyBone.Neck,
        FrameBodyBone.LeftShoulder => ForgeVisual.BodyBone.ClavicleLeft,
        FrameBodyBone.LeftUpperArm => ForgeVisual.BodyBone.UpperArm_L,
        FrameBodyBone.LeftLowerArm => ForgeVisual.BodyBone.Fore_L,
        FrameBodyBone.LeftHand => ForgeVisual.BodyBone.Hand_L,
        FrameBodyBone.RightShoulder => ForgeVisual.BodyBone.ClavicleRight,
        FrameBodyBone.RightUpperArm => ForgeVisual.BodyBone.UpperArm_R,
        FrameBodyBone.RightLowerArm => ForgeVisual.BodyBone.Fore_R,
        FrameBodyBone.RightHand => ForgeVisual.BodyBone.Hand_R,
        FrameBodyBone.LeftUpperLeg => ForgeVisual.BodyBone.Thigh_L,
        FrameBodyBone.LeftLowerLeg => ForgeVisual.BodyBone.Shin_L,
        FrameBodyBone.LeftFoot => ForgeVisual.BodyBone.Foot_L,
        FrameBodyBone.LeftToes => ForgeVisual.BodyBone.Toe_L,
        FrameBodyBone.RightUpperLeg => ForgeVisual.BodyBone.Thigh_R,
        FrameBodyBone.RightLowerLeg => ForgeVisual.BodyBone.Shin_R,
        FrameBodyBone.RightFoot => ForgeVisual.BodyBone.Foot_R,
        FrameBodyBone.RightToes => ForgeVisual.BodyBone.Toe_R,
        _ => throw new System.ArgumentOutOfRangeException(nameof(bone), bone, "not a body bone"),
    };

    /// <summary>
    /// The clavicles, neck and legs are not arms, so armor on them widens.
    /// </summary>
    private static bool IsArm(ForgeVisual.BodyBone bone) => bone is ForgeVisual.BodyBone.Hand_L or ForgeVisual.BodyBone.Hand_R
        or ForgeVisual.BodyBone.UpperArm_L or ForgeVisual.BodyBone.UpperArm_R or ForgeVisual.BodyBone.Fore_L or ForgeVisual.BodyBone.Fore_R;

    /// <summary>Which measure an armor piece on this bone is grown by.</summary>
    private static ForgeVisual.BodyMeasure Measure(ForgeVisual.BodyBone bone) => bone switch
    {
        ForgeVisual.BodyBone.Thigh_L or ForgeVisual.BodyBone.Shin_L or ForgeVisual.BodyBone.Foot_L or ForgeVisual.BodyBone.Toe_L
            or ForgeVisual.BodyBone.Thigh_R or ForgeVisual.BodyBone.Shin_R or ForgeVisual.BodyBone.Foot_R or ForgeVisual.BodyBone.Toe_R
            => ForgeVisual.BodyMeasure.ToHips,
        _ => ForgeVisual.BodyMeasure.None
    };

    /// <summary>The GTFO rig's own link order as ForgeVisual describes it.</summary>
    internal static readonly ForgeVisual.PoseLink[] PoseLinks =
    [
        new("pelvis",     ForgeVisual.BodyBone.Pelvis,    Child: 1,  Follower: -1),
        new("spine",      ForgeVisual.BodyBone.Spine1,    Child: 2,  Follower: -1),
        new("chest",      ForgeVisual.BodyBone.Chest,     Child: 3,  Follower: -1, Clavicle: ForgeVisual.BodyBone.ClavicleRight, ClavicleAlt: ForgeVisual.BodyBone.ClavicleLeft, Neck: ForgeVisual.BodyBone.Neck),
        new("head",       ForgeVisual.BodyBone.Neck,      Child: -1, Follower: -1),
        new("upperarm.L", ForgeVisual.BodyBone.UpperArm_L, Child: 5,  Follower: -1),
        new("forearm.L",  ForgeVisual.BodyBone.Fore_L,    Child: 6,  Follower: -1),
        new("hand.L",     ForgeVisual.BodyBone.Hand_L,    Child: -1, Follower: 5),
        new("upperarm.R", ForgeVisual.BodyBone.UpperArm_R, Child: 8,  Follower: -1),
        new("forearm.R",  ForgeVisual.BodyBone.Fore_R,    Child: 9,  Follower: -1),
        new("hand.R",     ForgeVisual.BodyBone.Hand_R,    Child: -1, Follower: 8),
        new("thigh.L",    ForgeVisual.BodyBone.Thigh_L,   Child: 11, Follower: -1),
        new("shin.L",     ForgeVisual.BodyBone.Shin_L,    Child: 12, Follower: -1),
        new("foot.L",     ForgeVisual.BodyBone.Foot_L,    Child: -1, Follower: -1),
        new("thigh.R",    ForgeVisual.BodyBone.Thigh_R,   Child: 14, Follower: -1),
        new("shin.R",     ForgeVisual.BodyBone.Shin_R,    Child: 15, Follower: -1),
        new("foot.R",     ForgeVisual.BodyBone.Foot_R,    Child: -1, Follower: -1),
    ];

    /// <summary>The GTFO rig's arm reaches over their links: left 4/5/6, right 7/8/9.</summary>
    internal static readonly ForgeVisual.PoseReach[] ArmReach =
    [
        new(LeftUpperArmLink, 5, LeftHandLink),
        new(RightUpperArmLink, 8, RightHandLink),
    ];
}
