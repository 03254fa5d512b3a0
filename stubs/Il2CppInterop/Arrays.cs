// Stand-in for Il2CppInterop (loader): native arrays as plain managed arrays.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        public Il2CppArrayBase(T[] items) { Items = items; }
        public Il2CppArrayBase(long size) { Items = new T[size]; }

        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public T[] ToArray() => (T[])Items.Clone();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator Il2CppArrayBase<T>(T[] items) => items == null ? null! : new Il2CppArrayBase<T>(items);
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items!;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public Il2CppReferenceArray(long size) : base(size) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null! : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long size) : base(size) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null! : new Il2CppStructArray<T>(items);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }
        public Il2CppStringArray(long size) : base(size) { }
        public static implicit operator Il2CppStringArray(string[] items) => items == null ? null! : new Il2CppStringArray(items);
    }
}
