using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;
using UnityEngine;

namespace ForgeOrdnance;

/// <summary>One custom deployable's animated look: the model's part names for the four named
/// parts plus the barrel assembly, the world scale, the burrow timing and the motion settings.</summary>
public sealed class TurretLookSpec {
    public string Base { get; set; } = "base";
    public string Yaw { get; set; } = "yaw";
    public string Head { get; set; } = "head";
    public string Muzzle { get; set; } = "muzzle";
    public string Barrel { get; set; } = "barrel";
    public float WorldScale { get; set; } = 1f;
    /// <summary>
    /// The default burrow turns in 0.8 seconds; other burrow fields keep their own defaults.
    /// </summary>
    public BurrowSpec Burrow { get; set; } = new() { TurnSeconds = 0.8f };
    public TurretMotionSpec Motion { get; set; } = new();

    internal string Problem() {
        // Burrow and motion are checked before the part names, so only the first problem found is
        // reported.
        if (Burrow == null) { return "Burrow is missing"; }
        var burrow = Burrow.Problem();
        if (burrow != null) { return burrow; }

        if (Motion == null) { return "Motion is missing"; }
        var motion = Motion.Problem();
        if (motion != null) { return motion; }

        // The four required parts must be named and distinct; the barrel must not reuse one of them.
        string[] names = [Base, Yaw, Head, Muzzle];
        foreach (var n in names) { if (string.IsNullOrWhiteSpace(n)) { return "a part name is empty"; } }
        // Names compare by ordinal, so names differing only in case count as distinct. Barrel is
        // not checked for emptiness here, only against the four names.
        if (new HashSet<string>(names, StringComparer.Ordinal).Count != names.Length
            || Array.IndexOf(names, Barrel) >= 0) {
            return "two parts have the same name";
        }

        // The range is inclusive: 0.1 and 5 are both accepted.
        if (!float.IsFinite(WorldScale) || WorldScale < 0.1f || WorldScale > 5f) {
            return "WorldScale must be between 0.1 and 5";
        }
        return null;
    }
}

/// <summary>Scan, recoil and barrel spin settings of a deployable, each checked against its
/// allowed range.</summary>
public sealed class TurretMotionSpec {
    public float ScanDegrees { get; set; } = 25f;
    public float ScanSeconds { get; set; } = 7f;
    public float Recoil { get; set; } = 0.03f;
    public float Kick { get; set; } = 1f;
    public float MaxRecoil { get; set; } = 0.08f;
    public float RecoilReturn { get; set; } = 12f;
    public float SpinDownSeconds { get; set; } = 0.9f;

    /// <summary>
    /// BarrelRecoil and BarrelSpin default to 0, which their ranges allow.
    /// </summary>
    public float BarrelRecoil { get; set; }

    public float BarrelSpin { get; set; }

    /// <summary>
    /// Checks run in this order and the first failure is returned, so a spec with several bad
    /// fields reports one at a time.
    /// </summary>
    public string Problem()
        => Check(nameof(ScanDegrees), ScanDegrees, 0f, 80f)
        ?? Check(nameof(ScanSeconds), ScanSeconds, 1f, 30f)
        ?? Check(nameof(Recoil), Recoil, 0f, 0.5f)
        ?? Check(nameof(Kick), Kick, 0f, 20f)
        ?? Check(nameof(MaxRecoil), MaxRecoil, 0f, 0.5f)
        ?? Check(nameof(RecoilReturn), RecoilReturn, 1f, 60f)
        ?? Check(nameof(BarrelRecoil), BarrelRecoil, 0f, 0.5f)
        ?? Check(nameof(BarrelSpin), BarrelSpin, 0f, 5000f)
        ?? Check(nameof(SpinDownSeconds), SpinDownSeconds, 0.05f, 5f);

    internal static string Check(string field, float v, float min, float max)
        => !float.IsFinite(v) || v < min || v > max ? $"{field} must be between {min} and {max}" : null;
}

/// <summary>Named deployable look specs. Registration is total — a spec that fails a check gets
/// no id and no partial state. The network key is the id's FNV hash; 0 is reserved.</summary>
internal sealed class TurretLookBook {
    private readonly Dictionary<string, TurretLookSpec> _byId = new(StringComparer.Ordinal);
    private readonly Dictionary<uint, string> _byKey = [];

    // A look id is Pack:item made of letters, digits, '_', '-', '.' and the separator.
    internal static bool IsLookId(string id)
        => PackItem.TrySplit(id, out _, out _)
            && id.All(c => c is ':' or >= 'a' and <= 'z' or >= 'A' and <= 'Z'
                or >= '0' and <= '9' or '_' or '-' or '.');

    // Null on success; otherwise the reason the look was refused.
    internal string Register(string lookId, TurretLookSpec spec) {
        if (!IsLookId(lookId)) { return $"the look id must be written Pack:item (letters, digits, '_', '-', '.')"; }
        if (spec == null) { return "no spec was given"; }
        var problem = spec.Problem();
        if (problem != null) { return problem; }
        // Every cheap check runs before the hash, and nothing is stored until all have passed, so
        // a refusal leaves both maps unchanged.
        if (_byId.ContainsKey(lookId)) { return "the look is already registered"; }

        var key = Fnv.Hash32(lookId);
        // Key 0 is reserved, and a hash collision refuses the newcomer; the look registered first
        // keeps the key.
        if (key == 0u || _byKey.ContainsKey(key)) {
            return "the look id has the same network key as another registered look; choose another name";
        }

        // Both maps are filled together; _byKey must stay the reverse of _byId for TryGetByKey to
        // resolve network keys.
        _byId.Add(lookId, spec);
        _byKey.Add(key, lookId);
        return null;
    }

    internal bool IsRegistered(string lookId) => _byId.ContainsKey(lookId);

    /// <summary>
    /// KeyOf works for any id, registered or not, and may return 0 or a colliding key.
    /// </summary>
    internal static uint KeyOf(string lookId) => Fnv.Hash32(lookId);

    internal bool TryGet(string lookId, out TurretLookSpec spec) => _byId.TryGetValue(lookId, out spec);

    internal bool TryGetByKey(uint key, out string lookId) => _byKey.TryGetValue(key, out lookId);
}
