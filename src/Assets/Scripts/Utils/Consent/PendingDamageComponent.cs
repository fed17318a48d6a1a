/*
 * ECS component that pairs a pending damage amount with its world impact position.
 */
using Unity.Entities;
using Unity.Mathematics;
    public struct PendingDamage : IComponentData
    {
        public int                amount;
        public float3             impactPosition;
    }
