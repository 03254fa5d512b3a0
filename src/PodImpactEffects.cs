/*
 * Plays the dust and debris burst of a landing pod from two particle channels taken from a
 * bundle's pod-impact pool. Load must succeed first and only does work once. Until then, or while
 * either channel lacks room for a full burst, Play does nothing. Each burst spreads its particles
 * evenly in a ring on the ground, scaled by the pod's size.
 */
using ForgeCore;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance;

internal static class PodImpactEffects
{
    internal const int DustCapacity = 384;
    internal const int DebrisCapacity = 96;
    private const int DustCount = 48;
    private const int DebrisCount = 12;
    private static ParticleChannel _dust, _debris;

    internal static void Load(BundleHandle bundle)
    {
        if (_dust != null) return;
        var pool = ParticlePool.Register(bundle, "pod-impact");
        if (pool == null) throw new System.InvalidOperationException(
            "the bundle has no pod-impact prefab");
        var dust = OrdnanceFx.Channel(pool, "dust-ring", DustCapacity);
        var debris = OrdnanceFx.Channel(pool, "debris-puffs", DebrisCapacity);
        OrdnanceFx.Look(bundle, dust, "vfx-mist", FxBlend.Lit);
        OrdnanceFx.Look(bundle, debris, "vfx-mist", FxBlend.Lit);
        if (!pool.Warm())
            throw new System.InvalidOperationException(
                "the impact systems could not be made");
        // Channels are stored only after warming succeeds, so a failed Load leaves Play inert and
        // a later Load can try again.
        _dust = dust;
        _debris = debris;
    }

    internal static void Play(Vector3 ground, Vector3 podSize)
    {
        // Both channels must have room for a full burst, so dust and debris are emitted together
        // or not at all.
        if (_dust == null || _debris == null ||
            !OrdnanceFx.Room(_dust, DustCount) ||
            !OrdnanceFx.Room(_debris, DebrisCount)) return;
        float scale = OrdnanceFx.ScaleOf(podSize);
        Emit(_dust, ground, scale, DustCount, 0.25f, 2.4f, 1.5f, 0.5f,
            new Color(0.52f, 0.46f, 0.37f, 0.42f));
        Emit(_debris, ground, scale, DebrisCount, 2.2f, 3.2f, 0.75f, 0.14f,
            new Color(0.36f, 0.32f, 0.26f, 0.7f));
    }

    private static void Emit(ParticleChannel particles, Vector3 ground,
        float scale, int count, float up, float speed, float lifetime,
        float size, Color colour)
    {
        for (int i = 0; i < count; i++)
        {
            // Angles step evenly around the circle with a little jitter; with 48 dust particles
            // each step is 2π/48, about 0.13 radians, plus up to ±0.06.
            float angle = i * (FullTurn / count) +
                          UnityEngine.Random.Range(-0.06f, 0.06f);
            Vector3 direction = new Vector3(Mathf.Cos(angle), 0f,
                Mathf.Sin(angle));
            // Particles start 0.45 of the scale out from the impact point and 0.05 above it, and
            // move outward at speed and upward at up, both multiplied by scale.
            particles.Emit(ground + direction * (scale * 0.45f) +
                    Vec.Up * 0.05f,
                (direction * speed + Vec.Up * up) * scale,
                size * scale * UnityEngine.Random.Range(0.8f, 1.2f),
                lifetime * UnityEngine.Random.Range(0.8f, 1.15f), colour, 1);
        }
    }

    private const float FullTurn = Mathf.PI * 2f;
}
