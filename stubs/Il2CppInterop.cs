// Stand-in for the Il2CppInterop runtime: object casts, the type handle, reference arrays, and the class injector,
// where the stand-in engine finds a registered component type's Update and OnDestroy.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> : ReadOnlyCollection<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(IList<T> items) : base(items)
        {
        }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>() => typeof(T);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            foreach (var message in new[] { "Update", "OnDestroy" })
            {
                var method = typeof(T).GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null)
                {
                    Messages[(typeof(T), message)] = method;
                }
            }
        }

        /// <summary>Calls a registered type's engine message (Update, OnDestroy) on the object.</summary>
        internal static void Send(object target, string message)
        {
            if (Messages.TryGetValue((target.GetType(), message), out var method))
            {
                method.Invoke(target, null);
            }
        }
    }
}
