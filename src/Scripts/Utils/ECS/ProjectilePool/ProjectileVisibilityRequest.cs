/*
 * ECS component with one flag: whether the projectile itself should be visible.
 */
using Unity.Entities;
    public struct ProjectileVisibilityRequest : IComponentData
    {
        public bool               shouldBeVisible;
    }
