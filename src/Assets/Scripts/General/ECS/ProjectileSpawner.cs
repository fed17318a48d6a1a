/*
 * Turns attack requests from GameObject code into projectiles queued through SpawnProjectileSystem
 * in the default ECS world. Every public overload funnels into the private SpawnProjectile. That
 * method may upgrade the attack to a fire attack, then passes this component's speed, timing, pool
 * id and modes with an EndSimulation command buffer, so each projectile entity appears when that
 * buffer plays back rather than at once. The multi-projectile overloads spread arc heights
 * symmetrically around arcHeight, and the moving-target one aims at a predicted intercept point.
 * Awake must find the world first, or the component disables itself.
 */
using UnityEngine;
using Unity.Entities;
using Unity.Transforms;

/// <summary>
/// MonoBehaviour component that spawns projectile entities into the ECS world.
/// Creates projectile entities with appropriate components for flight and rendering.
/// </summary>
public class ProjectileSpawner : MonoBehaviour
{
    /// <summary>
    /// This speed is used both for the spawned projectiles and for the intercept prediction in
    /// SpawnMultipleProjectiles.
    /// </summary>
    public float speed = 6f;
    public float arcHeight = 1.2f;
    [Header("Projectile Configuration")]
    public int projectilePoolId;
    [Tooltip("The single source of truth for how projectiles spawned by this component travel.")]
    public ProjectileFlightMode flightMode = ProjectileFlightMode.Linear;
    [Tooltip("The single source of truth for how projectiles spawned by this component resolve their target.")]
    public ProjectileTargetMode targetMode = ProjectileTargetMode.FixedLocation;
    
    [Header("Timing")]
    public float despawnDuration = 0.5f;
    public float arriveThreshold = 0.05f;
    public float hitRadius = 0.4f;
    
    private Unity.Entities.World _world;
    private SpawnProjectileSystem _spawnSystem;
    
    void Awake()
    {
        _world = Unity.Entities.World.DefaultGameObjectInjectionWorld;
        
        if (_world == null)
        {
            Debug.LogError("ECS World not found! Make sure DOTS is properly initialized.");
            // Disabling stops Unity's messages, but callers can still reach the spawn methods; the
            // private overload then logs an error because _spawnSystem was never set.
            enabled = false;
            return;
        }
        
        _spawnSystem = _world.GetOrCreateSystemManaged<SpawnProjectileSystem>();
    }
    
    /// <summary>
    /// Spawns a projectile targeting a world position.
    /// </summary>
    public void SpawnProjectile(Vector3 spawnPosition, Vector3 targetPosition, int damage)
    {
        // No entity, GameObject id or attack information is passed. Defender is sent only to fill
        // the faction argument, with hasTargetFaction false.
        SpawnProjectile(spawnPosition, targetPosition, Entity.Null, EntityId.None, false, UnitFaction.Defender, damage, arcHeight);
    }
    
    /// <summary>
    /// Spawns a projectile targeting an entity (tracks moving targets).
    /// </summary>
    public void SpawnProjectile(Vector3 spawnPosition, Entity targetEntity, int damage)
    {
        if (targetEntity == Entity.Null)
        {
            Debug.LogWarning("Cannot spawn projectile with null target entity");
            return;
        }
        
        EntityManager em = _world.EntityManager;
        // The target's current position becomes the initial target point, and the entity itself is
        // also passed to the spawn system.
        if (em.HasComponent<LocalTransform>(targetEntity))
        {
            var targetTransform = em.GetComponentData<LocalTransform>(targetEntity);
            SpawnProjectile(spawnPosition, targetTransform.Position, targetEntity, EntityId.None, false, UnitFaction.Defender, damage, arcHeight);
        }
        else
        {
            Debug.LogWarning("Target entity has no LocalTransform component");
        }
    }

    private void SpawnProjectile(Vector3 spawnPosition, Vector3 targetPosition, Entity targetEntity, EntityId targetGameObjectInstanceID, bool hasTargetFaction, UnitFaction targetFaction, int damage, float resolvedArcHeight, AttackInformation attackInformation = null)
    {
        if (_spawnSystem == null)
        {
            Debug.LogError("SpawnProjectileSystem not initialized");
            return;
        }
        
        // The fire roll runs once per call, so in the multi-projectile loops each projectile rolls
        // on its own. A fresh command buffer is then taken from
        // EndSimulationEntityCommandBufferSystem, so the spawn is deferred to that system's
        // playback.
        attackInformation = ResolveFireArrowAttack(attackInformation);

        // Get command buffer for spawning
        EntityCommandBuffer ecb = _world.GetOrCreateSystemManaged<EndSimulationEntityCommandBufferSystem>().CreateCommandBuffer();

        // Queue projectile spawn
        _spawnSystem.SpawnProjectile(
            ecb, 
            projectilePoolId, 
            spawnPosition, 
            targetPosition, 
            speed, 
            damage, 
            flightMode,
            targetMode,
            targetEntity,
            targetGameObjectInstanceID,
            hasTargetFaction,
            targetFaction,
            resolvedArcHeight,
            despawnDuration,
            arriveThreshold,
            hitRadius,
            GetSourceGameObjectInstanceID(attackInformation),
            attackInformation?.WasStrengthBuffed ?? false,
            attackInformation?.IsCritical ?? false,
            attackInformation?.IsFireAttack ?? false,
            attackInformation?.MainDamageType ?? DamageType.Physical,
            attackInformation?.SecondaryDamageType != null,
            attackInformation?.SecondaryDamageType ?? DamageType.Physical,
            attackInformation?.RangerRicochetsRemaining ?? 0,
            attackInformation?.OriginalDamage ?? 0
        );
    }

    private static AttackInformation ResolveFireArrowAttack(AttackInformation attackInformation)
    {
        // The attack is returned unchanged when it is null, is already a fire attack, or does not
        // come from an object carrying Defender.
        if (attackInformation == null || attackInformation.IsFireAttack || !IsDefenderSource(attackInformation.SourceObject))
        {
            return attackInformation;
        }

        // The research value is passed as null when there is no GameManager instance.
        float fireChance = FireResearchApplicator.GetFireArrowChance(
            GameManager.Instance != null ? GameManager.Instance.research : null);

        // A chance of 0.25 turns the attack into fire only when the random roll falls below 0.25,
        // about one time in four.
        if (fireChance <= 0.0f || UnityEngine.Random.value >= fireChance)
        {
            return attackInformation;
        }

        // A new AttackInformation is built with the fire flag set and all other fields copied, so
        // the instance passed in is not altered here.
        return new AttackInformation(
            attackInformation.SourceObject,
            attackInformation.WasStrengthBuffed,
            attackInformation.OriginalDamage,
            attackInformation.IsCritical,
            attackInformation.RangerRicochetsRemaining,
            true,
            attackInformation.MainDamageType,
            attackInformation.SecondaryDamageType,
            attackInformation.IsReflected,
            attackInformation.DamageDealer,
            attackInformation.SourceEntityId);
    }

    private static bool IsDefenderSource(UnityEngine.Object sourceObject)
    {
        if (sourceObject is GameObject sourceGameObject)
        {
            // Defender is looked for only on the source GameObject, or on the GameObject of a
            // source component, not on its parents.
            return sourceGameObject.TryGetComponent(out Defender _);
        }

        return sourceObject is Component sourceComponent && sourceComponent.TryGetComponent(out Defender _);
    }
    
    /// <summary>
    /// Spawns a projectile targeting a GameObject (tracks moving targets).
    /// </summary>
    public void SpawnProjectile(Vector3 spawnPosition, GameObject targetGameObject, int damage)
    {
        if (targetGameObject == null)
        {
            Debug.LogWarning("Cannot spawn projectile with null target GameObject");
            return;
        }

        bool hasTargetFaction = TryGetTargetFaction(targetGameObject.transform, out UnitFaction targetFaction);

        // The GameObject's entity id is sent instead of an ECS entity, together with its current
        // position and its faction when one was found.
        SpawnProjectile(spawnPosition, targetGameObject.transform.position, Entity.Null, targetGameObject.GetEntityId(), hasTargetFaction, targetFaction, damage, arcHeight);
    }
    
    /// <summary>
    /// Spawns multiple projectiles predicting the intercept point based on target's movement.
    /// </summary>
    public void SpawnMultipleProjectiles(Vector3 spawnPosition, Transform targetTransform, Vector3 targetVelocity, int numberOfProjectiles, int damage, Entity targetEntity = default, AttackInformation attackInformation = null)
    {
        if (numberOfProjectiles <= 0)
        {
            Debug.LogWarning("numberOfProjectiles must be greater than 0");
            return;
        }

        // The GameObject id stays None when there is no target transform.
        EntityId targetGameObjectInstanceID = EntityId.None;
        if (targetTransform != null)
        {
            GameObject targetGameObject = targetTransform.gameObject;
            if (targetGameObject != null)
            {
                targetGameObjectInstanceID = targetGameObject.GetEntityId();
            }
        }

        bool hasTargetFaction = TryGetTargetFaction(targetTransform, out UnitFaction targetFaction);

        // The inputs to the prediction do not change between iterations, so every projectile aims
        // at the same intercept point. With no target transform, the prediction starts from the
        // spawn position instead.
        for (int i = 0; i < numberOfProjectiles; i++)
        {
            // Calculate intercept point: best guess where target will be when projectile arrives
            Vector3 interceptTarget = PredictInterceptPoint(
                spawnPosition,
                targetTransform != null ? targetTransform.position : spawnPosition,
                targetVelocity,
                speed
            );

            // Vary arc height slightly for each projectile
            float arcHeightMult = 1.0f;
            if (numberOfProjectiles > 1)
            {
                // The multipliers are centred on 1 in steps of 0.2. Three projectiles get 0.8, 1.0
                // and 1.2, two get 0.9 and 1.1, and four get 0.7, 0.9, 1.1 and 1.3.
                arcHeightMult = 1.0f + (i - (numberOfProjectiles - 1) / 2f) * 0.2f;
            }

            SpawnProjectile(spawnPosition, interceptTarget, targetEntity, targetGameObjectInstanceID, hasTargetFaction, targetFaction, damage, arcHeight * arcHeightMult, attackInformation);
        }
    }

    /// <summary>
    /// Spawns multiple fixed-destination projectiles toward the same destination with slight arc variety.
    /// </summary>
    public void SpawnMultipleProjectiles(Vector3 spawnPosition, Vector3 targetPosition, int numberOfProjectiles, int damage, AttackInformation attackInformation = null)
    {
        if (numberOfProjectiles <= 0)
        {
            Debug.LogWarning("numberOfProjectiles must be greater than 0");
            return;
        }

        for (int i = 0; i < numberOfProjectiles; i++)
        {
            float arcHeightMult = 1.0f;
            if (numberOfProjectiles > 1)
            {
                arcHeightMult = 1.0f + (i - (numberOfProjectiles - 1) / 2f) * 0.2f;
            }

            // This overload uses the same arc spread, but passes no target entity, GameObject or
            // faction.
            SpawnProjectile(spawnPosition, targetPosition, Entity.Null, EntityId.None, false, UnitFaction.Defender, damage, arcHeight * arcHeightMult, attackInformation);
        }
    }

    /// <summary>
    /// The source id is taken in this order: an explicit SourceEntityId, then a GameObject source,
    /// then a component source's GameObject, and otherwise None.
    /// </summary>
    private static EntityId GetSourceGameObjectInstanceID(AttackInformation attackInformation)
    {
        if (attackInformation == null)
        {
            return EntityId.None;
        }

        if (attackInformation.SourceEntityId != EntityId.None)
        {
            return attackInformation.SourceEntityId;
        }

        if (attackInformation.SourceObject is GameObject sourceGameObject)
        {
            return sourceGameObject.GetEntityId();
        }

        if (attackInformation.SourceObject is Component sourceComponent)
        {
            return sourceComponent.gameObject.GetEntityId();
        }

        return EntityId.None;
    }

   /// <summary>
   /// Components are checked in order (FactionUnit, Base, TargetableTrap, CursedKingHandTarget),
   /// and the first that yields a faction wins. A CursedKingHandTarget whose TryGetFaction fails
   /// falls through to the default.
   /// </summary>
   private static bool TryGetTargetFaction(Transform targetTransform, out UnitFaction targetFaction)
    {
        if (targetTransform != null)
        {
            if (targetTransform.TryGetComponent<FactionUnit>(out var factionUnit))
            {
                targetFaction = factionUnit.Faction;
                return true;
            }

            if (targetTransform.TryGetComponent<Base>(out var targetBase))
            {
                targetFaction = targetBase.faction;
                return true;
            }

            if (targetTransform.TryGetComponent<TargetableTrap>(out var targetableTrap))
            {
                targetFaction = targetableTrap.Faction;
                return true;
            }

            if (targetTransform.TryGetComponent<CursedKingHandTarget>(out var cursedKingHandTarget)
                && cursedKingHandTarget.TryGetFaction(out targetFaction))
            {
                return true;
            }
        }

        // The out value must be assigned, so Defender is returned here with false, meaning no
        // faction was found.
        targetFaction = UnitFaction.Defender;
        return false;
    }
    
    void OnDestroy()
    {
        // Nothing to clean up with hybrid entity approach
    }
    
    /// <summary>
    /// Predicts where a target will be in the future based on their velocity.
    /// </summary>
    public static Vector3 PredictInterceptPoint(Vector3 shooterPos, Vector3 targetPos, Vector3 targetVel, float projectileSpeed)
    {
        // The quadratic comes from requiring the target's future offset, toTarget + v·t, to have
        // length speed·t, which expands to (v·v − s²)t² + 2(v·toTarget)t + toTarget·toTarget = 0.
        Vector3 toTarget = targetPos - shooterPos;

        // Quadratic equation components
        float a = Vector3.Dot(targetVel, targetVel) - projectileSpeed * projectileSpeed;
        float b = 2f * Vector3.Dot(targetVel, toTarget);
        float c = Vector3.Dot(toTarget, toTarget);

        // Discriminant
        float disc = (b * b) - (4f * a * c);

        // A negative discriminant means the projectile can never reach the target's path in time.
        // An a near zero means the target and projectile speeds are equal and the quadratic
        // formula would divide by about zero. In both cases the current position is returned.
        if (disc < 0f || Mathf.Abs(a) < 0.0001f)
        {
            // No solution or a ≈ 0 (projectile too slow or direction wrong)
            return targetPos;
        }

        float sqrtDisc = Mathf.Sqrt(disc);

        // Two possible times
        float t1 = (-b - sqrtDisc) / (2f * a);
        float t2 = (-b + sqrtDisc) / (2f * a);

        // Pick the smallest positive time
        float t = Mathf.Min(t1, t2);
        // Take a shooter at the origin, a target at (10,0,0) moving at (0,3,0), and speed 5. Then
        // a = -16, b = 0 and c = 100, so disc = 6400, t1 = 2.5 and t2 = -2.5. The minimum is
        // negative, so 2.5 is used, giving (10,7.5,0), which is 12.5 away, exactly 5 × 2.5.
        if (t < 0)
        {
            t = Mathf.Max(t1, t2);
        }

        // Both roots are negative, so the only solutions lie in the past and the current position
        // is used.
        if (t < 0)
        {
            return targetPos; // no valid intercept
        }

        return targetPos + targetVel * t;
    }
}
