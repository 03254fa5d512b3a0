using System;
using System.Collections.Generic;
using System.IO;
using ForgeCore;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

/// <summary>
/// The heavy arsenal's models and effect looks, fetched from ForgeVisual. One pack holds the shells, bombs, canisters,
/// the emitter, and the pilot rocket and grenade. Each effect look has its own sprite sheet, registered as "Arsenal:&lt;look&gt;".
/// Nothing here throws: a failed load is logged once (ErrorOnce), and the items still run without their models and looks.
/// </summary>
internal static class ArsenalArt
{
    /// <summary>
    /// The path is relative; it is handed to Bundles.Register together with the pack name.
    /// </summary>
    internal const string BundleFile = "Arsenal/forge-ordnance-arsenal.bundle";
    internal const string Pack = "Arsenal";
    /// <summary>
    /// A half turn about the up axis, so a model built facing the other way faces forward.
    /// </summary>
    internal static readonly Quaternion FrontToForward = Quaternion.Euler(0f, 180f, 0f);

    /// <summary>
    /// Tips a model whose nose points along one axis to point straight down; NoseAlong then swings
    /// that down-pointing nose onto the heading.
    /// </summary>
    internal static readonly Quaternion NoseDown = Quaternion.Euler(-90f, 0f, 0f);
    /// <summary>
    /// Set on the first read of Sheets, so TakeSheets runs at most once, even when it fails.
    /// </summary>
    private static bool _tried;
    private static ForgeVisual.BundleHandle? _pack;
    private static ArsenalSheets? _sheets;
    internal static ModelHandle? Shell, ShellPrecision, ShellHunter, ShellIncendiary, Bomblet, Canister, Emitter, Rocket, Grenade;

    private static readonly Dictionary<string, ModelHandle> Weapons = new(StringComparer.Ordinal);

    /// <summary>Turns a round's nose along its heading.</summary>
    internal static Quaternion NoseAlong(Vector3 heading) => Quaternion.FromToRotation(Vec.Down, heading.normalized) * NoseDown;

    internal static BundleHandle? Bundle { get; private set; }

    /// <summary>
    /// Stays non-empty until the sheets load; an empty string means the art loaded, otherwise it
    /// holds the reason.
    /// </summary>
    internal static string? Failure { get; private set; } = "the level has not been built yet";

    internal static ArsenalSheets? Sheets
    {
        // The sheets are taken lazily, on first use, and only after Register has set the pack.
        get { if (!_tried) { _tried = true; TakeSheets(); } return _sheets; }
    }

    internal static ModelHandle?[] ShellLooks => [Shell, ShellPrecision, ShellHunter, ShellIncendiary, Bomblet, Canister, Emitter];

    /// <summary>Fetches the models from the pack at plugin load.</summary>
    internal static void Register()
    {
        try
        {
            // A null from ForgeVisual becomes an exception, so the catch below logs it once with
            // the rest.
            var pack = Bundles.Register("EvtaNix.ForgeOrdnance", Pack, BundleFile)
                ?? throw new InvalidDataException($"ForgeVisual refused {BundleFile} (see its error above).");
            Shell = Model("shell"); ShellPrecision = Model("shell-precision"); ShellHunter = Model("shell-hunter"); ShellIncendiary = Model("shell-incendiary");
            Rocket = Model("rocket"); Grenade = Model("grenade-40");
            Bomblet = Model("bomblet"); Canister = Model("gas-canister"); Emitter = Model("stasis-emitter");
            // Set only after every model is found, so TakeSheets never reads from a pack with
            // missing models.
            _pack = pack;
            // The turret looks are registered after the pack, using the same lookup, which throws
            // on a missing model.
            ArsenalTurrets.Register(Model);

            ModelHandle Model(string name) => pack.TryModel(name, out var model) ? model : throw new InvalidDataException($"{BundleFile} has no model {name}.");
        }
        catch (Exception ex)
        {
            Failure = ex.ToString();
            Plugin.Logger.ErrorOnce($"Arsenal art could not be registered; strikes, heavy weapons and turrets work without their models and effect looks: {ex}");
        }
    }

    /// <summary>
    /// Checks that a weapon's ForgeVisual model is registered, and keeps it if so. Returns null when the model is
    /// registered, otherwise the reason it is not.
    /// </summary>
    internal static string? CheckWeaponModel(string id)
    {
        // A model already kept is accepted without a second lookup; only found models are stored,
        // so a missing one is looked up again on each check.
        if (Weapons.ContainsKey(id)) return null;
        var model = Models.Get(id);
        if (model is null) return $"no ForgeVisual model {id} is registered (its pack must be registered in its plugin's Load).";
        Weapons.Add(id, model);
        return null;
    }

    internal static ModelHandle? Weapon(string id) => Weapons.TryGetValue(id, out var model) ? model : null;

    /// <summary>
    /// Readies the models. On the level's first build it also prepares the strike effects. If that fails, the failure
    /// is logged once and the effects are built at the first strike instead.
    /// </summary>
    internal static void Load(IEnumerable<ModelHandle?> models, bool firstThisLevel)
    {
        // Reading Ready on each model readies it; null entries are skipped.
        foreach (var model in models) _ = model?.Ready;
        // The strike effects need the sheets, and they are prepared only on the level's first
        // build.
        if (Sheets is null || !firstThisLevel) return;
        try { StrikeBursts.Prepare(); }
        catch (Exception ex) { Plugin.Logger.ErrorOnce($"Building the strike effects at level load failed; they are built at the first strike instead: {ex}"); }
    }

    private static void TakeSheets()
    {
        // With no pack, _sheets stays null and Failure keeps its last reason.
        if (_pack is null) return;
        var bundle = _pack;
        try
        {
            _sheets = new ArsenalSheets
            {
                Smoke = Sheet("smoke", "vfx-smoke", 5, 3, FxBlend.Lit, sheddable: true),
                Fireball = Sheet("fireball", "vfx-fireball", 8, 8, FxBlend.Add),
                Flare = Sheet("flare", "vfx-flare", 1, 1, FxBlend.Add),
                Ring = Sheet("ring", "vfx-ring", 1, 1, FxBlend.Add),
                Scorch = Sheet("scorch", "vfx-scorch", 1, 1, FxBlend.Lit),
                Streak = Sheet("streak", "vfx-streak", 1, 1, FxBlend.Add),
                Glow = Sheet("glow", "vfx-glow", 1, 1, FxBlend.Add),
                Spark = Sheet("spark", "vfx-spark", 1, 1, FxBlend.Lit),
            };
            // Bundle is published only once every sheet has registered, so a partial set is never
            // seen.
            Bundle = bundle;
            Failure = "";
        }
        catch (Exception ex)
        {
            // One missing texture drops the whole set, so effects never mix sheets with gaps.
            _sheets = null;
            Failure = ex.ToString();
            Plugin.Logger.ErrorOnce($"Arsenal art could not be loaded; strikes and heavy weapons work without their models and effect looks: {ex}");
        }

        // Columns by rows gives the frame count, for example 5 by 3 is 15 smoke frames and 8 by 8
        // is 64 fireball frames.
        SpriteSheet Sheet(string item, string texture, int columns, int rows, FxBlend blend, bool sheddable = false)
        {
            if (!bundle.TryTexture(texture, out var texture2D)) throw new InvalidDataException($"{BundleFile} has no effect texture {texture}.");
            return SpriteSheet.Register("EvtaNix.ForgeOrdnance", "Arsenal:" + item, texture2D, columns, rows, blend, sheddable)
                ?? throw new InvalidDataException($"ForgeVisual refused the sprite sheet Arsenal:{item} (see its error above).");
        }
    }

    /// <summary>
    /// Any look not listed, the plain one included, falls back to the plain shell.
    /// </summary>
    internal static ModelHandle? Look(ShellLook look) => look switch
    {
        ShellLook.Bomblet => Bomblet,
        ShellLook.Canister => Canister,
        ShellLook.Emitter => Emitter,
        ShellLook.Precision => ShellPrecision,
        ShellLook.Hunter => ShellHunter,
        ShellLook.Incendiary => ShellIncendiary,
        _ => Shell
    };
}

/// <summary>
/// The sprite sheets behind the strike effects, one per effect look.
/// </summary>
internal sealed class ArsenalSheets
{
    /// <summary>
    /// Filled all at once by TakeSheets; an instance exists only when every sheet registered.
    /// </summary>
    internal SpriteSheet Smoke = null!, Fireball = null!, Flare = null!, Ring = null!, Scorch = null!, Streak = null!, Glow = null!, Spark = null!;
    internal SpriteSheet[] All => [Smoke, Fireball, Flare, Ring, Scorch, Streak, Glow, Spark];
}
