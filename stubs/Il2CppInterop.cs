// Stand-in for Il2CppInterop, which wraps the game's native IL2CPP objects for managed code.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static Int64 lastPointer;

        public Il2CppObjectBase() : this(NewPointer())
        {
        }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        // One value per native object.
        public IntPtr Pointer { get; }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }

        internal static IntPtr NewPointer()
        {
            return new IntPtr(Interlocked.Increment(ref lastPointer));
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            // This only records the type, whereas Il2CppInterop builds a native IL2CPP class for
            // it.
            Registered.Add(typeof(T));
        }
    }
}
