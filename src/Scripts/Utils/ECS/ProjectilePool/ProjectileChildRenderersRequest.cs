/*
 * ECS component with one flag: whether the projectile's child renderers should be shown.
 */
using Unity.Entities;
    public struct ProjectileChildRenderersRequest : IComponentData
    {
        public bool               shouldBeVisible;
    }
