using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ForgeCore;
using UnityEngine;

namespace ForgeOrdnance.Frames;

/// <summary>The exosuit art pack: registers it, and checks and spawns the models each suit kind names.
/// A suit that cannot be shown is a suit that cannot be boarded.</summary>
internal static class FrameAssets
{
    internal const string Pack = "Frames";
    internal const string BundleFile = "Frames/forge-frames.bundle";

    internal static ForgeVisual.BundleHandle? Bundle { get; private set; }
    private static ForgeVisual.BundleHandle? _registered;

    /// <summary>Why the pack could not be registered, or null when it was.</summary>
    internal static string? Failure { get; private set; }

    /// <summary>Declares the pack during plugin load.</summary>
    internal static void Register()
    {
        try
        {
            _registered = ForgeVisual.Bundles.Register("EvtaNix.ForgeOrdnance", Pack, BundleFile)
                ?? throw new InvalidDataException($"ForgeVisual did not register {BundleFile} (its error is in the log)");
        }
        catch (Exception error)
        {
            Failure = error.Message;
            Plugin.Logger.ErrorOnce($"Exosuit art could not be loaded; suits cannot be shown or boarded: {error}");
        }
    }

    /// <summary>Makes the registered pack available once the game has built its levels.</summary>
    internal static void LevelBuilt()
    {
        // The handle is held back until the levels exist; Prepare also copies it across if it runs
        // earlier.
        Bundle = _registered;
        FrameHudArt.Settle();
    }

    /// <summary>Authoring guard: a suit kind whose models its packs do not hold fails the spec load, naming the field.</summary>
    internal static void RequireArt(FrameSpec spec)
    {
        var launcher = spec.Rockets?.Launcher;
        // Step tracks which field was being checked, so the thrown error names that field rather
        // than the whole spec.
        var step = "Model";
        try
        {
            // Only this call demands the body-follow nodes at spec load; launcher models are
            // checked just for existing.
            Model(spec.Model).FollowsBodies(FrameBodyRig.PoseLinks, FrameBodyRig.ArmReach, FrameBodyRig.RightHandLink);
            if (launcher != null)
            {
                step = "Rockets.Launcher.Pod";
                Model(launcher.Pod);
                step = "Rockets.Launcher.Round";
                Model(launcher.Round);
            }
        }
        catch (Exception error)
        {
            // Every failure becomes a StrictJsonException, so a bad kind fails the spec load
            // instead of surfacing when a suit is spawned.
            throw new StrictJsonException(step, error.Message);
        }
        FrameHudArt.Expect(spec.Model);
    }

    private static ForgeVisual.ModelHandle Model(string name)
    {
        if (!PackItem.TrySplit(name, out var pack, out var prefab))
            throw new InvalidDataException("'" + name + "' is not Pack:item.");
        // When the missing pack is this mod's own and registration failed, the registration error
        // is shown instead of the generic advice.
        if (!ForgeVisual.Bundles.TryGet(pack, out var bundle))
            throw new InvalidDataException("no ForgeVisual pack '" + pack + "' is registered" +
                (pack == Pack && Failure != null ? $" ({Failure})" : "; its mod must register it with Bundles.Register in its plugin Load"));
        if (!bundle.TryModel(prefab, out var model))
            throw new InvalidDataException("pack '" + pack + "' has no prefab '" + prefab + "'.");
        return model;
    }

    /// <summary>Checks, once per kind, that its pack holds the art it names – a skinned suit with the
    /// nodes the pilot's body follows, an Animation for its opening, and the launcher's pod and round.
    /// Returns whether the art can be shown; a failure is logged once.</summary>
    internal static bool Prepare(FrameSpec spec)
    {
        // A cached false is returned too, so a kind whose art failed is checked and logged only
        // once.
        if (Prepared.TryGetValue(spec, out var ready)) return ready;
        // Prepare can run before LevelBuilt has published the pack; taking the registered handle
        // here lets a suit be checked that early.
        if (Bundle == null) Bundle = _registered;
        if (Bundle == null) return false;
        var launcher = spec.Rockets?.Launcher;
        var step = "Model";
        try
        {
            var model = Model(spec.Model);
            var suit = model.Prefab;
            if (suit.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0)
                throw new InvalidDataException("Model '" + spec.Model + "' has no skinned renderer.");
            var missing = FrameBodyRig.MissingNodes(spec, name => ForgeVisual.Models.Find(suit.transform, name) != null).ToList();
            if (missing.Count > 0)
            {
                // The step names the first missing node's field, so the log points at the
                // setting to correct.
                step = missing[0].Path;
                throw new InvalidDataException("Model '" + spec.Model + "' lacks " + string.Join(", ", missing.Select(m => m.Path + " -> '" + m.Node + "'")) + ".");
            }
            // The opening clips need an Animation only when the kind declares an Opening; a kind
            // without one passes whatever the prefab holds.
            step = "Opening";
            if (spec.Opening != null && suit.GetComponentInChildren<Animation>(true) == null)
                throw new InvalidDataException("Model '" + spec.Model + "' has no Animation for its open and close clips.");
            step = "Model";
            if (!model.Ready)
                throw new InvalidDataException("Model '" + spec.Model + "' could not be prepared (ForgeVisual logged why).");

            if (launcher != null)
            {
                step = "Rockets.Launcher.Pod";
                var pod = Model(launcher.Pod);
                if (pod.Prefab.GetComponentsInChildren<MeshRenderer>(true).Length != 1)
                    throw new InvalidDataException("Launcher '" + launcher.Pod + "' must have one mesh renderer.");
                if (ForgeVisual.Models.Find(pod.Prefab.transform, "muzzle_1") == null)
                    throw new InvalidDataException("Launcher '" + launcher.Pod + "' has no tube muzzle_1.");
                if (!pod.Ready)
                    throw new InvalidDataException("Launcher '" + launcher.Pod + "' could not be prepared (ForgeVisual logged why).");
                step = "Rockets.Launcher.Round";
                var round = Model(launcher.Round);
                if (round.Prefab.GetComponentsInChildren<MeshRenderer>(true).Length != 1)
                    throw new InvalidDataException("Rocket '" + launcher.Round + "' must have one mesh renderer.");
                if (!round.Ready)
                    throw new InvalidDataException("Rocket '" + launcher.Round + "' could not be prepared (ForgeVisual logged why).");
            }
            PilotBody.Load();
            // Pilot body art is loaded only after the suit and launcher have passed every check.
            Prepared[spec] = ready = true;
            return true;
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("Exosuit '" + spec.Model + "' is not shown or boarded: " + step + ": " + error.Message);
            // A failure is cached as false, so later Spawn calls return null without touching the
            // pack again.
            return Prepared[spec] = false;
        }
    }

    /// <summary>Instantiates the suit, or returns null when it cannot be shown.</summary>
    internal static GameObject? Spawn(FrameSpec spec, Vector3 position, Quaternion rotation)
    {
        var name = spec.Model;
        if (!Prepare(spec)) return null;
        if (ForgeVisual.Models.Get(name) is not { } model) return null;
        var instance = model.Spawn(position, rotation);
        if (instance == null) return null;

        // The instance is checked again even after Prepare checked the prefab, and a spawned copy
        // without skinned renderers is destroyed rather than handed out.
        if (instance.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0)
        {
            UnityEngine.Object.Destroy(instance);
            Plugin.Logger.ErrorOnce("Exosuit model '" + name + "' has no skinned renderer.");
            return null;
        }
        return instance;
    }

    /// <summary>Spawns a model by name from a registered pack, or returns null.</summary>
    internal static GameObject? SpawnProp(string prefab, Vector3 position, Quaternion rotation, Transform? parent = null)
    {
        // Returns null before LevelBuilt or Prepare has set Bundle, even when the named pack is
        // registered.
        if (Bundle != null && ForgeVisual.Models.Get(prefab) is { } model)
            return model.Spawn(position, rotation, parent);
        return null;
    }

        private static readonly Dictionary<FrameSpec, bool> Prepared = new();
}
