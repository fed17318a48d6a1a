// Stand-in for Unity.Mathematics.math: the scalar and vector functions the scripts call, computed for real.
#pragma warning disable CS8981
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// Only these overloads exist; Unity's math also has float4 and int3 forms, normalize, round
    /// and many more functions.
    /// </summary>
    public static class math
    {
        public const float PI = 3.14159265358979323846f;

        /// <summary>
        /// Math.Abs throws OverflowException for int.MinValue, where Unity's math.abs returns
        /// int.MinValue; the int2 overload below does the same.
        /// </summary>
        public static int abs(int x) => Math.Abs(x);
        public static float abs(float x) => Math.Abs(x);
        public static float2 abs(float2 x) => new float2(Math.Abs(x.x), Math.Abs(x.y));
        public static float3 abs(float3 x) => new float3(Math.Abs(x.x), Math.Abs(x.y), Math.Abs(x.z));
        public static int2 abs(int2 x) => new int2(Math.Abs(x.x), Math.Abs(x.y));

        public static int min(int a, int b) => Math.Min(a, b);
        public static float min(float a, float b) => MathF.Min(a, b);
        public static float2 min(float2 a, float2 b) => new float2(min(a.x, b.x), min(a.y, b.y));
        public static float3 min(float3 a, float3 b) => new float3(min(a.x, b.x), min(a.y, b.y), min(a.z, b.z));
        public static int max(int a, int b) => Math.Max(a, b);
        public static float max(float a, float b) => MathF.Max(a, b);
        public static float2 max(float2 a, float2 b) => new float2(max(a.x, b.x), max(a.y, b.y));
        public static float3 max(float3 a, float3 b) => new float3(max(a.x, b.x), max(a.y, b.y), max(a.z, b.z));

        public static float cmin(float2 x) => min(x.x, x.y);
        public static float cmax(float2 x) => max(x.x, x.y);
        public static int cmin(int2 x) => Math.Min(x.x, x.y);
        public static int cmax(int2 x) => Math.Max(x.x, x.y);

        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float2 clamp(float2 x, float2 a, float2 b) => max(a, min(b, x));
        public static float3 clamp(float3 x, float3 a, float3 b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);

        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float2 lerp(float2 x, float2 y, float s) => x + s * (y - x);
        public static float3 lerp(float3 x, float3 y, float s) => x + s * (y - x);

        public static float select(float a, float b, bool c) => c ? b : a;
        public static float2 select(float2 a, float2 b, bool c) => c ? b : a;
        public static float3 select(float3 a, float3 b, bool c) => c ? b : a;

        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float floor(float x) => MathF.Floor(x);
        public static float2 floor(float2 x) => new float2(MathF.Floor(x.x), MathF.Floor(x.y));
        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);

        public static float dot(float2 x, float2 y) => x.x * y.x + x.y * y.y;
        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static float3 cross(float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);

        public static float lengthsq(float2 x) => dot(x, x);
        public static float lengthsq(float3 x) => dot(x, x);
        public static float length(float2 x) => MathF.Sqrt(dot(x, x));
        public static float length(float3 x) => MathF.Sqrt(dot(x, x));
        public static float distancesq(float2 x, float2 y) => lengthsq(y - x);
        public static float distancesq(float3 x, float3 y) => lengthsq(y - x);
        public static float distance(float2 x, float2 y) => length(y - x);
        public static float distance(float3 x, float3 y) => length(y - x);
    }
}
