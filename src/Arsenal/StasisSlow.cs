/*
 * Keeps one slow-zone lease for each summoner and throw, and a new throw with the same id replaces
 * the old one. Every 0.25 s, while outlines are enabled, Tick re-scans each field. It holds an
 * aura and an outline on each visible enemy inside and drops the marks of enemies that left. A
 * field whose lease is no longer active is retired: the lease is disposed, its outlines are
 * removed, and failed speed writes are logged once.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using ForgeVisual;
using UnityEngine;

namespace ForgeOrdnance.Arsenal;

// Stasis field: a slow-zone lease on the enemies inside it, with an aura and an outline on each of them.
internal static class StasisSlow
{
    private const string Owner = "Forge Ordnance Arsenal stasis";
    private const float MarkEvery = 0.25f;
    private static readonly OutlineColor Blue = new(0.35f, 0.78f, 1f, 0.95f);
    private static readonly List<Field> Fields = new();

    private sealed class Field
    {
        internal ulong Summoner;
        internal uint ThrowId;
        internal SlowZoneLease Zone = null!;
        internal float NextMark;
        /// <summary>
        /// Marks are keyed by each enemy's native pointer. Inside and Left are scratch sets that
        /// are cleared on every pass.
        /// </summary>
        internal readonly Dictionary<IntPtr, Slowed> Marks = new();
        internal readonly HashSet<IntPtr> Inside = new();
        internal readonly List<IntPtr> Left = new();
    }

    private sealed class Slowed
    {
        internal OutlineHandle? Mark;
        internal int AuraKey;
    }

    internal static void Add(ulong summoner, uint throwId, Vector3 centre, float radius, float factor, float seconds)
    {
        // Replace any prior field from the same throw.
        Remove(summoner, throwId);
        // Only enemies in line of sight from the centre are slowed.
        var zone = ForgeCore.Enemies.SlowZone(centre, radius, factor, seconds, Owner,
            enemy => ForgeCore.Level.HasSight(centre, ForgeCore.Enemies.AimPoint(enemy)));
        Fields.Add(new Field { Summoner = summoner, ThrowId = throwId, Zone = zone });
    }

    // Marks the enemies currently inside the field with an aura and an outline, and unmarks those that left.
    private static void Mark(Field field)
    {
        field.Inside.Clear();
        foreach (var enemy in ForgeCore.Enemies.NearVisible(field.Zone.Centre, field.Zone.Radius))
        {
            var key = enemy.Pointer;
            field.Inside.Add(key);
            // An enemy gets its aura key the first time it is seen, so later passes hold the same
            // effect instead of starting a new one.
            if (!field.Marks.TryGetValue(key, out var slowed)) field.Marks[key] = slowed = new Slowed { AuraKey = Fx.NewKey() };
            var aura = ArsenalFxSlots.SlowAura;
            if (aura != null)
                Fx.Hold(aura, slowed.AuraKey, enemy.Position + Vec.Up, Vec.Up, float.NaN, Color.white);
            var outline = slowed.Mark;
            // The outline is added again if it was never made or has lapsed.
            if (outline == null || !outline.Active) slowed.Mark = Outlines.Add("EvtaNix.ForgeOrdnance", enemy, Blue, order: 20);
        }

        // Leavers are gathered first because removing from `Marks` while enumerating its keys
        // would throw.
        field.Left.Clear();
        foreach (var key in field.Marks.Keys) if (!field.Inside.Contains(key)) field.Left.Add(key);
        foreach (var key in field.Left) Unmark(field, key);
    }

    private static void Unmark(Field field, IntPtr key)
    {
        if (!field.Marks.Remove(key, out var slowed)) return;
        slowed.Mark?.Remove();
    }

    internal static void Remove(ulong summoner, uint throwId)
    {
        // The loop runs backward because Retire removes by index.
        for (var i = Fields.Count - 1; i >= 0; i--)
            if (Fields[i].Summoner == summoner && Fields[i].ThrowId == throwId) Retire(i, "ended");
    }

    private static void Retire(int index, string why)
    {
        var f = Fields[index];
        Fields.RemoveAt(index);
        f.Zone.Dispose();

        foreach (var slowed in f.Marks.Values) slowed.Mark?.Remove();
        f.Marks.Clear();
        if (f.Zone.Mismatches > 0)
            Plugin.Logger.ErrorOnce("arsenal-stasis-slow-not-read-back",
                "stasis field of throw " + f.ThrowId + " " + why + ": slowed " + f.Zone.Slowed
                + " enemy(ies), but " + f.Zone.Mismatches + " speed write(s) did not read back; those enemies were not slowed.");
    }

    internal static void Tick(float now)
    {
        for (var i = Fields.Count - 1; i >= 0; i--)
        {
            var f = Fields[i];
            // Expiry is checked before the outline switch, so fields still retire while outlines
            // are off.
            if (!f.Zone.Active) { Retire(i, "timed out on this peer"); continue; }
            if (now < f.NextMark) continue;
            // NextMark is not advanced here, so marking resumes on the first tick after outlines
            // come back on.
            if (!Outlines.Enabled) continue;
            f.NextMark = now + MarkEvery;
            Mark(f);
        }
    }

    /// <summary>
    /// Retiring from the end keeps each index valid as the list shrinks.
    /// </summary>
    internal static void Clear()
    {
        while (Fields.Count > 0) Retire(Fields.Count - 1, "cleared");
    }
}
