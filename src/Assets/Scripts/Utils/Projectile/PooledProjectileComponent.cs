/*
 * ECS component that holds a projectile's pool id and whether it is active.
 */
using Unity.Entities;
    public struct PooledProjectile : IComponentData
    {
        public bool               isActive;
        public int                poolId;
    }
