using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>Plays the ordnance set's arrival cues, attached under an owning transform.</summary>
public static class OrdnanceArrivalSounds
{
    /// <summary>Cues the ordnance set must define.</summary>
    private static readonly string[] Cues = new[] { "drop.incoming", "drop.impact", "drop.debris", "drop.open", "drop.leave", "drop.open", "drop.unlatch" };

    /// <summary>
    /// The enum value is used as the index, so a value outside Cues throws
    /// IndexOutOfRangeException; a null owner throws before any cue plays.
    /// </summary>
    public static void Play(OrdnanceArrivalSound sound, Transform owner, int? dimension = null) =>
        OrdnanceCues.Attach(Cues[(int)sound], owner.gameObject, dimension, 0f);
}
