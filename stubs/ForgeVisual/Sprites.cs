// Stand-in for ForgeVisual (renderer): sprite sheets, pooled sprites and decal rings; each emitted sprite is one "[fx]" line.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>How a sprite faces: toward the camera, freely along its motion, flat on a surface, or in a ring around its axis.</summary>
    public enum SpriteFace { Billboard, Free, Horizontal, Camera, Galaxy }

    /// <summary>A texture cut into cells, registered under an id.</summary>
    public sealed class SpriteSheet
    {
        private static readonly Dictionary<string, SpriteSheet> Sheets = new(StringComparer.Ordinal);

        private SpriteSheet(string id, Texture2D texture, int columns, int rows, FxBlend blend, bool sheddable)
        {
            Id = id;
            Texture = texture;
            Columns = columns;
            Rows = rows;
            Blend = blend;
            Sheddable = sheddable;
        }

        public string Id { get; }
        public Texture2D Texture { get; }
        public int Columns { get; }
        public int Rows { get; }
        public FxBlend Blend { get; }
        /// <summary>Whether its sprites may be dropped first when the pool is full.</summary>
        public bool Sheddable { get; }

        /// <summary>The library's own soft round dot.</summary>
        public static SpriteSheet SoftDot { get; } = new("ForgeVisual:soft-dot", new Texture2D(1, 1) { name = "soft-dot" }, 1, 1, FxBlend.Add, false);

        /// <summary>Registers a sheet; null, with the reason logged, when the texture or grid is unusable or the id is taken.</summary>
        public static SpriteSheet? Register(string owner, string id, Texture2D texture, int columns, int rows,
            FxBlend blend, bool sheddable = false)
        {
            if (texture == null || columns <= 0 || rows <= 0)
            {
                Log.Error($"sprite sheet {id} needs a texture and at least one column and row.");
                return null;
            }
            if (Sheets.TryGetValue(id, out var existing))
            {
                if (existing.Texture == texture && existing.Columns == columns && existing.Rows == rows) return existing;
                Log.Error($"sprite sheet {id} is already registered.");
                return null;
            }
            return Sheets[id] = new SpriteSheet(id, texture, columns, rows, blend, sheddable);
        }

        public override string ToString() => Id;
    }

    /// <summary>Everything a sprite starts with.</summary>
    public struct SpriteSpawn
    {
        public SpriteSheet Sheet;
        public SpriteFace Face;
        public Vector3 Position;
        public float Life;
        public float Size0, Size1;
        public Color Colour0, Colour1;
        public FxBlend Blend;
        public float FadeIn;
        /// <summary>The first cell, or -1 for a random one.</summary>
        public int Cell;
        public float Rotation;
        public Vector3 Velocity;
        public float Aspect;
        /// <summary>The share of its life it holds before fading.</summary>
        public float Hold;
        public float Delay;
        public float Drag;
        public float Gravity;
        public float Spin;
        /// <summary>Plays through the sheet's cells over its life.</summary>
        public bool Flip;
        public int FlipFrames;
        public Vector3 Normal;
        public float Stretch;

        public static SpriteSpawn Of(SpriteSheet sheet, SpriteFace face, Vector3 position, float life,
            float size0, float size1, Color colour0, Color colour1) => new()
        {
            Sheet = sheet, Face = face, Position = position, Life = life, Size0 = size0, Size1 = size1,
            Colour0 = colour0, Colour1 = colour1, Blend = sheet?.Blend ?? FxBlend.Add, FadeIn = 0.1f, Cell = -1,
            Aspect = 1f, Normal = Vector3.up,
        };
    }

    /// <summary>An attached sprite, held until killed; <see cref="None"/> is no sprite.</summary>
    public readonly struct Sprite : IEquatable<Sprite>
    {
        internal Sprite(int id) { Id = id; }
        internal int Id { get; }
        public static Sprite None => default;
        public bool Equals(Sprite other) => Id == other.Id;
        public override bool Equals(object? obj) => obj is Sprite other && Equals(other);
        public override int GetHashCode() => Id;
    }

    /// <summary>A ring of decals: once full, the oldest gives way (here each placed decal is only printed).</summary>
    public sealed class DecalRing
    {
        internal DecalRing(int capacity) { Capacity = capacity; }

        public int Capacity { get; }
        public bool Alive { get; internal set; } = true;

        public void Place(ref SpriteSpawn spawn)
        {
            if (!Alive || Capacity <= 0) return;
            Console.WriteLine($"[fx] decal {spawn.Sheet?.Id} at {Log.Where(spawn.Position)} size {spawn.Size0:0.##}");
        }
    }

    public static class Decals
    {
        public static DecalRing Shared { get; } = new(256);
    }

    /// <summary>One pool for every sprite: emitted ones play out by themselves, attached ones are moved by their owner.</summary>
    public static class SpritePool
    {
        // The attached sprites now, by id: their sheet's id (printed when they go).
        private static readonly Dictionary<int, string> Live = new();
        private static readonly System.Random Rng = new(7);
        private static int _lastId;

        public static void Emit(ref SpriteSpawn spawn)
        {
            if (spawn.Sheet == null || !(spawn.Life > 0f)) return;
            Console.WriteLine($"[fx] sprite {spawn.Sheet.Id} at {Log.Where(spawn.Position)} for {spawn.Life:0.##} s");
        }

        public static Sprite Attach(ref SpriteSpawn spawn)
        {
            if (spawn.Sheet == null) return Sprite.None;
            var id = ++_lastId;
            Live[id] = spawn.Sheet.Id;
            Console.WriteLine($"[fx] sprite {spawn.Sheet.Id} shown at {Log.Where(spawn.Position)}");
            return new Sprite(id);
        }

        public static void Move(Sprite sprite, Vector3 position, Vector3 velocity) { }

        public static void Resize(Sprite sprite, float size, float aspect) { }

        public static void Turn(Sprite sprite, float radians) { }

        public static void Recolour(Sprite sprite, Color colour) { }

        public static void Kill(Sprite sprite)
        {
            if (Live.Remove(sprite.Id, out var sheet)) Console.WriteLine($"[fx] sprite {sheet} gone");
        }

        /// <summary>A fresh ring of decals of its own.</summary>
        public static DecalRing CreateDecals(int capacity) => new(capacity);

        /// <summary>Readies the sheets' materials, drawing nothing.</summary>
        public static void Warm(Vector3 at, SpriteSheet[] sheets) { }

        /// <summary>A point rested on what lies under it (within 2 m), with that surface's normal; the point itself,
        /// facing up, over nothing.</summary>
        public static Vector3 Settle(Vector3 at, out Vector3 normal)
        {
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out var hit, 2.5f))
            {
                normal = hit.normal;
                return hit.point;
            }
            normal = Vector3.up;
            return at;
        }

        public static float Rnd() => (float)Rng.NextDouble();

        public static float Range(float low, float high) => low + Rnd() * (high - low);
    }
}
