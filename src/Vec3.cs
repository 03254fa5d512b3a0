using System;
using System.Runtime.InteropServices;

namespace ForgeOrdnance;

/// A position as it travels in network rows: three floats, packed.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly record struct Vec3(float X, float Y, float Z)
{
    internal bool IsFinite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);

    internal static float Distance(Vec3 a, Vec3 b)
    {
        float x = a.X - b.X, y = a.Y - b.Y, z = a.Z - b.Z;
        return MathF.Sqrt(x * x + y * y + z * z);
    }
}
