// Stand-in for Mirror: SyncList, SyncIDictionary/SyncDictionary, SyncSet/SyncHashSet as real collections with their change callbacks.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public class SyncList<T> : IList<T>, IReadOnlyList<T>
    {
        public enum Operation : byte { OP_ADD, OP_SET, OP_INSERT, OP_REMOVEAT, OP_CLEAR }

        readonly List<T> objects;
        readonly IEqualityComparer<T> comparer = EqualityComparer<T>.Default;
        // OnChange gets the new item for add/insert and the old item for set/remove.
        public Action<Operation, int, T> OnChange;
        public event Action<Operation, int, T, T> Callback;
        public Action<int> OnAdd;
        public Action<int> OnInsert;
        public Action<int, T> OnSet;
        public Action<int, T> OnRemove;
        public Action OnClear;

        public SyncList() { objects = new List<T>(); }

        void Changed(Operation op, int index, T oldItem, T newItem)
        {
            switch (op)
            {
                case Operation.OP_ADD: OnAdd?.Invoke(index); break;
                case Operation.OP_INSERT: OnInsert?.Invoke(index); break;
                case Operation.OP_SET: OnSet?.Invoke(index, oldItem); break;
                case Operation.OP_REMOVEAT: OnRemove?.Invoke(index, oldItem); break;
                case Operation.OP_CLEAR: OnClear?.Invoke(); break;
            }
            OnChange?.Invoke(op, index, op == Operation.OP_SET || op == Operation.OP_REMOVEAT ? oldItem : newItem);
            Callback?.Invoke(op, index, oldItem, newItem);
        }

        public int Count => objects.Count;
        public bool IsReadOnly => false;

        public T this[int i]
        {
            get => objects[i];
            set
            {
                T old = objects[i];
                if (comparer.Equals(old, value)) return;
                objects[i] = value;
                Changed(Operation.OP_SET, i, old, value);
            }
        }

        public void Add(T item) { objects.Add(item); Changed(Operation.OP_ADD, objects.Count - 1, default, item); }
        public void Insert(int index, T item) { objects.Insert(index, item); Changed(Operation.OP_INSERT, index, default, item); }
        public void Clear() { objects.Clear(); Changed(Operation.OP_CLEAR, 0, default, default); }

        public void RemoveAt(int index)
        {
            T old = objects[index];
            objects.RemoveAt(index);
            Changed(Operation.OP_REMOVEAT, index, old, default);
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public int IndexOf(T item) => objects.IndexOf(item);
        public bool Contains(T item) => objects.Contains(item);
        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);
        public List<T>.Enumerator GetEnumerator() => objects.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    public class SyncIDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        public enum Operation : byte { OP_ADD, OP_CLEAR, OP_REMOVE, OP_SET }

        protected readonly IDictionary<TKey, TValue> objects;
        // OnChange gets the new value for add/set and the old value for remove.
        public Action<Operation, TKey, TValue> OnChange;
        public Action<TKey> OnAdd;
        public Action<TKey, TValue> OnSet;
        public Action<TKey, TValue> OnRemove;
        public Action OnClear;

        public SyncIDictionary(IDictionary<TKey, TValue> objects) { this.objects = objects; }

        void Changed(Operation op, TKey key, TValue oldValue, TValue value)
        {
            switch (op)
            {
                case Operation.OP_ADD: OnAdd?.Invoke(key); break;
                case Operation.OP_SET: OnSet?.Invoke(key, oldValue); break;
                case Operation.OP_REMOVE: OnRemove?.Invoke(key, oldValue); break;
                case Operation.OP_CLEAR: OnClear?.Invoke(); break;
            }
            OnChange?.Invoke(op, key, value);
        }

        public int Count => objects.Count;
        public bool IsReadOnly => false;
        public ICollection<TKey> Keys => objects.Keys;
        public ICollection<TValue> Values => objects.Values;
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => objects.Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => objects.Values;

        // Assigning always counts as a change (Mirror marks the entry dirty even for an equal value).
        public TValue this[TKey key]
        {
            get => objects[key];
            set
            {
                if (objects.TryGetValue(key, out TValue old))
                {
                    objects[key] = value;
                    Changed(Operation.OP_SET, key, old, value);
                }
                else
                {
                    objects[key] = value;
                    Changed(Operation.OP_ADD, key, default, value);
                }
            }
        }

        public void Add(TKey key, TValue value) { objects.Add(key, value); Changed(Operation.OP_ADD, key, default, value); }
        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            if (!objects.TryGetValue(key, out TValue old) || !objects.Remove(key)) return false;
            Changed(Operation.OP_REMOVE, key, old, old);
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item) =>
            objects.TryGetValue(item.Key, out TValue v) && EqualityComparer<TValue>.Default.Equals(v, item.Value) && Remove(item.Key);

        public void Clear() { objects.Clear(); Changed(Operation.OP_CLEAR, default, default, default); }
        public bool ContainsKey(TKey key) => objects.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => objects.TryGetValue(key, out value);
        public bool Contains(KeyValuePair<TKey, TValue> item) => objects.Contains(item);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int index) => objects.CopyTo(array, index);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    public class SyncDictionary<TKey, TValue> : SyncIDictionary<TKey, TValue>
    {
        public SyncDictionary() : base(new Dictionary<TKey, TValue>()) { }
    }

    public class SyncSet<T> : ICollection<T>, IReadOnlyCollection<T>
    {
        public enum Operation : byte { OP_ADD, OP_REMOVE, OP_CLEAR }

        protected readonly ISet<T> objects;
        public Action<Operation, T> OnChange;
        public Action<T> OnAdd;
        public Action<T> OnRemove;
        public Action OnClear;

        public SyncSet(ISet<T> objects) { this.objects = objects; }

        void Changed(Operation op, T item)
        {
            switch (op)
            {
                case Operation.OP_ADD: OnAdd?.Invoke(item); break;
                case Operation.OP_REMOVE: OnRemove?.Invoke(item); break;
                case Operation.OP_CLEAR: OnClear?.Invoke(); break;
            }
            OnChange?.Invoke(op, item);
        }

        public int Count => objects.Count;
        public bool IsReadOnly => false;

        public bool Add(T item)
        {
            if (!objects.Add(item)) return false;
            Changed(Operation.OP_ADD, item);
            return true;
        }

        void ICollection<T>.Add(T item) => Add(item);

        public bool Remove(T item)
        {
            if (!objects.Remove(item)) return false;
            Changed(Operation.OP_REMOVE, item);
            return true;
        }

        public void Clear() { objects.Clear(); Changed(Operation.OP_CLEAR, default); }
        public bool Contains(T item) => objects.Contains(item);
        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);
        public IEnumerator<T> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    public class SyncHashSet<T> : SyncSet<T>
    {
        public SyncHashSet() : base(new HashSet<T>()) { }
    }
}
