using Unity.Entities;

/// <summary>
/// Authoring component for projectile entities.
/// Attach this to projectile prefabs that will be converted to ECS entities.
/// </summary>
public class ProjectileAuthoring : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Baker that converts ProjectileAuthoring to ECS components.
    /// </summary>
    private class Baker : Baker<ProjectileAuthoring>
    {
        /// <summary>
        /// Stores the same GameObject id as GameObjectReferenceAuthoring. It then adds
        /// ProjectileData with no target (Entity.Null and EntityId.None) and with start and last
        /// position at the prefab's baked position. Mode enums are stored as ints.
        /// </summary>
        public override void Bake(ProjectileAuthoring authoring)
        {
            // The Dynamic flag is used because projectiles move every frame.
            Entity entity = GetEntity(TransformUsageFlags.Dynamic);
            
            // Add reference to the source GameObject
            AddComponent(entity, new GameObjectReference
            {
                instanceId = authoring.gameObject.GetEntityId()
            });
            
            // Add projectile data with defaults (will be set by SpawnProjectileSystem)
            AddComponent(entity, new ProjectileData
            {
                targetPoint = UnityEngine.Vector3.zero,
                startPoint = authoring.transform.position,
                lastPosition = authoring.transform.position,
                speed = 0f,
                damage = 0,
                arcHeight = 0f,
                despawnDuration = 0f,
                arriveThreshold = 0f,
                hitRadius = 0f,
                flightMode = (int)ProjectileFlightMode.Linear,
                targetMode = (int)ProjectileTargetMode.FixedLocation,
                travelTime = 0.01f,
                t = 0f,
                hasArrived = false,
                despawnTimer = 0f,
                targetEntity = Entity.Null,
                targetGameObjectInstanceID = UnityEngine.EntityId.None,
                hasTargetFaction = false,
                targetFaction = UnitFaction.Enemy,
                sourceGameObjectInstanceID = UnityEngine.EntityId.None,
                wasStrengthBuffed = false,
                wasCritical = false,
                isFireAttack = false,
                mainDamageType = DamageType.Physical,
                hasSecondaryDamageType = false,
                secondaryDamageType = DamageType.Physical,
                rangerRicochetsRemaining = 0,
                originalDamage = 0
            });
        }
    }
}
