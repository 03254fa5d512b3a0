/*
 * Plays the mod's interface and world sounds through the carrier audio library and manages that
 * library along with two others. Named cues play on an object or at a position, and OrdnanceSound
 * values map to cue names by index; each call does nothing while the carrier library is not
 * loaded.
 */
using System.IO;
using UnityEngine;

namespace ForgeOrdnance;

internal static class OrdnanceCues
{
    private static readonly ForgeAudio.PlayOptions LocalOptions = new() { IsSelf = true };

    /// <summary>
    /// Indexed by (int)OrdnanceSound, so this order must match that enum's order.
    /// </summary>
    private static readonly string[] SoundCues = [
        "ui.key_up", "ui.key_down", "ui.key_left", "ui.key_right", "ui.key_wrong",
        "ui.code_complete", "ui.call_open", "ui.call_cancel", "ui.denied", "ui.click",
        "ui.slot_select", "ui.pick_confirm", "ui.pick_clear", "beacon.throw", "beacon.land",
        "beacon.tick", "drop.unlatch", "drop.leave", "drop.debris", "turret.lid_blast"];

    internal static void Attach(string cue, GameObject owner, int? dimension = null, float start = 0f)
    {
        var sounds = PartSounds.Carrier;
        if (sounds == null) return;
        // Options are built only for a dimension or a positive start offset; otherwise null is
        // passed.
        var options = dimension.HasValue || !(start <= 0f)
            ? new ForgeAudio.PlayOptions { Dimension = dimension, StartSeconds = start }
            : null;
        sounds.Play(cue, owner, options);
    }

    internal static void At(string cue, Vector3 position)
        => PartSounds.Carrier?.Play(cue, position, (ForgeAudio.PlayOptions?)null);

    internal static void Local(OrdnanceSound sound)
        => PartSounds.Carrier?.Play(SoundCues[(int)sound], LocalOptions);

    internal static void World(OrdnanceSound sound, Vector3 position)
        => At(SoundCues[(int)sound], position);

    internal static void World(OrdnanceSound sound, GameObject owner, int? dimension = null)
        => Attach(SoundCues[(int)sound], owner, dimension);

    internal static void Clear()
        => PartSounds.Carrier?.StopAll(0f);
}

internal static class PartSounds
{
    internal static ForgeAudio.AudioLibrary? Carrier;
    internal static ForgeAudio.AudioLibrary? Arsenal;
    internal static ForgeAudio.AudioLibrary? Frames;

    /// <summary>
    /// Loads from the part's audio folder under Plugin.Folder.
    /// </summary>
    internal static ForgeAudio.AudioLibrary Load(string id, string part)
        => ForgeAudio.AudioKit.Load(id, Path.Combine(Plugin.Folder, part, "audio"));

    /// <summary>
    /// Disposes the library and clears the caller's field through the reference.
    /// </summary>
    internal static void Unload(ref ForgeAudio.AudioLibrary? sounds)
    {
        sounds?.Dispose();
        sounds = null;
    }

    internal static void Shutdown()
    {
        Unload(ref Carrier);
        Unload(ref Arsenal);
        Unload(ref Frames);
    }
}
