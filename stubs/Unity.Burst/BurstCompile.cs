// Stand-in for Unity.Burst: the [BurstCompile] marker (code runs as plain .NET here) and the v128 mask type of IJobChunk.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
    }
}

namespace Unity.Burst.Intrinsics
{
    /// <summary>A 128-bit value; IJobChunk passes the chunk's enabled mask in one.</summary>
    public struct v128
    {
    }
}
