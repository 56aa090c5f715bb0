// Part of the Photon stand-in: Photon's serialization, turned into "BCL types only" for the trip
// through the host's relay, which is shared by instances that each load their own copy of Photon and
// UnityEngine. Outgoing values are copied to plain types (a Hashtable to a Dictionary<object, object>,
// a Player to its actor number, a struct such as Vector3 to its type name and field values); incoming
// ones are copied back into this instance's own types. Types Photon cannot send throw, as in Photon.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>
    /// Out turns a value into nested plain values, and marks players, typed arrays and structs as a
    /// KeyValuePair of a name and values; In undoes this on arrival, rebuilding the marked values
    /// through Tagged and Resolve, which looks up each type by name in this instance's load context
    /// and caches it.
    /// </summary>
    internal static class Wire
    {
        const string PlayerTag = "Photon.Realtime.Player";
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        static bool Plain(Type t) => t.IsPrimitive || t == typeof(string) || t == typeof(decimal);

        internal static object Out(object v)
        {
            switch (v)
            {
                case null: return null;
                case string _: return v;
                case Player p: return new KeyValuePair<string, object[]>(PlayerTag, new object[] { p.ActorNumber });
                case Dictionary<object, object> d:
                    var copy = new Dictionary<object, object>(d.Count);
                    foreach (var kv in d) copy[Out(kv.Key)] = Out(kv.Value);
                    return copy;
                case Array a:
                    var et = a.GetType().GetElementType();
                    if (Plain(et)) return a.Clone();
                    var items = new object[a.Length];
                    for (int i = 0; i < a.Length; i++) items[i] = Out(a.GetValue(i));
                    return et == typeof(object) ? items : new KeyValuePair<string, object[]>("[]" + et.FullName, items);
            }
            var type = v.GetType();
            if (Plain(type)) return v;
            if (type.IsEnum) return Convert.ChangeType(v, Enum.GetUnderlyingType(type));
            // Photon sends a custom struct only if its type is registered with
            // PhotonPeer.RegisterType, but this stub sends any struct field by field through
            // reflection.
            if (type.IsValueType)
                return new KeyValuePair<string, object[]>(type.FullName, type.GetFields(Fields).Select(f => Out(f.GetValue(v))).ToArray());
            throw new InvalidOperationException($"Photon cannot serialize a {type.FullName}");
        }

        internal static Dictionary<object, object> OutTable(Hashtable h) => h == null ? null : (Dictionary<object, object>)Out(h);

        // bytes counts roughly what the value would take on Photon's wire.
        internal static object In(object v, Room room, ref int bytes)
        {
            switch (v)
            {
                case null: bytes += 1; return null;
                case string s: bytes += 3 + s.Length; return s;
                case Dictionary<object, object> d:
                    var h = new Hashtable(d.Count);
                    bytes += 3;
                    foreach (var kv in d) h[In(kv.Key, room, ref bytes)] = In(kv.Value, room, ref bytes);
                    return h;
                case string[] strings:
                    bytes += 3;
                    foreach (var s in strings) bytes += 3 + (s?.Length ?? 0);
                    return strings.Clone();
                case object[] items when items.GetType() == typeof(object[]):
                    var copy = new object[items.Length];
                    bytes += 3;
                    for (int i = 0; i < items.Length; i++) copy[i] = In(items[i], room, ref bytes);
                    return copy;
                case Array a:
                    bytes += 3 + (a.GetType().GetElementType().IsPrimitive ? Buffer.ByteLength(a) : 4 * a.Length);
                    return a.Clone();
                case KeyValuePair<string, object[]> tagged:
                    return Tagged(tagged.Key, tagged.Value, room, ref bytes);
            }
            bytes += 1 + (v is bool || v is byte ? 1 : v is short || v is char ? 2 : v is long || v is double ? 8 : 4);
            return v;
        }

        static object Tagged(string name, object[] values, Room room, ref int bytes)
        {
            if (name == PlayerTag)
            {
                bytes += 5;
                return room?.GetPlayer((int)values[0]);
            }
            if (name.StartsWith("[]"))
            {
                var et = Resolve(name.Substring(2));
                var arr = Array.CreateInstance(et, values.Length);
                bytes += 3;
                for (int i = 0; i < values.Length; i++) arr.SetValue(In(values[i], room, ref bytes), i);
                return arr;
            }
            var type = Resolve(name);
            object boxed = RuntimeHelpers.GetUninitializedObject(type);
            var fields = type.GetFields(Fields);
            bytes += 2;
            for (int i = 0; i < fields.Length && i < values.Length; i++) fields[i].SetValue(boxed, In(values[i], room, ref bytes));
            return boxed;
        }

        // A type by name, as this instance's own assemblies define it.
        static Type Resolve(string fullName)
        {
            if (types.TryGetValue(fullName, out Type t)) return t;
            var context = AssemblyLoadContext.GetLoadContext(typeof(Wire).Assembly) ?? AssemblyLoadContext.Default;
            t = Type.GetType(fullName)
                ?? context.Assemblies.Select(a => a.GetType(fullName)).FirstOrDefault(x => x != null)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(x => x != null && AssemblyLoadContext.GetLoadContext(x.Assembly) == context)
                ?? throw new InvalidOperationException($"Photon cannot deserialize a {fullName}: no such type here");
            return types[fullName] = t;
        }
    }
}
