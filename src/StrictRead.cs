using System;
using System.Collections.Generic;
using ForgeCore;

namespace ForgeOrdnance;

/// <summary>Collects strict JSON field errors across a whole spec before the caller refuses the
/// file: one pass reports every violation.</summary>
internal static class StrictRead {
    /// <summary>Runs one strict read, recording a StrictJsonException into errors and handing the
    /// caller a placeholder so the pass can continue. Other exceptions are not caught.</summary>
    internal static T Collect<T>(Func<T> read, string at, List<string> errors, T failed) {
        try { return read(); }
        catch (StrictJsonException e) {
            // The message is prefixed with its location and field, so the collected list shows
            // where each violation is.
            errors.Add($"{at} {e.Field}: {e.Message}");
            // The placeholder lets the read go on, so later fields are still checked and reported
            // in the same pass.
            return failed;
        }
    }
}
