// Stand-in for Mirror: NetworkMessage, Writer<T>/Reader<T>, NetworkWriter/NetworkReader (real byte buffers), channels, message ids,
// and the writers/readers Mirror's weaver generates for the types of SyncVars and synced collections.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public static class Writer<T> { public static Action<NetworkWriter, T> write; }

    public static class Reader<T> { public static Func<NetworkReader, T> read; }

    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }

    public class NetworkWriter
    {
        byte[] buffer = new byte[64];
        public int Position;

        internal Span<byte> Take(int count)
        {
            if (Position + count > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Position + count));
            Span<byte> span = buffer.AsSpan(Position, count);
            Position += count;
            return span;
        }

        public byte[] ToArray() => buffer.AsSpan(0, Position).ToArray();
    }

    public class NetworkReader
    {
        readonly byte[] buffer;
        public int Position;

        public NetworkReader(byte[] bytes) { buffer = bytes; }

        public int Remaining => buffer.Length - Position;

        internal ReadOnlySpan<byte> Take(int count)
        {
            if (Remaining < count)
                throw new EndOfStreamException($"ReadBytes can't read {count} bytes because it would read past the end of the stream. {this}");
            ReadOnlySpan<byte> span = buffer.AsSpan(Position, count);
            Position += count;
            return span;
        }

        public override string ToString() => $"[Position={Position} Length={buffer.Length}]";
    }

    public static class NetworkWriterExtensions
    {
        public static void WriteByte(this NetworkWriter w, byte value) => w.Take(1)[0] = value;
        public static void WriteBool(this NetworkWriter w, bool value) => w.Take(1)[0] = (byte)(value ? 1 : 0);
        internal static void WriteUShort(this NetworkWriter w, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(w.Take(2), value);
        public static void WriteInt(this NetworkWriter w, int value) => BinaryPrimitives.WriteInt32LittleEndian(w.Take(4), value);
        public static void WriteUInt(this NetworkWriter w, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(w.Take(4), value);
        public static void WriteULong(this NetworkWriter w, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(w.Take(8), value);
        public static void WriteFloat(this NetworkWriter w, float value) => BinaryPrimitives.WriteSingleLittleEndian(w.Take(4), value);
        public static void WriteDouble(this NetworkWriter w, double value) => BinaryPrimitives.WriteDoubleLittleEndian(w.Take(8), value);

        // Length prefix is byte count + 1, so 0 stands for null.
        public static void WriteString(this NetworkWriter w, string value)
        {
            if (value == null) { w.WriteUShort(0); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length >= ushort.MaxValue) throw new IndexOutOfRangeException($"NetworkWriter.WriteString - Value too long: {bytes.Length} bytes");
            w.WriteUShort((ushort)(bytes.Length + 1));
            bytes.CopyTo(w.Take(bytes.Length));
        }

        // Length prefix is byte count + 1, so 0 stands for null.
        public static void WriteBytesAndSizeSegment(this NetworkWriter w, ArraySegment<byte> value)
        {
            if (value.Array == null) { w.WriteUInt(0); return; }
            w.WriteUInt((uint)value.Count + 1);
            value.AsSpan().CopyTo(w.Take(value.Count));
        }

        // Through Writer<T> when one is registered, else as the weaver writes T.
        public static void Write<T>(this NetworkWriter w, T value) => Weaved.Write(w, typeof(T), value);

        public static void WriteVector3(this NetworkWriter w, Vector3 value) { w.WriteFloat(value.x); w.WriteFloat(value.y); w.WriteFloat(value.z); }

        public static void WriteQuaternion(this NetworkWriter w, Quaternion value)
        {
            w.WriteFloat(value.x); w.WriteFloat(value.y); w.WriteFloat(value.z); w.WriteFloat(value.w);
        }
    }

    public static class NetworkReaderExtensions
    {
        public static byte ReadByte(this NetworkReader r) => r.Take(1)[0];
        public static bool ReadBool(this NetworkReader r) => r.Take(1)[0] != 0;
        internal static ushort ReadUShort(this NetworkReader r) => BinaryPrimitives.ReadUInt16LittleEndian(r.Take(2));
        public static int ReadInt(this NetworkReader r) => BinaryPrimitives.ReadInt32LittleEndian(r.Take(4));
        public static uint ReadUInt(this NetworkReader r) => BinaryPrimitives.ReadUInt32LittleEndian(r.Take(4));
        public static ulong ReadULong(this NetworkReader r) => BinaryPrimitives.ReadUInt64LittleEndian(r.Take(8));
        public static float ReadFloat(this NetworkReader r) => BinaryPrimitives.ReadSingleLittleEndian(r.Take(4));
        public static double ReadDouble(this NetworkReader r) => BinaryPrimitives.ReadDoubleLittleEndian(r.Take(8));

        public static string ReadString(this NetworkReader r)
        {
            ushort size = r.ReadUShort();
            return size == 0 ? null : Encoding.UTF8.GetString(r.Take(size - 1));
        }

        public static ArraySegment<byte> ReadBytesAndSizeSegment(this NetworkReader r)
        {
            uint size = r.ReadUInt();
            // The bytes are copied into a new array, while Mirror returns a segment over the
            // reader's own buffer.
            return size == 0 ? default : new ArraySegment<byte>(r.Take((int)size - 1).ToArray());
        }

        public static T Read<T>(this NetworkReader r) => (T)Weaved.Read(r, typeof(T));

        public static Vector3 ReadVector3(this NetworkReader r) => new Vector3(r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Quaternion ReadQuaternion(this NetworkReader r) => new Quaternion(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
    }

    // Packing: a message is its ushort id (a stable hash of the type's full name) followed by Writer<T>.write's bytes.
    internal static class MessagePacking
    {
        static readonly Dictionary<ushort, string> names = new Dictionary<ushort, string>();

        static class Ids<T> { internal static readonly ushort Id = Hash(typeof(T)); }

        internal static ushort Id<T>() => Ids<T>.Id;

        static ushort Hash(Type type)
        {
            uint hash = 2166136261;
            foreach (char c in type.FullName) hash = (hash ^ c) * 16777619;
            ushort id = (ushort)(hash ^ (hash >> 16));
            lock (names) names[id] = type.FullName;
            return id;
        }

        internal static string Name(ushort id) { lock (names) return names.TryGetValue(id, out string n) ? n : id.ToString(); }

        internal static byte[] Pack<T>(T message)
        {
            var writer = new NetworkWriter();
            writer.WriteUShort(Id<T>());
            if (Writer<T>.write == null) Debug.LogError($"No writer found for {typeof(T)}.");
            else Writer<T>.write(writer, message);
            return writer.ToArray();
        }

        // Reads the payload that follows the id; false (and an error line) when T has no reader.
        internal static bool TryRead<T>(NetworkReader reader, out T message)
        {
            message = default;
            if (Reader<T>.read == null) { Debug.LogError($"No reader found for {typeof(T)}."); return false; }
            message = Reader<T>.read(reader);
            return true;
        }

        // What the far side of a remote connection would decode (recorded in NetworkConnection.Sent).
        internal static object Unpack<T>(byte[] data)
        {
            var reader = new NetworkReader(data);
            reader.ReadUShort();
            return Reader<T>.read != null ? Reader<T>.read(reader) : data;
        }
    }

    // Mirror's built-in writers/readers and what its weaver generates for a synced type: the built-in types, a
    // registered Writer<T>/Reader<T>, enums as their underlying type, nullables (a presence flag first), network
    // components by netId and component index, and other structs and classes by their public fields in order (a class
    // with a null flag first).
    internal static class Weaved
    {
        /// <summary>
        /// Unlike Mirror, there are no built-ins here for types such as Vector2, Color, Guid,
        /// byte[], arrays or lists; they fall through to the public-field path below.
        /// </summary>
        static readonly Dictionary<Type, (Action<NetworkWriter, object> write, Func<NetworkReader, object> read)> builtIn =
            new Dictionary<Type, (Action<NetworkWriter, object>, Func<NetworkReader, object>)>
            {
                [typeof(bool)] = ((w, v) => w.WriteBool((bool)v), r => r.ReadBool()),
                [typeof(byte)] = ((w, v) => w.WriteByte((byte)v), r => r.ReadByte()),
                [typeof(sbyte)] = ((w, v) => w.WriteByte((byte)(sbyte)v), r => (sbyte)r.ReadByte()),
                [typeof(short)] = ((w, v) => w.WriteUShort((ushort)(short)v), r => (short)r.ReadUShort()),
                [typeof(ushort)] = ((w, v) => w.WriteUShort((ushort)v), r => r.ReadUShort()),
                [typeof(int)] = ((w, v) => w.WriteInt((int)v), r => r.ReadInt()),
                [typeof(uint)] = ((w, v) => w.WriteUInt((uint)v), r => r.ReadUInt()),
                [typeof(long)] = ((w, v) => w.WriteULong((ulong)(long)v), r => (long)r.ReadULong()),
                [typeof(ulong)] = ((w, v) => w.WriteULong((ulong)v), r => r.ReadULong()),
                [typeof(float)] = ((w, v) => w.WriteFloat((float)v), r => r.ReadFloat()),
                [typeof(double)] = ((w, v) => w.WriteDouble((double)v), r => r.ReadDouble()),
                [typeof(string)] = ((w, v) => w.WriteString((string)v), r => r.ReadString()),
                [typeof(Vector3)] = ((w, v) => w.WriteVector3((Vector3)v), r => r.ReadVector3()),
                [typeof(Quaternion)] = ((w, v) => w.WriteQuaternion((Quaternion)v), r => r.ReadQuaternion()),
            };

        static Delegate Registered(Type io, Type type, string field) => (Delegate)io.MakeGenericType(type).GetField(field).GetValue(null);

        static FieldInfo[] Fields(Type type) =>
            type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken).ToArray();

        internal static void Write(NetworkWriter w, Type type, object value)
        {
            if (builtIn.TryGetValue(type, out var io)) { io.write(w, value); return; }
            // DynamicInvoke wraps anything a registered writer throws in a
            // TargetInvocationException, whereas Mirror's generated code calls the writer
            // directly, so its exception surfaces as is.
            if (Registered(typeof(Writer<>), type, "write") is Delegate writer) { writer.DynamicInvoke(w, value); return; }
            if (type.IsEnum) { Type under = Enum.GetUnderlyingType(type); Write(w, under, Convert.ChangeType(value, under)); return; }
            if (Nullable.GetUnderlyingType(type) is Type inner)
            {
                w.WriteBool(value != null);
                if (value != null) Write(w, inner, value);
                return;
            }
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
            {
                var behaviour = (NetworkBehaviour)value;
                uint netId = behaviour != null ? behaviour.netId : 0;
                w.WriteUInt(netId);
                if (netId != 0) w.WriteByte((byte)Array.IndexOf(behaviour.netIdentity.NetworkBehaviours, behaviour));
                return;
            }
            // GameObject, Transform and NetworkIdentity reach this throw too, though Mirror has
            // built-in writers that send them by netId; for other component types Mirror's weaver
            // fails the build instead of throwing at send time.
            if (typeof(UnityEngine.Object).IsAssignableFrom(type)) throw new NotSupportedException($"No writer for {type}.");
            if (!type.IsValueType)
            {
                w.WriteBool(value != null);
                if (value == null) return;
            }
            foreach (FieldInfo f in Fields(type)) Write(w, f.FieldType, f.GetValue(value));
        }

        internal static object Read(NetworkReader r, Type type)
        {
            if (builtIn.TryGetValue(type, out var io)) return io.read(r);
            // A registered reader's exceptions are wrapped the same way, such as the
            // EndOfStreamException of a message that is too short.
            if (Registered(typeof(Reader<>), type, "read") is Delegate reader) return reader.DynamicInvoke(r);
            if (type.IsEnum) return Enum.ToObject(type, Read(r, Enum.GetUnderlyingType(type)));
            if (Nullable.GetUnderlyingType(type) is Type inner) return r.ReadBool() ? Read(r, inner) : null;
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
            {
                uint netId = r.ReadUInt();
                if (netId == 0) return null;
                int index = r.ReadByte();
                NetworkBehaviour[] behaviours = NetworkClient.spawned.TryGetValue(netId, out var identity) ? identity.NetworkBehaviours : new NetworkBehaviour[0];
                return index < behaviours.Length && type.IsInstanceOfType(behaviours[index]) ? behaviours[index] : null;
            }
            if (typeof(UnityEngine.Object).IsAssignableFrom(type)) throw new NotSupportedException($"No reader for {type}.");
            if (!type.IsValueType && !r.ReadBool()) return null;
            object value = Activator.CreateInstance(type, true);
            foreach (FieldInfo f in Fields(type)) f.SetValue(value, Read(r, f.FieldType));
            return value;
        }
    }
}
