// Stand-in for the host program's COM helpers: attaching to a running application and reading
// its members late-bound.
using System;
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void CLSIDFromProgID(string progId, out Guid clsid);

        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object instance);

        /// <summary>The running instance registered for the ProgID; throws a COMException when none runs.</summary>
        public static object GetActiveObject(string progId)
        {
            CLSIDFromProgID(progId, out var clsid);
            GetActiveObject(ref clsid, IntPtr.Zero, out var instance);
            return instance;
        }
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>A dynamic view of the object whose members are read through reflection.</summary>
        public static dynamic AsDynamic(object instance) => new ReflectionDynamicWrapper(instance);

        private class ReflectionDynamicWrapper : DynamicObject
        {
            private readonly object instance;

            public ReflectionDynamicWrapper(object instance) => this.instance = instance;

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = instance.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, instance, null);
                return true;
            }
        }
    }
}
