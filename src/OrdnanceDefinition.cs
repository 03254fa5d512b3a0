/*
 * An immutable description of one ordnance: the constructor copies each argument into a get-only
 * property and derives the rest. Key is hashed from the id, a missing stats list becomes empty,
 * and BeamRgb picks the ordnance's own beam colour before its category's. SourceFile keeps the
 * file it came from.
 */
using System.Collections.Generic;
using System.Text.Json;
using ForgeCore;

namespace ForgeOrdnance;

public sealed class OrdnanceDefinition
{
    internal OrdnanceDefinition(
        string id,
        string name,
        string category,
        uint categoryBeam,
        string icon,
        string description,
        IReadOnlyList<Direction> code,
        double cooldown,
        int uses,
        double callInDelay,
        string payloadType,
        JsonElement payload,
        object parameters,
        string sourceFile,
        uint? beamColour = null,
        IReadOnlyList<OrdnanceStat>? stats = null,
        bool callable = true)
    {
        Id = id;
        Name = name;
        Category = category;
        CategoryBeamRgb = categoryBeam;
        Icon = icon;
        Description = description;
        Code = code;
        Cooldown = cooldown;
        Uses = uses;
        CallInDelay = callInDelay;
        PayloadType = payloadType;
        Payload = payload;
        Parameters = parameters;
        SourceFile = sourceFile;
        // Computed by Fnv.Hash32 from the id alone, so the same id always gives the same Key.
        Key = Fnv.Hash32(id);
        BeamColour = beamColour;
        // Stats is never null, even when the caller passes no list.
        Stats = stats ?? [];
        Callable = callable;
    }

    public IReadOnlyList<OrdnanceStat> Stats { get; }
    public string Id { get; }
    public string Name { get; }
    public bool Callable { get; }
    public string Category { get; }
    public uint CategoryBeamRgb { get; }
    public string Icon { get; }
    public string Description { get; }
    public IReadOnlyList<Direction> Code { get; }
    public double Cooldown { get; }
    public int Uses { get; }
    /// <summary>
    /// Only the exact value -1 means unlimited; zero or any other count is a limit.
    /// </summary>
    public bool Unlimited => Uses == UnlimitedUses;
    public double CallInDelay { get; }
    public string PayloadType { get; }
    public JsonElement Payload { get; }
    public object Parameters { get; }
    public string SourceFile { get; }
    public uint Key { get; }
    public const int UnlimitedUses = -1;
    /// <summary>
    /// The colour this ordnance's beam wears, or null when it takes its category's.
    /// </summary>
    public uint? BeamColour { get; }

    /// <summary>24-bit; its own colour if it gives one, else its category's.</summary>
    public uint BeamRgb => BeamColour ?? CategoryBeamRgb;
}
