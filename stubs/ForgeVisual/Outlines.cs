// Stand-in for ForgeVisual (renderer): outlines drawn around enemies, per enemy or for every enemy at once.
using System;
using Enemies;

namespace ForgeVisual
{
    /// <summary>An outline's colour.</summary>
    public readonly record struct OutlineColor(float R, float G, float B, float A = 1f);

    /// <summary>One enemy's outline, until removed or its enemy is gone.</summary>
    public sealed class OutlineHandle
    {
        private bool _removed;

        internal OutlineHandle(string owner, EnemyAgent enemy, OutlineColor colour, int order)
        {
            Owner = owner;
            Enemy = enemy;
            Colour = colour;
            Order = order;
        }

        public string Owner { get; }
        public EnemyAgent Enemy { get; }
        public OutlineColor Colour { get; }
        public int Order { get; }

        public bool Active => !_removed && Enemy != null && !Enemy.WasCollected;

        public void Remove()
        {
            if (_removed) return;
            _removed = true;
            Console.WriteLine($"[fx] outline off {Enemy?.name}");
        }
    }

    /// <summary>An outline on every enemy, switched on and off by its owner.</summary>
    public sealed class EnemyOutline
    {
        private bool _active;

        internal EnemyOutline(string owner, string label)
        {
            Owner = owner;
            Label = label;
        }

        public string Owner { get; }
        public string Label { get; }

        public bool Active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                Console.WriteLine($"[fx] enemy outlines {(value ? "on" : "off")} ({Label})");
            }
        }
    }

    public static class Outlines
    {
        /// <summary>Whether outlines are drawn at all (the player's setting; the host may change it).</summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>Outlines one enemy; the highest order wins where outlines meet. Null when outlines are off or
        /// the enemy is gone.</summary>
        public static OutlineHandle? Add(string owner, EnemyAgent enemy, OutlineColor colour, int order = 0)
        {
            if (!Enabled || enemy == null || enemy.WasCollected) return null;
            var handle = new OutlineHandle(owner, enemy, colour, order);
            Console.WriteLine($"[fx] outline on {enemy.name}");
            return handle;
        }

        public static EnemyOutline AddEnemyOutline(string owner, string label) => new(owner, label);
    }
}
