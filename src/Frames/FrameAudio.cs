using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using ForgeAudio;
using ForgeCore;

namespace ForgeOrdnance.Frames;

/// <summary>Plays an exosuit's sounds. The cue names come from FrameSounds' table;
/// ForgeAudio plays them.</summary>
internal static class FrameAudio
{
    private static readonly PlayOptions Self = new PlayOptions { IsSelf = true };
    private static readonly PlayOptions Alone = new PlayOptions();
    private static readonly PlayOptions[] Sections = BuildSections();

    internal static void Clear()
    {
        // Does nothing when the Frames sound set is absent; the 0 stops every sound at once.
        PartSounds.Frames?.StopAll(0f);
    }

    internal static AudioHandle? Local(FrameSound sound, PlayOptions? options = null) =>
        Handle(PartSounds.Frames?.Play(Cue(sound), options ?? Self));

    internal static AudioHandle? PlayAt(FrameSound sound, string identity, Vector3 position, int dimension, bool self = false) =>
        Handle(PartSounds.Frames?.Play(Cue(sound), position, World(identity, dimension, self)));

    internal static AudioHandle? PlayAlone(FrameSound sound, Vector3 position) =>
        Handle(PartSounds.Frames?.Play(Cue(sound), position, Alone));

    internal static AudioHandle? PlayAttached(FrameSound sound, string identity, Transform target, int dimension, bool self = false) =>
        Handle(PartSounds.Frames?.Play(Cue(sound), target, World(identity, dimension, self)));

    /// <summary>Options for one of the five sections, each a step higher in pitch.</summary>
    internal static PlayOptions Section(int index) => Sections[index];

    /// <summary>
    /// A rejected or absent play yields null, so callers never hold a handle for a sound that did
    /// not start.
    /// </summary>
    private static AudioHandle? Handle(PlayResult? result) =>
        result is { Accepted: true } played ? played.Handle : null;

    private static string Cue(FrameSound sound) => FrameSounds.Table[(int)sound].Cue;

    /// <summary>Options for a sound placed in the world: its emitter, whether it is the local player's, and its dimension.</summary>
    private static PlayOptions World(string identity, int dimension, bool self) =>
        new PlayOptions { Emitter = identity, IsSelf = self, Dimension = dimension };

    private static PlayOptions[] BuildSections()
    {
        var sections = new PlayOptions[FrameBootScreen.Groups];
        for (var i = 0; i < sections.Length; i++)
        {
            // Pitch climbs 0.08 per section: 0.88, 0.96, 1.04, 1.12, 1.20 for indices 0 to 4. Any
            // other index throws.
            sections[i] = new PlayOptions { IsSelf = true, Pitch = 0.88f + 0.08f * i };
        }
        return sections;
    }

    /// <summary>The emitter identity of one unit.</summary>
    internal static string Identity(FrameUnit unit) => "exo-" + unit.Record.Thrower + "-" + unit.Record.ThrowId;
}
