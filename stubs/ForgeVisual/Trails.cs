// Stand-in for ForgeVisual (renderer): pooled trails behind moving things, and held beams between two points.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>Puffs a trail leaves behind it (smoke and the like).</summary>
    public sealed class TrailPuff
    {
        public SpriteSheet? Sheet { get; set; }
        public float PerSecond { get; set; }
        public float Size { get; set; }
        public float SizeJitter { get; set; }
        public float SizeEnd { get; set; }
        public float Life { get; set; }
        public float LifeJitter { get; set; }
        public float Spread { get; set; }
        public Vector3 Velocity { get; set; }
        public Vector3 VelocityJitter { get; set; }
        public float Drag { get; set; }
        public float Spin { get; set; }
        public Color Colour0 { get; set; }
        public Color Colour1 { get; set; }
    }

    /// <summary>How a trail looks: its ribbon, a glow at its head, and its puffs.</summary>
    public sealed class TrailStyle
    {
        public int RibbonPoints { get; set; }
        public float RibbonStep { get; set; }
        public float RibbonWidth { get; set; }
        public float RibbonTaper { get; set; }
        public Color RibbonHead { get; set; } = Color.white;
        public Color RibbonTail { get; set; } = Color.clear;
        public FxBlend RibbonBlend { get; set; }
        public TrailPuff[] Puffs { get; set; } = Array.Empty<TrailPuff>();
        public SpriteSheet? Glow { get; set; }
        public float GlowSize { get; set; }
        public Color GlowColour { get; set; } = Color.white;
        public float HeadBack { get; set; }
        public float Flicker { get; set; }
    }

    /// <summary>One rented trail, moved by its owner until it ends.</summary>
    public sealed class Trail
    {
        internal Trail(TrailStyle style, Vector3 at)
        {
            Style = style;
            Head = at;
        }

        public TrailStyle Style { get; }
        public Vector3 Head { get; private set; }
        public float Progress { get; private set; }
        public bool Alive { get; private set; } = true;

        /// <summary>Moves the head; <paramref name="progress"/> is how far along its flight it is, when known.</summary>
        public void Move(Vector3 at, float progress = float.NaN)
        {
            if (!Alive) return;
            Head = at;
            if (!float.IsNaN(progress)) Progress = progress;
        }

        /// <summary>Lets the trail fade out and go back to its pool.</summary>
        public void End()
        {
            if (!Alive) return;
            Alive = false;
            Trails.Return(this);
            Console.WriteLine($"[fx] trail ends at {Log.Where(Head)}");
        }
    }

    public static class Trails
    {
        /// <summary>How many trails can be out at once.</summary>
        public const int Capacity = 48;

        private static readonly List<Trail> Out = new();

        /// <summary>A trail starting at a point in a style; null when every trail is out.</summary>
        public static Trail? Rent(Vector3 at, TrailStyle style)
        {
            if (style == null || Out.Count >= Capacity) return null;
            var trail = new Trail(style, at);
            Out.Add(trail);
            Console.WriteLine($"[fx] trail starts at {Log.Where(at)}");
            return trail;
        }

        internal static void Return(Trail trail) => Out.Remove(trail);
    }

    /// <summary>How a beam looks: a core and a glow around it, and whether it is a wide column.</summary>
    public sealed class BeamStyle
    {
        public float CoreWidth { get; set; }
        public float GlowWidth { get; set; }
        /// <summary>How much the core widens per metre of length.</summary>
        public float CorePerMetre { get; set; }
        public float CoreOpacity { get; set; } = 1f;
        public float GlowOpacity { get; set; } = 1f;
        public bool Column { get; set; }
    }

    /// <summary>A held beam: shown between two points each frame it is wanted, until released.</summary>
    public sealed class Beam
    {
        private bool _shown;

        internal Beam(Color colour, BeamStyle style)
        {
            Colour = colour;
            Hot = colour;
            Style = style;
        }

        public Color Colour { get; }
        public BeamStyle Style { get; }
        public float Width { get; set; } = 1f;
        public float CoreScale { get; set; } = 1f;
        public float GlowWidthScale { get; set; } = 1f;
        public float Opacity { get; set; } = 1f;
        /// <summary>The colour of its hot core.</summary>
        public Color Hot { get; set; }
        public Vector3 From { get; private set; }
        public Vector3 To { get; private set; }
        public bool Released { get; private set; }

        public void Show(Vector3 from, Vector3 to)
        {
            if (Released) return;
            From = from;
            To = to;
            if (_shown) return;
            _shown = true;
            Console.WriteLine($"[fx] beam from {Log.Where(from)} to {Log.Where(to)}");
        }

        public void Release()
        {
            if (Released) return;
            Released = true;
            if (_shown) Console.WriteLine($"[fx] beam off at {Log.Where(To)}");
        }
    }

    public static class Beams
    {
        public static Beam? Create(Color colour, BeamStyle style) => style == null ? null : new Beam(colour, style);
    }
}
