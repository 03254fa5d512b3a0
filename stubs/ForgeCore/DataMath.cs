// Stand-in for ForgeCore (support library): FNV-1a hashing, vector helpers and colours.
using System;
using System.Text;
using UnityEngine;

namespace ForgeCore
{
    /// <summary>FNV-1a: 32-bit over text and little-endian values, 64-bit one byte at a time.</summary>
    public static class Fnv
    {
        const uint Prime32 = 16777619u;
        const uint Basis32 = 2166136261u;
        const ulong Prime64 = 1099511628211ul;

        /// <summary>FNV-1a 32 over the text's UTF-8 bytes.</summary>
        public static uint Hash32(string text)
        {
            uint h = Basis32;
            foreach (var b in Encoding.UTF8.GetBytes(text ?? "")) h = (h ^ b) * Prime32;
            return h;
        }

        /// <summary>Mixes the four bytes of value (little-endian) into hash.</summary>
        public static uint Mix32(uint hash, uint value)
        {
            for (int shift = 0; shift < 32; shift += 8) hash = (hash ^ (byte)(value >> shift)) * Prime32;
            return hash;
        }

        /// <summary>Mixes the eight bytes of value (little-endian) into hash.</summary>
        public static uint Mix32(uint hash, ulong value)
        {
            for (int shift = 0; shift < 64; shift += 8) hash = (hash ^ (byte)(value >> shift)) * Prime32;
            return hash;
        }

        /// <summary>Mixes one byte into a 64-bit hash.</summary>
        public static ulong Mix64(ulong hash, byte value) => (hash ^ value) * Prime64;
    }

    /// <summary>Vector constants and helpers (also as extensions).</summary>
    public static class Vec
    {
        public static Vector3 Zero => new(0f, 0f, 0f);
        public static Vector3 Up => new(0f, 1f, 0f);
        public static Vector3 Down => new(0f, -1f, 0f);
        public static Vector3 Forward => new(0f, 0f, 1f);
        public static Quaternion Identity => new(0f, 0f, 0f, 1f);

        public static float SqrLength(this Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
        public static float Length(this Vector3 v) => MathF.Sqrt(SqrLength(v));
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    }

    public static class Colours
    {
        /// <summary>A colour from 0xRRGGBB, fully opaque.</summary>
        public static Color FromRgb(uint rgb)
            => new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
    }
}
