/*
 * Text commands for inspecting loaded call-ins, player loadouts, arrivals, heavy weapon racks and
 * frame suits, and for placing ordnance or boarding and leaving a suit. The read commands pull
 * from shared static sources (OrdnanceApi, Plugin.Session, FrameWorld) and write one line per
 * item, joined by newlines. Placement hands off to OrdnanceApi.Place and suit commands to
 * FrameWorld.Request, then report the outcome or the request made. PlaceAhead and BoardSuit derive
 * their target from the local player's position.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeOrdnance.Arsenal;
using ForgeOrdnance.Frames;
using SNetwork;
using System.Text;
using UnityEngine;

namespace ForgeOrdnance;

// Inspection and host-side placement commands; each returns its result as text.
public static class OrdnanceControl
{
    public static string List()
    {
        var status = new StringBuilder();
        foreach (OrdnanceDefinition definition in OrdnanceApi.Definitions)
        {
            // A separator is added only between entries, so there is no trailing newline; an empty
            // set gives the fixed message instead.
            if (status.Length > 0) status.Append('\n');
            status.Append(definition.Id).Append(" payload=").Append(definition.PayloadType)
                  .Append(" name=").Append(OrdnanceApi.DisplayName(definition));
        }
        return status.Length == 0 ? "no call-ins loaded" : status.ToString();
    }

    public static string Loadouts()
    {
        var status = new StringBuilder();
        // The rules header is written first either way, and the players are listed even when the
        // rules are not yet known.
        status.Append(LobbyRules.TryCurrent(out var rules, out var level)
            ? "rules level=" + level + " LobbyPicker=" + rules.LobbyPicker + " CallMenu=" + rules.CallMenu
            : "rules not known yet");
        SlotBook book = Plugin.Session.Book;
        foreach (ulong holder in book.Players)
        {
            status.Append("\nplayer ").Append(holder).Append(':');
            foreach (uint throwId in book.LoadoutOf(holder))
            {
                var known = OrdnanceApi.TryGetDefinition(throwId, out OrdnanceDefinition definition);
                // Uses are looked up at the current Time.time; ids with no loaded definition print
                // as 8-digit hex, so 255 prints as 000000ff.
                book.TryGet(holder, throwId, Time.time, out int uses, out _);
                status.Append(' ').Append(known ? definition.Id : throwId.ToString("x8")).Append("(uses ").Append(uses).Append(')');
            }
        }
        return status.ToString();
    }

    /// <summary>
    /// Each arrival prints through its own ToString, one per line.
    /// </summary>
    public static string Arrivals() =>
        Plugin.Session.Arrivals.Count != 0 ? string.Join("\n", Plugin.Session.Arrivals) : "no arrivals";

    // Host only: places one call-in at a position, with optional Field=number overrides.
    public static string Place(string id, float x, float y, float z, float yaw = 0f,
        string arrival = "drop", string overrides = "")
    {
        // The host check comes first, so non-hosts are refused before any argument is parsed.
        if (!SNet.IsMaster) return "refused: only the host places ordnance";
        // Trimmed and lowercased, so " Direct " selects direct.
        string mode = arrival.Trim().ToLowerInvariant();
        if (mode != "drop" && mode != "direct") return "refused: arrival must be drop or direct";
        var chosen = mode == "direct" ? OrdnanceArrivalMode.Direct : OrdnanceArrivalMode.Drop;
        var values = new Dictionary<string, double>();
        // "Radius=4.5;Count=2" gives Radius 4.5 and Count 2. Empty pieces from a trailing ';' are
        // skipped, invariant culture needs "4.5" rather than "4,5", a repeated field keeps its
        // last value, and any malformed pair refuses the whole call.
        foreach (string pair in overrides.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=');
            if (parts.Length != 2 || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double number))
                return "refused: overrides must read Field=number;Field=number";
            values[parts[0].Trim()] = number;
        }
        // An empty override map is passed as null rather than as an empty dictionary.
        bool placed = OrdnanceApi.Place(id, new Vector3(x, y, z), yaw, chosen, out string reason,
            -1, values.Count == 0 ? null : values);
        return (placed ? "placed " : "refused: ") +
            (placed ? id + " at " + x + "," + y + "," + z + " yaw " + yaw + " " + chosen : reason);
    }

    public static string PlaceAhead(string id, float metres = 6f, string arrival = "drop",
        string overrides = "")
    {
        Player.PlayerAgent local = Players.Local;
        if (local == null) return "refused: no local player";
        // The camera's facing is used when a camera exists, otherwise the body rotation; it is
        // then flattened so the spot stays at the player's height.
        Vector3 forward = local.FPSCamera != null
            ? local.FPSCamera.transform.forward : local.Rotation * Vec.Forward;
        forward.y = 0f;
        // Looking straight down leaves a near-zero vector after flattening (squared length under
        // 0.0001), so Vec.Forward is used instead.
        forward = Vec.SqrLength(forward) < 0.0001f ? Vec.Forward : forward.normalized;
        Vector3 spot = local.Position + forward * metres;
        // The yaw comes from the flattened direction: facing (1,0,0) gives yaw 90. Host checks
        // happen inside Place.
        return Place(id, spot.x, spot.y, spot.z, Quaternion.LookRotation(forward).eulerAngles.y,
            arrival, overrides);
    }

    // Heavy weapon racks as the arsenal describes them.
    public static string Racks() => HeavyWeapons.Describe();

    // Every frame unit with its state, pilot and magazine.
    public static string Suits()
    {
        IReadOnlyList<FrameUnit> units = FrameWorld.All;
        if (units.Count == 0) return "no suits";
        Player.PlayerAgent local = Players.Local;
        // Falls back to 0 when there is no local network player; the pilot tag is written only
        // when HasPilot is set.
        ulong localLookup = SNet.LocalPlayer?.Lookup ?? 0;
        StringBuilder status = new();
        for (int i = 0; i < units.Count; i++)
        {
            FrameRecord record = units[i].Record;
            if (i > 0) status.Append('\n');
            // "0.#" prints 12.0 as "12" and 12.34 as "12.3".
            status.Append("suit ").Append(record.ThrowId).Append(' ').Append(record.State)
                .Append(record.HasPilot ? (record.Pilot == localLookup ? " pilot=local" : " pilot=other") : "")
                .Append(" armor=").Append(record.Armor.ToString("0.#"))
                .Append(" magazine=").Append(record.Magazine).Append(" reserve=").Append(record.Reserve)
                .Append(" at ").Append(record.X.ToString("0.0")).Append(',')
                .Append(record.Y.ToString("0.0")).Append(',').Append(record.Z.ToString("0.0"));
            // Distance is added only while the local player exists and has not been collected.
            if (local != null && !local.WasCollected)
                status.Append(" distance=").Append(Vector3.Distance(local.Position,
                    new Vector3(record.X, record.Y, record.Z)).ToString("0.0"));
        }
        return status.ToString();
    }

    // Boards the nearest idle suit as the local player.
    public static string BoardSuit()
    {
        FrameUnit unit = NearestSuit(FrameState.Idle);
        if (unit is null) return "no idle suit";
        // The reply reports that the request was sent, not that boarding succeeded.
        FrameWorld.Request(unit, FrameRequestKind.Enter, 0, 0, 0);
        return "board asked suit " + unit.Record.ThrowId;
    }

    // Steps the local pilot out of whatever suit they hold.
    public static string ExitSuit()
    {
        // A missing local player looks up pilot 0.
        FrameUnit unit = FrameWorld.PilotUnit(SNet.LocalPlayer?.Lookup ?? 0);
        if (unit is null) return "not in a suit";
        FrameWorld.Request(unit, FrameRequestKind.Exit, 0, 0, 0);
        return "exit asked suit " + unit.Record.ThrowId;
    }

    /// <summary>
    /// A linear scan over all units; the strict comparison keeps the first unit found on a tie.
    /// Returns null when there is no local player or no unit is in the given state.
    /// </summary>
    private static FrameUnit NearestSuit(FrameState state)
    {
        Player.PlayerAgent local = Players.Local;
        if (local == null) return null;
        FrameUnit best = null;
        float bestDistance = float.MaxValue;
        foreach (FrameUnit unit in FrameWorld.All)
        {
            FrameRecord record = unit.Record;
            if (record.State != state) continue;
            float distance = Vector3.Distance(local.Position, new Vector3(record.X, record.Y, record.Z));
            if (distance >= bestDistance) continue;
            best = unit;
            bestDistance = distance;
        }
        return best;
    }
}
