// Stand-in for Il2CppInterop's object base (loader): kept in this assembly because UnityEngine.Object derives from it.
using System;
using System.Text.Json.Serialization;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x10000;
        readonly IntPtr _pointer = (IntPtr)Interlocked.Add(ref _next, 0x10);

        /// <summary>The native object's address (one per object).</summary>
        [JsonIgnore] public IntPtr Pointer => _pointer;
        /// <summary>True once the native side let the object go (the host sets it with Collect).</summary>
        [JsonIgnore] public bool WasCollected { get; private set; }
        /// <summary>Host: the native side lets the object go.</summary>
        public void Collect() => WasCollected = true;

        public T? TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class
            => this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
    }
}
