// Stand-in for Il2CppSystem (the game's own copy of the core library, seen through the loader): a list.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IEnumerable<T>
    {
        /// <summary>
        /// Items live in a managed list here; the game's list is a native object.
        /// </summary>
        readonly System.Collections.Generic.List<T> _items = new();
        public List() { }
        public List(IEnumerable<T> items) { _items.AddRange(items); }

        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Clear() => _items.Clear();
        public T[] ToArray() => _items.ToArray();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
