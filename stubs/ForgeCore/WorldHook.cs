// Stand-in for ForgeCore (support library), world side: one game act that listeners run before and after.
using System;
using System.Collections.Generic;

namespace ForgeCore
{
    /// <summary>
    /// One thing the game does. Before runs ahead of it, After once it is over (with whether it ran), and an Around pairs
    /// the two with a state its before part returns; its failed part runs instead of its after part when the act throws.
    /// The stand-in world raises the act; GameHooks routes it here.
    /// </summary>
    public sealed class GameHook<TCall>
    {
        readonly List<Action<TCall>> _before = new();
        readonly List<Action<TCall, bool>> _after = new();
        readonly List<Action<TCall, Exception>> _failed = new();

        public void Before(Action<TCall> before) => _before.Add(before);

        public void After(Action<TCall, bool> after) => _after.Add(after);

        public void Around<TState>(Func<TCall, TState> before, Action<TCall, TState, bool> after,
            Action<TCall, TState, Exception>? failed = null)
        {
            // A stack per Around, so an act raised again inside itself pairs each after with its own before.
            var states = new Stack<TState>();
            _before.Add(call => states.Push(before(call)));
            _after.Add((call, ran) => { if (states.Count > 0) after(call, states.Pop(), ran); });
            _failed.Add((call, error) =>
            {
                if (states.Count == 0) return;
                var state = states.Pop();
                failed?.Invoke(call, state, error);
            });
        }

        internal void RunBefore(TCall call) { foreach (var b in _before.ToArray()) b(call); }
        internal void RunAfter(TCall call, bool ran) { foreach (var a in _after.ToArray()) a(call, ran); }
        internal void RunFailed(TCall call, Exception error) { foreach (var f in _failed.ToArray()) f(call, error); }

        /// <summary>Listens to the world's act, showing each run to the listeners as `view` makes it (once per run).</summary>
        internal static GameHook<TCall> On<TArgs>(StandIn.GameAct<TArgs> act, Func<StandIn.GameCall<TArgs>, TCall> view)
        {
            var hook = new GameHook<TCall>();
            var key = new object();
            TCall Seen(StandIn.GameCall<TArgs> call)
            {
                if (call.Notes.TryGetValue(key, out var made)) return (TCall)made!;
                var shown = view(call);
                call.Notes[key] = shown;
                return shown;
            }
            act.Before += call => hook.RunBefore(Seen(call));
            act.After += call => hook.RunAfter(Seen(call), call.Ran);
            act.Failed += (call, error) => hook.RunFailed(Seen(call), error);
            return hook;
        }

        /// <summary>Listens to the world's act, showing its arguments as they are.</summary>
        internal static GameHook<TCall> On(StandIn.GameAct<TCall> act) => On(act, call => call.Args);
    }

    /// <summary>A game question with one answer per listener: whether a wielded slot's block is released.</summary>
    public sealed class ReleaseHook<T>
    {
        readonly List<Func<T, bool>> _release = new();
        public void Release(Func<T, bool> release) => _release.Add(release);
        internal bool Releases(T value) { foreach (var r in _release) if (r(value)) return true; return false; }
    }

    /// <summary>A game question with one answer per listener: whether a held item is hidden.</summary>
    public sealed class HideHook<T>
    {
        readonly List<Func<T, bool>> _hide = new();
        public void Hide(Func<T, bool> hide) => _hide.Add(hide);
        internal bool Hides(T value) { foreach (var h in _hide) if (h(value)) return true; return false; }
    }
}
