/*
 * Holds a shell's look: a burrow spec and lifetime that are checked when constructed, plus a head
 * model, scale, facing, gun, look id and dive curve that can be set freely afterwards.
 */
using System;
using ForgeVisual;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;

namespace ForgeOrdnance;

public sealed class OrdnanceShellAppearance
{
    public OrdnanceShellAppearance(BurrowSpec burrow, float lifetime)
    {
        Burrow = burrow ??
            throw new ArgumentNullException(nameof(burrow));
        string problem = burrow.Problem();
        if (problem != null)
            throw new ArgumentException(problem + ".", nameof(burrow));
        // Zero is allowed; negative, NaN and infinite lifetimes are rejected.
        if (!float.IsFinite(lifetime) || lifetime < 0)
            throw new ArgumentException(
                "Lifetime must be 0 or more.", nameof(lifetime));
        Lifetime = lifetime;
    }

    public BurrowSpec Burrow { get; }
    public float Lifetime { get; }
    public float HeadScale { get; set; } = 1.0f;
    /// <summary>
    /// By default the head is turned half a turn about the vertical axis.
    /// </summary>
    public Quaternion HeadFront { get; set; } =
        Quaternion.Euler(0f, 180f, 0f);
    public ModelHandle Head { get; set; }
    public string Gun { get; set; }
    public string LookId { get; set; } = "";
    public Func<float, float> Dive { get; set; }
}
