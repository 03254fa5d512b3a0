// Stand-in for ForgeUI (UI kit): the one place that prints what a player would see, as `[hud] ...` lines.
using System;

namespace ForgeUI
{
    internal static class HudOut
    {
        internal static void Line(string text) => Console.WriteLine("[hud] " + text);

        /// <summary>The kit's own error line (what a real kit writes to its log).</summary>
        internal static void Error(string text) => Console.WriteLine("[ForgeUI] " + text);
    }
}
