/*
 * Dynamic buffer element that sets up pooling for one projectile prefab, with its pool id,
 * starting size, impact particle and attack type.
 */
using Unity.Entities;
    public struct ProjectilePoolConfig : IBufferElementData
    {
        public Entity             projectilePrefabEntity;
        public int                poolId;
        public bool               usePooling;
        public int                initialPoolSize;
        public Entity             impactParticlePrefabEntity;
        public AttackType         attackType;
    }
