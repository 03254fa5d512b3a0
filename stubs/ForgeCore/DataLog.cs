// Stand-in for ForgeCore (support library): per-mod logs printed to Console, with once-only errors.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ForgeCore
{
    /// <summary>One mod's log. ErrorOnce prints a text (or a key) the first time only.</summary>
    public sealed class ModLog
    {
        readonly HashSet<string> _once = new(StringComparer.Ordinal);

        internal ModLog(string id) { Id = id; }

        public string Id { get; }

        public void Error(string message) => Console.WriteLine($"[error] {Id}: {message}");

        /// <summary>Prints the message the first time this text is logged.</summary>
        public void ErrorOnce(string message)
        {
            if (_once.Add("text:" + message)) Error(message);
        }

        /// <summary>Prints the message the first time this key is logged; later messages under the key are dropped.</summary>
        public void ErrorOnce(string key, string message)
        {
            if (_once.Add("key:" + key)) Error(message);
        }
    }

    public static class Log
    {
        static readonly Dictionary<string, ModLog> Logs = new(StringComparer.Ordinal);

        /// <summary>The log of a mod id (one per id).</summary>
        public static ModLog For(string id)
        {
            if (!Logs.TryGetValue(id, out var log)) Logs[id] = log = new ModLog(id);
            return log;
        }

        /// <summary>A position for a log line: "(x, y, z)" in metres with two decimals.</summary>
        public static string Pos(Vector3 p) => "(" + Num(p.x) + ", " + Num(p.y) + ", " + Num(p.z) + ")";

        /// <summary>A number for a log line: at most two decimals, invariant culture.</summary>
        public static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
