// Stand-in for Outlook's COM boundary: exposes a managed implementation of the Outlook interfaces
// through native vtables, so that the add-in holds real runtime-callable wrappers (Marshal.IsComObject,
// Marshal.ReleaseComObject, casts through QueryInterface), as it does with Outlook.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public static class ComObject
    {
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private const int E_FAIL = unchecked((int)0x80004005);
        private static readonly Guid IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        private delegate int Slot(IntPtr self, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5);

        private class Identity
        {
            public object Implementation;
            public IntPtr Unknown;
            public Dictionary<Type, IntPtr> Blocks = new Dictionary<Type, IntPtr>();
        }

        private static readonly object sync = new object();
        private static readonly List<Slot> slots = new List<Slot>();
        private static readonly Dictionary<Type, IntPtr> vtables = new Dictionary<Type, IntPtr>();
        private static readonly Dictionary<IntPtr, Identity> owners = new Dictionary<IntPtr, Identity>();
        private static readonly Dictionary<object, Identity> kept = new Dictionary<object, Identity>();

        /// <summary>The runtime-callable wrapper through which the add-in sees an implementation.</summary>
        public static object Wrap(object implementation)
        {
            return implementation == null ? null : Marshal.GetObjectForIUnknown(Identify(implementation).Unknown);
        }

        // Outlook hands out a new object on most calls; an inspector and an explorer keep one identity.
        private static Identity Identify(object implementation)
        {
            lock (sync)
            {
                if (kept.TryGetValue(implementation, out var identity))
                {
                    return identity;
                }

                identity = new Identity { Implementation = implementation, Unknown = NewBlock(null) };
                owners[identity.Unknown] = identity;
                foreach (var type in implementation.GetType().GetInterfaces().Where(i => i.IsImport))
                {
                    var block = NewBlock(type);
                    identity.Blocks[type] = block;
                    owners[block] = identity;
                }

                if (implementation is Inspector || implementation is Explorer)
                {
                    kept[implementation] = identity;
                }

                return identity;
            }
        }

        private static IntPtr NewBlock(Type type)
        {
            var block = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(block, VTable(type));
            return block;
        }

        private static IntPtr VTable(Type type)
        {
            if (vtables.TryGetValue(type ?? typeof(object), out var table))
            {
                return table;
            }

            // The AddRef and Release slots do nothing and always return 1, so, unlike a COM
            // object, which counts references and frees itself at zero, no block or vtable here is
            // ever released and Marshal.ReleaseComObject frees nothing.
            var entries = new List<Slot> { QueryInterface, (self, a1, a2, a3, a4, a5) => 1, (self, a1, a2, a3, a4, a5) => 1 };
            if (type != null)
            {
                foreach (var method in type.GetMethods().OrderBy(m => m.MetadataToken))
                {
                    entries.Add((self, a1, a2, a3, a4, a5) => Invoke(self, method, new[] { a1, a2, a3, a4, a5 }));
                }
            }

            table = Marshal.AllocHGlobal(IntPtr.Size * entries.Count);
            for (var i = 0; i < entries.Count; i++)
            {
                slots.Add(entries[i]);
                Marshal.WriteIntPtr(table, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(entries[i]));
            }

            vtables[type ?? typeof(object)] = table;
            return table;
        }

        private static int QueryInterface(IntPtr self, IntPtr iid, IntPtr result, IntPtr a3, IntPtr a4, IntPtr a5)
        {
            var guid = Marshal.PtrToStructure<Guid>(iid);
            Identity identity;
            lock (sync)
            {
                identity = owners[self];
            }

            var found = guid == IUnknown ? identity.Unknown : identity.Blocks.FirstOrDefault(b => b.Key.GUID == guid).Value;
            Marshal.WriteIntPtr(result, found);
            return found == IntPtr.Zero ? E_NOINTERFACE : 0;
        }

        private static int Invoke(IntPtr self, MethodInfo method, IntPtr[] native)
        {
            try
            {
                object implementation;
                lock (sync)
                {
                    implementation = owners[self].Implementation;
                }

                var parameters = method.GetParameters();
                var args = parameters.Select((p, i) => FromNative(p.ParameterType, native[i])).ToArray();
                var result = method.Invoke(implementation, args);
                if (method.ReturnType != typeof(void))
                {
                    ToNative(method.ReturnType, result, native[parameters.Length]);
                }

                return 0;
            }
            catch (Exception)
            {
                // Any exception from the implementation becomes a bare E_FAIL with no error
                // information, so the add-in's COMException carries neither Outlook's error code
                // nor its message.
                return E_FAIL;
            }
        }

        private static object FromNative(Type type, IntPtr value)
        {
            if (type == typeof(string))
            {
                return value == IntPtr.Zero ? null : Marshal.PtrToStringBSTR(value);
            }

            if (type == typeof(int) || type.IsEnum)
            {
                return type.IsEnum ? Enum.ToObject(type, (int)value.ToInt64()) : (int)value.ToInt64();
            }

            if (value == IntPtr.Zero)
            {
                return null;
            }

            lock (sync)
            {
                if (owners.TryGetValue(value, out var identity))
                {
                    return identity.Implementation;
                }
            }

            var managed = Marshal.GetObjectForIUnknown(value);
            return managed == Type.Missing ? null : managed;
        }

        private static void ToNative(Type type, object value, IntPtr result)
        {
            if (type == typeof(string))
            {
                Marshal.WriteIntPtr(result, value == null ? IntPtr.Zero : Marshal.StringToBSTR((string)value));
            }
            else if (type == typeof(bool))
            {
                Marshal.WriteInt16(result, (short)((bool)value ? -1 : 0));
            }
            else if (type == typeof(int) || type.IsEnum)
            {
                Marshal.WriteInt32(result, Convert.ToInt32(value));
            }
            else if (type == typeof(DateTime))
            {
                Marshal.WriteInt64(result, BitConverter.DoubleToInt64Bits(((DateTime)value).ToOADate()));
            }
            else if (type.IsImport)
            {
                Marshal.WriteIntPtr(result, value == null ? IntPtr.Zero : Identify(value).Blocks[type]);
            }
            else
            {
                // a VARIANT: its type at offset 0, its value at offset 8
                Marshal.WriteInt64(result, 0, 0);
                Marshal.WriteInt64(result, 8, 0);
                Marshal.WriteInt64(result, 16, 0);
                if (value is string text)
                {
                    Marshal.WriteInt16(result, 8);
                    Marshal.WriteIntPtr(result, 8, Marshal.StringToBSTR(text));
                }
                else if (value != null)
                {
                    Marshal.WriteInt16(result, 13);
                    Marshal.WriteIntPtr(result, 8, Identify(value).Unknown);
                }
            }
        }
    }
}
