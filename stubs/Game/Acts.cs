// Stand-in for the game's assemblies (host game): the shape of one thing the game does, and the questions it asks,
// so that ForgeCore can hook them the way it would patch the game.
using System;
using System.Collections.Generic;

namespace StandIn
{
    /// <summary>One run of a game act: its arguments, and whether a listener skipped it or it ran.</summary>
    public sealed class GameCall<T>
    {
        public GameCall(T args) => Args = args;
        public T Args;
        public bool Skipped;
        public bool Ran;
        /// <summary>Space for listeners to keep what their before part found, for their after part.</summary>
        public readonly Dictionary<object, object?> Notes = new();
        public void Skip() => Skipped = true;
    }

    /// <summary>One thing the game does, with listeners before and after it (as a patch would have).</summary>
    public sealed class GameAct<T>
    {
        public event Action<GameCall<T>>? Before;
        public event Action<GameCall<T>>? After;
        /// <summary>The act threw; the exception is rethrown after these run.</summary>
        public event Action<GameCall<T>, Exception>? Failed;

        /// <summary>Runs `act` between the listeners unless a before listener skipped it; true when it ran.</summary>
        public bool Run(T args, Action<T> act)
        {
            var call = new GameCall<T>(args);
            Before?.Invoke(call);
            if (!call.Skipped)
            {
                try { act(call.Args); }
                catch (Exception error) { Failed?.Invoke(call, error); throw; }
                call.Ran = true;
            }
            After?.Invoke(call);
            return call.Ran;
        }
    }

    /// <summary>A value the world computes and lets listeners change before it uses it.</summary>
    public sealed class Question<TAsk, TValue>
    {
        public event Action<Asked<TAsk, TValue>>? Asked;

        public TValue Ask(TAsk about, TValue value)
        {
            var asked = new Asked<TAsk, TValue>(about, value);
            Asked?.Invoke(asked);
            return asked.Value;
        }
    }

    public sealed class Asked<TAsk, TValue>
    {
        public Asked(TAsk about, TValue value) { About = about; Value = value; }
        public TAsk About { get; }
        public TValue Value;
    }
}
