using System;
using System.Collections.Generic;

namespace ForgeOrdnance.Frames;

/// <summary>Reads and rebuilds a checkpoint blob.</summary>
internal static class FrameCheckpoint
{
    /// <summary>
    /// Every live peripheral, as a checkpoint would carry it: the eject phase is withheld (a rejoiner has no cue, and the
    /// host decides that timeline), the pilot is cleared and the remaining timers are zeroed.
    /// </summary>
    internal static byte[] Capture(IEnumerable<FrameRecord> records, float now)
    {
        List<FrameCheckpointEntry> entries = new();
        foreach (FrameRecord r in records)
        {
            // Destroyed frames are left out, so a rejoiner never gets wrecks back.
            if (r.State == FrameState.Destroyed)
            {
                continue;
            }
            FrameStateMessage state = FrameStateMessage.From(r, now, FrameEjection.None);
            // Every captured frame gets State 1 and Pilot 0; of the flags, only bit 0x02 survives.
            state.State = 1;
            state.Pilot = 0;
            state.Flags &= 0x02;
            state.BoostRemaining = state.StateRemaining = 0f;
            state.SiegeDeployRemaining = 0f;
            entries.Add(new FrameCheckpointEntry { Thrower = r.Thrower, ThrowId = r.ThrowId, State = state });
        }
        // The entries are copied raw as their in-memory bytes, so Restore must read the same
        // FrameCheckpointEntry layout.
        return System.Runtime.InteropServices.MemoryMarshal.AsBytes(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(entries)).ToArray();
    }

    /// <summary>Rebuilds records from a copy, stamping sequences above the copy's own so the host's stream supersedes them.</summary>
    internal static unsafe List<FrameRecord> Restore(
        byte[] copy,
        System.Collections.Generic.IReadOnlyDictionary<ulong, FrameSpec> specs,
        float now,
        uint sequence)
    {
        // A blob that is null or not a whole multiple of the entry size is rejected outright. An
        // empty blob is allowed and restores no frames.
        if (copy == null || copy.Length % sizeof(FrameCheckpointEntry) != 0)
        {
            throw new System.InvalidOperationException("Cannot restore exosuits: this player holds no usable checkpoint copy from the host.");
        }
        ReadOnlySpan<FrameCheckpointEntry> entries =
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, FrameCheckpointEntry>(copy);
        List<FrameRecord> records = new();
        foreach (FrameCheckpointEntry entry in entries)
        {
            // The first pass raises the base to the copy's highest sequence, so every stamped
            // sequence below exceeds all of them.
            sequence = System.Math.Max(sequence, entry.State.Sequence);
        }

        foreach (FrameCheckpointEntry entry in entries)
        {
            // A single entry with an unknown spec or a bad state fails the whole restore; no
            // partial list is returned.
            if (!specs.TryGetValue(entry.State.Spec, out FrameSpec spec))
            {
                throw new System.InvalidOperationException(
                    $"Cannot restore exosuit {entry.ThrowId}: checkpoint model {entry.State.Spec} is unavailable.");
            }
            FrameRecord record = new(entry.Thrower, entry.ThrowId, spec);
            if (!entry.State.ApplyTo(record, now))
            {
                throw new System.InvalidOperationException($"Invalid checkpoint state for exosuit {entry.ThrowId}.");
            }
            // The values start at max + 1 and rise in entry order. For example, a base of 10
            // stamps 11, 12 and so on.
            record.Sequence = ++sequence;
            records.Add(record);
        }
        return records;
    }
}
