// Stand-in for Unity.Transforms.LocalTransform: an entity's position, rotation and uniform scale.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    public struct LocalTransform : IComponentData
    {
        public float3 Position;
        public float Scale;
        public quaternion Rotation;

        public static LocalTransform FromPosition(float3 position) =>
            new LocalTransform { Position = position, Scale = 1f, Rotation = quaternion.identity };

        public static LocalTransform FromPositionRotationScale(float3 position, quaternion rotation, float scale) =>
            new LocalTransform { Position = position, Scale = scale, Rotation = rotation };
    }
}
