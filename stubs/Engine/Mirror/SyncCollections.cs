// Stand-in for Mirror: SyncObject; SyncList, SyncIDictionary/SyncDictionary, SyncSet/SyncHashSet as real collections with their change
// callbacks, their full state and their recorded changes written and read through NetworkWriter/NetworkReader.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public abstract class SyncObject
    {
        // Set by the owning NetworkBehaviour when it is spawned on the server: whether changes are recorded, and the
        // call that a recorded change makes (the stand-in sends the delta at once).
        public Func<bool> IsRecording = () => false;
        public Action OnDirty;

        public abstract void ClearChanges();
        public abstract void OnSerializeAll(NetworkWriter writer);
        public abstract void OnSerializeDelta(NetworkWriter writer);
        // The full state replaces the contents without callbacks; a delta is applied with its callbacks.
        public abstract void OnDeserializeAll(NetworkReader reader);
        public abstract void OnDeserializeDelta(NetworkReader reader);

        // The full state of a list or a set: the count, then each item.
        protected static void WriteAll<T>(NetworkWriter writer, ICollection<T> items)
        {
            writer.WriteUInt((uint)items.Count);
            foreach (T item in items) writer.Write(item);
        }

        protected static void ReadAll<T>(NetworkReader reader, ICollection<T> items)
        {
            items.Clear();
            for (uint count = reader.ReadUInt(); count > 0; count--) items.Add(reader.Read<T>());
        }

        // A change is recorded (and the owner told) before the callbacks run, as Mirror does.
        protected void Record<TChange>(List<TChange> changes, TChange change)
        {
            // There is no writable check, so any side may change a collection here, while Mirror
            // throws an InvalidOperationException when a side that may not write to it tries.
            if (!IsRecording()) return;
            changes.Add(change);
            OnDirty?.Invoke();
        }
    }

    public class SyncList<T> : SyncObject, IList<T>, IReadOnlyList<T>
    {
        public enum Operation : byte { OP_ADD, OP_SET, OP_INSERT, OP_REMOVEAT, OP_CLEAR }

        readonly List<T> objects;
        readonly List<(Operation op, int index, T item)> changes = new List<(Operation, int, T)>();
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
            Record(changes, (op, index, newItem));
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

        public override void ClearChanges() => changes.Clear();

        public override void OnSerializeAll(NetworkWriter writer) => WriteAll(writer, objects);

        public override void OnSerializeDelta(NetworkWriter writer)
        {
            writer.WriteUInt((uint)changes.Count);
            foreach (var (op, index, item) in changes)
            {
                writer.WriteByte((byte)op);
                if (op != Operation.OP_ADD && op != Operation.OP_CLEAR) writer.WriteUInt((uint)index);
                if (op != Operation.OP_REMOVEAT && op != Operation.OP_CLEAR) writer.Write(item);
            }
        }

        public override void OnDeserializeAll(NetworkReader reader) => ReadAll(reader, objects);

        public override void OnDeserializeDelta(NetworkReader reader)
        {
            for (uint count = reader.ReadUInt(); count > 0; count--)
            {
                var op = (Operation)reader.ReadByte();
                int index = op != Operation.OP_ADD && op != Operation.OP_CLEAR ? (int)reader.ReadUInt() : 0;
                T item = op != Operation.OP_REMOVEAT && op != Operation.OP_CLEAR ? reader.Read<T>() : default;
                switch (op)
                {
                    case Operation.OP_ADD: Add(item); break;
                    case Operation.OP_SET: this[index] = item; break;
                    case Operation.OP_INSERT: Insert(index, item); break;
                    case Operation.OP_REMOVEAT: RemoveAt(index); break;
                    case Operation.OP_CLEAR: Clear(); break;
                }
            }
        }

        public int IndexOf(T item) => objects.IndexOf(item);
        public bool Contains(T item) => objects.Contains(item);
        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);
        public List<T>.Enumerator GetEnumerator() => objects.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();
    }

    public class SyncIDictionary<TKey, TValue> : SyncObject, IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        public enum Operation : byte { OP_ADD, OP_CLEAR, OP_REMOVE, OP_SET }

        protected readonly IDictionary<TKey, TValue> objects;
        readonly List<(Operation op, TKey key, TValue value)> changes = new List<(Operation, TKey, TValue)>();
        // OnChange gets the new value for add/set and the old value for remove.
        public Action<Operation, TKey, TValue> OnChange;
        public Action<TKey> OnAdd;
        public Action<TKey, TValue> OnSet;
        public Action<TKey, TValue> OnRemove;
        public Action OnClear;

        public SyncIDictionary(IDictionary<TKey, TValue> objects) { this.objects = objects; }

        void Changed(Operation op, TKey key, TValue oldValue, TValue value)
        {
            Record(changes, (op, key, value));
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

        public override void ClearChanges() => changes.Clear();

        public override void OnSerializeAll(NetworkWriter writer)
        {
            writer.WriteUInt((uint)objects.Count);
            foreach (KeyValuePair<TKey, TValue> pair in objects) { writer.Write(pair.Key); writer.Write(pair.Value); }
        }

        public override void OnSerializeDelta(NetworkWriter writer)
        {
            writer.WriteUInt((uint)changes.Count);
            foreach (var (op, key, value) in changes)
            {
                writer.WriteByte((byte)op);
                if (op != Operation.OP_CLEAR) writer.Write(key);
                if (op == Operation.OP_ADD || op == Operation.OP_SET) writer.Write(value);
            }
        }

        public override void OnDeserializeAll(NetworkReader reader)
        {
            objects.Clear();
            for (uint count = reader.ReadUInt(); count > 0; count--) objects[reader.Read<TKey>()] = reader.Read<TValue>();
        }

        public override void OnDeserializeDelta(NetworkReader reader)
        {
            for (uint count = reader.ReadUInt(); count > 0; count--)
            {
                var op = (Operation)reader.ReadByte();
                if (op == Operation.OP_CLEAR) Clear();
                else if (op == Operation.OP_REMOVE) Remove(reader.Read<TKey>());
                else { TKey key = reader.Read<TKey>(); this[key] = reader.Read<TValue>(); }
            }
        }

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

    public class SyncSet<T> : SyncObject, ICollection<T>, IReadOnlyCollection<T>
    {
        public enum Operation : byte { OP_ADD, OP_REMOVE, OP_CLEAR }

        protected readonly ISet<T> objects;
        readonly List<(Operation op, T item)> changes = new List<(Operation, T)>();
        public Action<Operation, T> OnChange;
        public Action<T> OnAdd;
        public Action<T> OnRemove;
        public Action OnClear;

        public SyncSet(ISet<T> objects) { this.objects = objects; }

        void Changed(Operation op, T item)
        {
            Record(changes, (op, item));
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

        public override void ClearChanges() => changes.Clear();

        public override void OnSerializeAll(NetworkWriter writer) => WriteAll(writer, objects);

        public override void OnSerializeDelta(NetworkWriter writer)
        {
            writer.WriteUInt((uint)changes.Count);
            foreach (var (op, item) in changes)
            {
                writer.WriteByte((byte)op);
                if (op != Operation.OP_CLEAR) writer.Write(item);
            }
        }

        public override void OnDeserializeAll(NetworkReader reader) => ReadAll(reader, objects);

        public override void OnDeserializeDelta(NetworkReader reader)
        {
            for (uint count = reader.ReadUInt(); count > 0; count--)
            {
                var op = (Operation)reader.ReadByte();
                if (op == Operation.OP_CLEAR) Clear();
                else if (op == Operation.OP_ADD) Add(reader.Read<T>());
                else Remove(reader.Read<T>());
            }
        }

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
