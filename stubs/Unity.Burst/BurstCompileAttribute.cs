// Stand-in for Unity.Burst's BurstCompile attribute (engine not available here): marks code only; it runs as plain C#.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute() { }
    }
}
