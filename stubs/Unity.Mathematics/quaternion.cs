// Stand-in for Unity.Mathematics.quaternion: a unit rotation (x, y, z, w) with real rotation math and the UnityEngine.Quaternion conversions.
#pragma warning disable CS8981
using System;
using System.Globalization;
using UnityEngine;

namespace Unity.Mathematics
{
    [Serializable]
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;

        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }

        /// <summary>A rotation of angle radians about a unit axis.</summary>
        public static quaternion AxisAngle(float3 axis, float angle)
        {
            float s = math.sin(angle * 0.5f);
            return new quaternion(axis.x * s, axis.y * s, axis.z * s, math.cos(angle * 0.5f));
        }

        public static quaternion RotateZ(float angle) => AxisAngle(new float3(0f, 0f, 1f), angle);

        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        public bool Equals(quaternion other) => value.Equals(other.value);
        public override bool Equals(object obj) => obj is quaternion other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "quaternion({0}f, {1}f, {2}f, {3}f)", value.x, value.y, value.z, value.w);
    }
}
