// Stand-in for ForgeUI (UI kit): Ease, the kit's easing helpers.
using System;

namespace ForgeUI
{
    public static class Ease
    {
        public static float Clamp01(float t) => float.IsNaN(t) ? 0f : Math.Clamp(t, 0f, 1f);

        /// <summary>3t² − 2t³ over t clamped to 0..1.</summary>
        public static float Smoothstep(float t)
        {
            t = Clamp01(t);
            return t * t * (3f - 2f * t);
        }
    }
}
