// Stand-in for Il2CppInterop (loader): native arrays as plain managed arrays.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        /// <summary>
        /// A plain managed array, where the loader's arrays use native memory.
        /// </summary>
        protected readonly T[] Items;
        public Il2CppArrayBase(T[] items) { Items = items; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator Il2CppArrayBase<T>(T[] items) => items == null ? null! : new Il2CppArrayBase<T>(items);
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items!;
    }
}
