/*
 * Loads a shared pilot-motion rig from the frames bundle once and replays its PilotExit clip on
 * player bodies. Load measures the eye point in head space at the Rest pose and checks the clip
 * length and facing; any failure destroys the spawned model, logs once and leaves Ready false.
 * Bind wraps one agent's BodyClip. Pose samples the exit clip and, for the local body, rebuilds
 * the eye position and rotation, which count only for the frame they were written in.
 */
using System;
using UnityEngine;

namespace ForgeOrdnance.Frames;

internal sealed class PilotBody
{
    internal const string Prefab = "pilot-motion";

    private static ForgeVisual.BodyClipRig _rig;
    private static AnimationClip _exit;
    private static Transform _head;
    private static Vector3 _eyeInHead;
    private static Quaternion _headRestInverse = Quaternion.identity;
    private static readonly string[] FirstPersonSkip = { "pouch" };

    private readonly ForgeVisual.BodyClip _clip;
    private readonly bool _local;

    internal static bool Ready => _exit != null && _rig != null;

    internal static void Load()
    {
        // Loads at most once; after a failed load, later calls try again.
        if (Ready) return;
        GameObject spawned = null;
        try
        {
            if (!(FrameAssets.Bundle ?? throw new InvalidOperationException("forge-frames.bundle is not loaded"))
                    .TryModel(Prefab, out var handle))
                throw new InvalidOperationException("forge-frames.bundle has no " + Prefab);
            // Spawned far below the level, out of view.
            spawned = handle.Spawn(new Vector3(0f, -1000f, 0f), ForgeCore.Vec.Identity)
                ?? throw new InvalidOperationException("the pilot proxy could not be spawned (ForgeVisual has logged why)");
            spawned.name = "ForgeOrdnance.Frames.PilotMotion";
            UnityEngine.Object.DontDestroyOnLoad(spawned);
            var model = spawned.transform.Find("model") ?? throw new InvalidOperationException("pilot-motion has no 'model'");
            var animation = model.GetComponent<Animation>();
            if (animation == null) throw new InvalidOperationException("pilot-motion has no Animation");
            animation.playAutomatically = false;
            var exit = animation.GetClip("PilotExit") ?? throw new InvalidOperationException("pilot-motion has no PilotExit");
            var rest = animation.GetClip("Rest") ?? throw new InvalidOperationException("pilot-motion has no Rest");
            var rig = ForgeVisual.Models.BodyClipRig(spawned.transform, model.gameObject, "Hip", "Frames:" + Prefab)
                ?? throw new InvalidOperationException("pilot-motion has no Hip");
            var head = rig.Bone("Head") ?? throw new InvalidOperationException("pilot-motion has no Head");
            var eye = spawned.transform.Find("eye") ?? throw new InvalidOperationException("pilot-motion has no eye point");

            // Placed at the origin in the Rest pose at time 0, so the measurements below are taken
            // at rest with no world offset.
            spawned.transform.SetPositionAndRotation(ForgeCore.Vec.Zero, ForgeCore.Vec.Identity);
            rest.SampleAnimation(model.gameObject, 0f);
            // Kept in head space so that Pose can rebuild the eye from the animated head.
            _eyeInHead = head.InverseTransformPoint(eye.position);
            // EyeRotation is the head's turn away from rest, which is identity while the head is
            // at rest.
            _headRestInverse = Quaternion.Inverse(head.rotation);
            var leftToe = rig.Bone("LeftToe");
            var leftFoot = rig.Bone("LeftFoot");
            // NaN when a toe bone is missing; !(NaN > 0) is true, so a missing bone also fails the
            // facing check.
            var toesForward = leftToe != null && leftFoot != null
                ? leftToe.position.z - leftFoot.position.z : float.NaN;
            spawned.transform.position = new Vector3(0f, -1000f, 0f);

            var problems = "";
            // The clip length must match PilotMotion.ExitSeconds within 0.02 s.
            if (Math.Abs(exit.length - PilotMotion.ExitSeconds) > 0.02f)
                problems += " PilotExit is " + ForgeCore.Log.Num(exit.length) + " s (expected " + ForgeCore.Log.Num(PilotMotion.ExitSeconds) + ");";
            if (!(toesForward > 0f))
                problems += " the skeleton does not face forward (left toe " + ForgeCore.Log.Num(toesForward) + " m ahead of the foot);";
            if (problems.Length > 0)
                throw new InvalidOperationException("the pilot motion does not match this plugin:" + problems);

            // Set only after every check has passed, so a failed load leaves Ready false.
            _rig = rig;
            _exit = exit;
            _head = head;
        }
        catch (Exception error)
        {
            if (spawned != null) UnityEngine.Object.Destroy(spawned);
            Plugin.Logger.ErrorOnce("Exosuit pilot motion could not be loaded; pilots leave without moving their body or camera: " + error);
        }
    }

    internal Vector3 Eye { get; private set; }
    internal Quaternion EyeRotation { get; private set; }
    /// <summary>
    /// True only in the frame in which Pose last wrote the eye.
    /// </summary>
    internal bool HasEye => _eyeFrame == Time.frameCount;
    private int _eyeFrame = -1;

    private PilotBody(ForgeVisual.BodyClip clip, bool local) { _clip = clip; _local = local; }

    internal static PilotBody Bind(Player.PlayerAgent agent, bool local)
    {
        if (!Ready) return null;
        var clip = ForgeVisual.Models.BindBodyClip(agent, _rig, new ForgeVisual.BodyClipOptions
        {
            FirstPersonSkip = FirstPersonSkip,
            Label = "Frames pilot " + agent.Owner?.Lookup,
        });
        return clip != null ? new PilotBody(clip, local) : null;
    }

    internal void Pose(float time, Vector3 position, Quaternion rotation)
    {
        // A failed pose or a remote body leaves the eye unset for this frame.
        if (!_clip.Pose(_exit, time, position, rotation)) return;
        if (!_local || _head == null) return;
        Eye = _head.TransformPoint(_eyeInHead);
        EyeRotation = _head.rotation * _headRestInverse;
        _eyeFrame = Time.frameCount;
    }

    internal void Stop()
    {
        _clip.Stop();
        _eyeFrame = -1;
    }

    internal void FirstPerson(bool on, Camera camera = null) => _clip.FirstPerson(on, camera);
}
