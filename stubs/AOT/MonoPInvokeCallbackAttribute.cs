// Stand-in for Mono's AOT.MonoPInvokeCallbackAttribute (Mono/IL2CPP not here): marks a static method called back
// from native code; .NET needs nothing more.
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { DelegateType = type; }

        public Type DelegateType { get; }
    }
}
