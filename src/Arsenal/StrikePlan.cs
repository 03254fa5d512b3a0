using System;
using ForgeCore;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The shape, the spacing and the arrival of a strike, none of it imported from the game. Every
/// client derives the same plan from the summoner and the shot, so the volley lands as one however
/// many shells it is.
/// </summary>
internal static class StrikePlan
{
    // How far a creeping barrage's shells stray sideways, and a cluster's bomblets across their line.
    private const float RowRoll = 1.2f;
    private const float ClusterScatter = 1.5f;

    /// <summary>The model a kind's shells are shown with.</summary>
    public static ShellLook Look(StrikeKind kind) => kind switch
    {
        StrikeKind.Cluster => ShellLook.Bomblet,
        StrikeKind.Gas => ShellLook.Canister,
        StrikeKind.Stasis => ShellLook.Emitter,
        StrikeKind.Precision => ShellLook.Precision,
        StrikeKind.Hunter => ShellLook.Hunter,
        StrikeKind.Incendiary => ShellLook.Incendiary,
        _ => ShellLook.Shell,
    };

    /// <summary>
    /// Everywhere the volley lands, relative to its target, and when each shell arrives.
    /// </summary>
    public static PlannedShell[] Build(StrikeSpec spec, uint seed)
    {
        // One stream per volley; the draw order below fixes every position, so adding or
        // reordering a Next call changes every client's layout at once.
        var lcg = new Lcg(seed);
        switch (spec.Kind)
        {
            case StrikeKind.Precision:
            case StrikeKind.Incendiary:
            case StrikeKind.Gas:
            case StrikeKind.Stasis:
                return [new PlannedShell(0, 0, 0)];

            case StrikeKind.Area:
                {
                    var shells = new PlannedShell[spec.Shells];
                    for (var i = 0; i < shells.Length; i++)
                    {
                        // A uniform point in the disc, the clock one shell later than the last but
                        // bent aside a little, so a barrage does not land on a steady beat.
                        var angle = lcg.Next() * MathF.PI * 2;
                        // The square root keeps points even over the disc area; without it shells
                        // would crowd the centre.
                        var distance = spec.Spread * MathF.Sqrt(lcg.Next());
                        // A single shell lands at zero; dividing by Shells - 1 would otherwise be
                        // zero.
                        var clock = shells.Length == 1 ? 0 : spec.Duration * i / (shells.Length - 1);
                        // The first shell takes no jitter and draws none, so it always opens the
                        // barrage at zero.
                        var jitter = shells.Length == 1 || i == 0
                            ? 0
                            : (lcg.Next() - 0.5f) * spec.Duration / shells.Length * 0.6f;
                        shells[i] = new PlannedShell(
                            MathF.Cos(angle) * distance,
                            MathF.Sin(angle) * distance,
                            Math.Clamp(clock + jitter, 0, spec.Duration));
                    }
                    return shells;
                }

            case StrikeKind.Creeping:
                {
                    // One salvo a row, each row a lift further forward.
                    var shells = new PlannedShell[spec.Rows * spec.Shells];
                    for (var row = 0; row < spec.Rows; row++)
                        for (var column = 0; column < spec.Shells; column++)
                        {
                            // The fan spreads by its width, and the rows walk forward by their
                            // length, each shell falling where it falls.
                            var across = spec.Shells == 1
                                ? 0
                                : spec.Width * ((float)column / (spec.Shells - 1) - 0.5f);
                            // Each column draws three values in this order: sideways roll, forward
                            // roll, then timing.
                            var rolled = (lcg.Next() - 0.5f) * RowRoll;
                            shells[row * spec.Shells + column] = new PlannedShell(
                                across + rolled,
                                row * spec.Length + (lcg.Next() - 0.5f),
                                row * spec.RowInterval + lcg.Next() * 0.25f);
                        }
                    return shells;
                }

            case StrikeKind.Cluster:
                {
                    // Bomblets spaced along the fall's length, one after another.
                    var shells = new PlannedShell[spec.Shells];
                    for (var i = 0; i < shells.Length; i++)
                    {
                        var along = shells.Length == 1
                            ? 0
                            : spec.Length * ((float)i / (shells.Length - 1) - 0.5f);
                        // Bomblets arrive evenly across Duration, end to end: 10 bomblets over 1.5
                        // s land one every 1/6 s.
                        var clock = shells.Length == 1 ? 0 : spec.Duration * i / (shells.Length - 1);
                        shells[i] = new PlannedShell(along, (lcg.Next() - 0.5f) * ClusterScatter, clock);
                    }
                    return shells;
                }

            default:
                return [];
        }
    }

    /// <summary>
    /// The unit direction the strike comes in from, set by the shot.
    /// </summary>
    public static (float X, float Y) ApproachSide(ulong summoner, uint throwId)
    {
        // The same seed as the volley's first draw, so the approach and the layout share one
        // stream start.
        var angle = new Lcg(Seed(summoner, throwId)).Next() * MathF.PI * 2;
        return (MathF.Cos(angle), MathF.Sin(angle));
    }

    /// <summary>
    /// The volley's seed, from the summoner's account and the shot's counter.
    /// </summary>
    public static uint Seed(ulong summoner, uint throwId)
    {
        var hash = Fnv.Mix32(2166136261u, summoner);
        return Fnv.Mix32(hash, throwId);
    }

    /// <summary>
    /// A linear congruential stream (the Numerical Recipes constants): never a zero state, so a seed
    /// of zero still rolls.
    /// </summary>
    internal struct Lcg(uint seed)
    {
        /// <summary>
        /// A zero seed is swapped for a fixed nonzero state so that every seed yields a stream.
        /// </summary>
        private uint _state = seed == 0 ? 0x9E3779B9 : seed;

        internal float Next()
        {
            _state = _state * 1664525 + 1013904223;
            // Keeps the top 24 bits, which fit a float exactly, giving [0, 1) and never 1.
            return (_state >> 8) * (1f / (1 << 24));
        }
    }
}
