using System.Text.Json;
using ForgeCore;
using ForgeUI;

namespace ForgeOrdnance;

/// How one ordnance arrives: for a while it waits on its spot, then its lids
/// unlatch and hang open, and it rises into place; later it turns back and sinks.
/// All timings are in seconds.
public sealed class BurrowSpec
{
    /// The pad, as a multiple of its drawing.
    public float BaseScale { get; set; } = 1f;
    /// Waiting, pad on the ground, rim flush.
    public float BurrowSeconds { get; set; } = 0.6f;
    /// Beat after the unlatch, before the lids hang.
    public float HoldSeconds { get; set; } = 0.3f;
    /// <summary>
    /// Checked between 0 and 20 at load.
    /// </summary>
    public float LidSpeed { get; set; } = 4f;
    /// How far each lid is raised off its latch, at its peak.
    public float LidLift { get; set; } = 5f;
    /// <summary>
    /// Checked between 0 and 3000 at load.
    /// </summary>
    public float LidSpin { get; set; } = 540f;
    /// The rest pose, hanging open.
    public float LidRestSeconds { get; set; } = 1.5f;
    /// … back to latched.
    public float LidClearSeconds { get; set; } = 0.35f;
    /// <summary>
    /// The only rise field with a floor above zero, 0.1; RiseSeconds may be zero, which makes the
    /// rise jump straight to full.
    /// </summary>
    public float RiseHeight { get; set; } = 1.6f;
    public float RiseSeconds { get; set; } = 1.2f;
    /// The turn level after the rise. Zero means no turn: the pose reads level throughout.
    public float TurnSeconds { get; set; }
    public float LeaveSeconds { get; set; } = 0.8f;

    /// Rise plus turn: how long each half of the pose takes.
    public float HeadSeconds => RiseSeconds + TurnSeconds;

    /// The first field out of its range, with why; null when all are in range.
    internal System.Nullable<System.ValueTuple<string, string>> Check()
    {
        // Fields are checked in declaration order and only the first failure is reported, so
        // fixing one may reveal the next.
        return OutOfRange("BaseScale", BaseScale, 0.2f, 6f) ?? OutOfRange("BurrowSeconds", BurrowSeconds, 0.2f, 3f) ?? OutOfRange("HoldSeconds", HoldSeconds, 0f, 3f) ?? OutOfRange("LidSpeed", LidSpeed, 0f, 20f) ?? OutOfRange("LidLift", LidLift, 0f, 20f) ?? OutOfRange("LidSpin", LidSpin, 0f, 3000f) ?? OutOfRange("LidRestSeconds", LidRestSeconds, 0f, 10f) ?? OutOfRange("LidClearSeconds", LidClearSeconds, 0f, 3f) ?? OutOfRange("RiseHeight", RiseHeight, 0.1f, 6f) ?? OutOfRange("RiseSeconds", RiseSeconds, 0f, 6f) ?? OutOfRange("TurnSeconds", TurnSeconds, 0f, 3f) ?? OutOfRange("LeaveSeconds", LeaveSeconds, 0.2f, 3f);
    }

    /// <summary>
    /// Field name, a space, then the reason, as one line.
    /// </summary>
    public string? Problem()
    {
        var fault = Check();
        return fault is null ? null : fault.Value.Item1 + " " + fault.Value.Item2;
    }

    /// <summary>
    /// Keep this list in step with the properties and with Check; it is not derived from them.
    /// </summary>
    public static readonly string[] Fields =
    [
        "BaseScale", "BurrowSeconds", "HoldSeconds", "LidSpeed", "LidLift", "LidSpin",
        "LidRestSeconds", "LidClearSeconds", "RiseHeight", "RiseSeconds", "TurnSeconds",
        "LeaveSeconds"
    ];

    /// <summary>
    /// Read a <c>"burrow"</c> object. <paramref name="defaults" /> fills what the
    /// payload doesn't say. A value out of its range is rejected at load.
    /// </summary>
    public static BurrowSpec Parse(JsonElement payload, BurrowSpec? defaults = null)
    {
        // The wide bounds only let any finite number through here; the real ranges are applied by
        // Check afterwards.
        float N(string field, float fallback)
            => (float)StrictJson.Number(payload, "", field, fallback, -1e9, 1e9);

        // Defaults are read, never changed; a new spec is always built.
        var b = defaults ?? new BurrowSpec();
        var spec = new BurrowSpec
        {
            BaseScale = N("BaseScale", b.BaseScale),
            BurrowSeconds = N("BurrowSeconds", b.BurrowSeconds),
            HoldSeconds = N("HoldSeconds", b.HoldSeconds),
            LidSpeed = N("LidSpeed", b.LidSpeed),
            LidLift = N("LidLift", b.LidLift),
            LidSpin = N("LidSpin", b.LidSpin),
            LidRestSeconds = N("LidRestSeconds", b.LidRestSeconds),
            LidClearSeconds = N("LidClearSeconds", b.LidClearSeconds),
            RiseHeight = N("RiseHeight", b.RiseHeight),
            RiseSeconds = N("RiseSeconds", b.RiseSeconds),
            TurnSeconds = N("TurnSeconds", b.TurnSeconds),
            LeaveSeconds = N("LeaveSeconds", b.LeaveSeconds),
        };
        // A spec that fails is thrown away, never returned half-checked.
        var why = spec.Check();
        if (why is not null)
            throw new StrictJsonException(why.Value.Item1, why.Value.Item2);
        return spec;
    }

    internal static System.Nullable<System.ValueTuple<string, string>> OutOfRange(string field, float v, float min, float max)
        => float.IsFinite(v) && v >= min && v <= max ? null : new(field, "must be between " + min + " and " + max + ".");
}
