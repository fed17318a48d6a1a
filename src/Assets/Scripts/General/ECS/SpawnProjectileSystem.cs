/*
 * Projectiles are created through a command buffer, then moved each update along a straight or
 * arced path toward a fixed or followed point until they arrive. A hit on a living target queues a
 * PendingDamage, which is applied later in the same update through the target's Damagable. A
 * missed fireball queues a PositionExplosionRequest, which is detonated after the hits. Ranger
 * arrows with ricochets left are retargeted after a hit. Pooled projectiles are hidden and stacked
 * per pool for reuse, while other projectiles are destroyed when their despawn timer ends.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Spawns projectile entities (from their ProjectilePoolConfig, pooled when it asks), flies them each frame,
/// deals their damage on arrival through the target GameObject's Damagable, routes fireball impacts
/// to the ExplosionManager and despawns them after their despawn duration.
/// </summary>
public partial class SpawnProjectileSystem : SystemBase
{
    // How far a Ranger's arrow looks for the next enemy after a hit.
    private const float RicochetRange = 3f;

    /// <summary>
    /// Hidden, reusable projectile entities for each pool id. TryTakeInactiveProjectile fills these
    /// on a pool's first use, and Despawn pushes entities back in.
    /// </summary>
    private readonly Dictionary<int, Stack<Entity>> inactiveProjectiles = new Dictionary<int, Stack<Entity>>();
    /// <summary>
    /// Reused by TryRicochet for each range query.
    /// </summary>
    private readonly List<FactionUnit> ricochetCandidates = new List<FactionUnit>();
    private EntityQuery projectileQuery;
    private EntityQuery pendingDamageQuery;
    private EntityQuery explosionRequestQuery;
    private EntityQuery poolConfigQuery;

    protected override void OnCreate()
    {
        base.OnCreate();
        projectileQuery = GetEntityQuery(typeof(ProjectileData));
        pendingDamageQuery = GetEntityQuery(typeof(ProjectileData), typeof(PendingDamage));
        explosionRequestQuery = GetEntityQuery(typeof(PositionExplosionRequest));
        poolConfigQuery = GetEntityQuery(typeof(ProjectilePoolConfig));
    }

    public void SpawnProjectile(
        EntityCommandBuffer ecb,
        int poolId,
        Vector3 spawnPosition,
        Vector3 targetPosition,
        float speed,
        int damage,
        ProjectileFlightMode flightMode,
        ProjectileTargetMode targetMode,
        Entity targetEntity,
        EntityId targetGameObjectInstanceID,
        bool hasTargetFaction,
        UnitFaction targetFaction,
        float arcHeight,
        float despawnDuration,
        float arriveThreshold,
        float hitRadius,
        EntityId sourceGameObjectInstanceID,
        bool wasStrengthBuffed,
        bool wasCritical,
        bool isFireAttack,
        DamageType mainDamageType,
        bool hasSecondaryDamageType,
        DamageType secondaryDamageType,
        int rangerRicochetsRemaining,
        int originalDamage)
    {
        // Without a matching pool config, the projectile becomes a bare entity with no impact
        // effect and the Normal attack type.
        bool hasPool = TryGetPoolConfig(poolId, out ProjectilePoolConfig pool);
        Entity entity;
        // A reused entity is shown again through a visibility request. When the stack is empty, a
        // new prefab instance is made instead. Because that instance also gets PooledProjectile
        // below, its first Despawn adds it to the stack and the pool grows.
        if (hasPool && pool.usePooling && TryTakeInactiveProjectile(pool, out entity))
        {
            ecb.AddComponent(entity, new ProjectileVisibilityRequest { shouldBeVisible = true });
        }
        else if (hasPool && pool.projectilePrefabEntity != Entity.Null)
        {
            entity = ecb.Instantiate(pool.projectilePrefabEntity);
        }
        else
        {
            entity = ecb.CreateEntity();
        }

        if (hasPool && pool.usePooling)
        {
            ecb.AddComponent(entity, new PooledProjectile { isActive = true, poolId = poolId });
        }

        ecb.AddComponent(entity, LocalTransform.FromPosition(spawnPosition));
        // A fresh ProjectileData leaves isInitialized, hasArrived, t and despawnTimer at their
        // defaults, so a reused entity starts its flight from scratch. These components take
        // effect only when the command buffer is played back.
        ecb.AddComponent(entity, new ProjectileData
        {
            targetPoint = targetPosition,
            startPoint = spawnPosition,
            lastPosition = spawnPosition,
            speed = speed,
            damage = damage,
            arcHeight = arcHeight,
            despawnDuration = despawnDuration,
            arriveThreshold = arriveThreshold,
            hitRadius = hitRadius,
            flightMode = (int)flightMode,
            targetMode = (int)targetMode,
            targetEntity = targetEntity,
            targetGameObjectInstanceID = targetGameObjectInstanceID,
            hasTargetFaction = hasTargetFaction,
            targetFaction = targetFaction,
            impactParticlePrefabEntity = hasPool ? pool.impactParticlePrefabEntity : Entity.Null,
            attackType = hasPool ? pool.attackType : AttackType.Normal,
            sourceGameObjectInstanceID = sourceGameObjectInstanceID,
            wasStrengthBuffed = wasStrengthBuffed,
            wasCritical = wasCritical,
            isFireAttack = isFireAttack,
            mainDamageType = mainDamageType,
            hasSecondaryDamageType = hasSecondaryDamageType,
            secondaryDamageType = secondaryDamageType,
            rangerRicochetsRemaining = rangerRicochetsRemaining,
            originalDamage = originalDamage
        });
    }

    public void ClearActiveProjectiles()
    {
        // Works on a copy of the entity list, because Despawn can destroy entities during the
        // loop.
        using (NativeArray<Entity> projectiles = projectileQuery.ToEntityArray(Allocator.Temp))
        {
            foreach (Entity entity in projectiles)
            {
                if (IsActive(entity))
                {
                    Despawn(entity);
                }
            }
        }

        // Drops fireball requests that have not yet detonated, so they do not go off in the next
        // update.
        EntityManager.DestroyEntity(explosionRequestQuery);
    }

    protected override void OnUpdate()
    {
        // Qualified because SystemBase has its own Time property.
        float deltaTime = UnityEngine.Time.deltaTime;
        using (NativeArray<Entity> projectiles = projectileQuery.ToEntityArray(Allocator.Temp))
        {
            foreach (Entity entity in projectiles)
            {
                // Skips pooled projectiles that are sitting hidden in a stack.
                if (!IsActive(entity))
                {
                    continue;
                }

                ProjectileData data = EntityManager.GetComponentData<ProjectileData>(entity);
                if (data.hasArrived)
                {
                    data.despawnTimer += deltaTime;
                    // Example: with despawnDuration 0.5, an arrived projectile stays for about
                    // half a second of frames and is then pooled or destroyed.
                    if (data.despawnTimer >= data.despawnDuration)
                    {
                        Despawn(entity);
                        continue;
                    }
                }
                else
                {
                    Fly(entity, ref data, deltaTime);
                }

                // Written back because data is a local copy that Fly and Arrive changed. This
                // write also lets ApplyPendingDamage below see hasArrived.
                EntityManager.SetComponentData(entity, data);
            }
        }

        // Runs after the loop, so hits and misses that Arrive queued this frame are resolved in
        // the same update, with hits handled before explosions.
        ApplyPendingDamage();
        TriggerExplosionRequests();
    }

    private void Fly(Entity entity, ref ProjectileData data, float deltaTime)
    {
        if (!data.isInitialized)
        {
            // Travel time is set once from the starting distance: 6 units at speed 12 gives 0.5
            // seconds. Both the speed and the result are floored at 0.01, so t always advances.
            data.travelTime = math.max(math.distance(data.startPoint, data.targetPoint) / math.max(data.speed, 0.01f), 0.01f);
            data.t = 0f;
            data.isInitialized = true;
        }

        // A following projectile chases its target's current position. If the target is gone, the
        // last known point stays, so the projectile still lands.
        if (data.targetMode != (int)ProjectileTargetMode.FixedLocation && TryGetTargetPosition(data, out float3 followedPoint))
        {
            data.targetPoint = followedPoint;
        }

        // t is clamped to 0..1. At 60 frames per second with a 0.5 second travel time, it grows by
        // about 0.033 a frame. A moving target shifts the end point but does not change the travel
        // time.
        data.t = math.saturate(data.t + deltaTime / data.travelTime);
        float3 position = math.lerp(data.startPoint, data.targetPoint, data.t);
        if (data.flightMode == (int)ProjectileFlightMode.Parabola)
        {
            // The arc is zero at both ends and peaks at t 0.5, where sin(pi/2) is 1 and the full
            // arcHeight is added to y.
            position.y += math.sin(data.t * math.PI) * data.arcHeight;
        }

        // Face the direction of travel.
        LocalTransform transform = EntityManager.GetComponentData<LocalTransform>(entity);
        float2 step = position.xy - data.lastPosition.xy;
        // The rotation is kept when the move is shorter than 0.01 units, so a stalled projectile
        // does not snap to angle 0. A step of (0, 1) gives a rotation of pi/2 about z.
        if (math.lengthsq(step) > 0.0001f)
        {
            transform.Rotation = quaternion.RotateZ(math.atan2(step.y, step.x));
        }

        transform.Position = position;
        EntityManager.SetComponentData(entity, transform);
        data.lastPosition = position;

        // Reaching the threshold or finishing t ends the flight, so a projectile always arrives by
        // the end of its travel time.
        if (math.distance(position, data.targetPoint) <= data.arriveThreshold || data.t >= 1f)
        {
            Arrive(entity, ref data, position);
        }
    }

    private void Arrive(Entity entity, ref ProjectileData data, float3 impactPosition)
    {
        // From here on, OnUpdate only counts the despawn timer.
        data.hasArrived = true;
        data.despawnTimer = 0f;

        if (data.impactParticlePrefabEntity != Entity.Null)
        {
            Entity impact = EntityManager.Instantiate(data.impactParticlePrefabEntity);
            EntityManager.AddComponentData(impact, LocalTransform.FromPosition(impactPosition));
        }

        // A fixed-location shot only hits a target still within its hit radius; a following one always connects.
        if (TryGetTargetDamagable(data, out Damagable target)
            && (data.targetMode != (int)ProjectileTargetMode.FixedLocation
                || ((Vector2)target.GetTransform().position - (Vector2)(Vector3)impactPosition).sqrMagnitude <= data.hitRadius * data.hitRadius))
        {
            // Example: with hitRadius 0.5, a fixed-location shot connects only if the target's x
            // and y lie within 0.5 of the impact. The hit is only queued here, and returning keeps
            // a hitting fireball from also making a position explosion request.
            EntityManager.AddComponentData(entity, new PendingDamage { amount = data.damage, impactPosition = impactPosition });
            return;
        }

        // A miss with any other attack type just waits until it despawns.
        if (data.attackType != AttackType.FireExplosion)
        {
            return;
        }

        // A missed fireball still explodes at the impact point. Its faction comes from
        // ResolveTargetFaction, because there is no hit target to take it from.
        Entity request = EntityManager.CreateEntity();
        EntityManager.AddComponentData(request, new PositionExplosionRequest
        {
            amount = data.damage,
            sourcePosition = data.startPoint,
            impactPosition = impactPosition,
            targetFaction = ResolveTargetFaction(data),
            sourceGameObjectInstanceID = data.sourceGameObjectInstanceID,
            wasStrengthBuffed = data.wasStrengthBuffed,
            wasCritical = data.wasCritical,
            isFireAttack = data.isFireAttack,
            mainDamageType = data.mainDamageType,
            hasSecondaryDamageType = data.hasSecondaryDamageType,
            secondaryDamageType = data.secondaryDamageType,
            rangerRicochetsRemaining = data.rangerRicochetsRemaining,
            originalDamage = data.originalDamage
        });
    }

    private void ApplyPendingDamage()
    {
        using (NativeArray<Entity> hits = pendingDamageQuery.ToEntityArray(Allocator.Temp))
        {
            foreach (Entity entity in hits)
            {
                PendingDamage pending = EntityManager.GetComponentData<PendingDamage>(entity);
                ProjectileData data = EntityManager.GetComponentData<ProjectileData>(entity);
                // Removed before the target check, so a hit on a dead or vanished target is
                // dropped instead of retried.
                EntityManager.RemoveComponent<PendingDamage>(entity);
                // Checked again, because an earlier hit in this same loop may already have killed
                // the target.
                if (!TryGetTargetDamagable(data, out Damagable target))
                {
                    continue;
                }

                AttackInformation attackInformation = CreateAttackInformation(
                    data.sourceGameObjectInstanceID,
                    data.wasStrengthBuffed,
                    data.originalDamage,
                    data.wasCritical,
                    data.rangerRicochetsRemaining,
                    data.isFireAttack,
                    data.mainDamageType,
                    data.hasSecondaryDamageType,
                    data.secondaryDamageType);
                // The direction runs from the shot's start to its current target point and is used
                // for both the damage and the fireball explosion.
                Vector2 direction = GetDirection(data.startPoint, data.targetPoint);
                target.TakeDamage(pending.amount, direction, data.attackType, GetKnockback(attackInformation), attackInformation);

                if (data.attackType == AttackType.FireExplosion && ExplosionManager.Instance != null)
                {
                    ExplosionManager.Instance.TriggerFireballExplosion(target, pending.impactPosition, pending.amount, direction, attackInformation);
                }

                // A ricochet reuses this same entity, which flies on to a new target.
                if (data.rangerRicochetsRemaining > 0)
                {
                    TryRicochet(entity, data, target, pending.impactPosition);
                }
            }
        }
    }

    // Sends the arrow on from the impact to the closest other living unit of the target's side.
    private void TryRicochet(Entity entity, ProjectileData data, Damagable hitTarget, float3 impactPosition)
    {
        // Without a known faction there is no side to choose the next target from, so the arrow
        // stays where it is and despawns.
        if (!data.hasTargetFaction)
        {
            return;
        }

        Vector2 origin = (Vector3)impactPosition;
        UnitSpatialWorld.GetInRange(origin, RicochetRange, ricochetCandidates);
        FactionUnit next = null;
        float closestDistanceSqr = float.MaxValue;
        foreach (FactionUnit candidate in ricochetCandidates)
        {
            // The cast compares references, so only the unit just hit is skipped.
            if ((object)candidate == hitTarget || candidate.Faction != data.targetFaction)
            {
                continue;
            }

            float distanceSqr = ((Vector2)candidate.GetTransform().position - origin).sqrMagnitude;
            if (distanceSqr < closestDistanceSqr)
            {
                closestDistanceSqr = distanceSqr;
                next = candidate;
            }
        }

        if (next == null)
        {
            return;
        }

        // The arrow restarts from the impact point with the same damage and follows the new unit's
        // GameObject. Clearing targetEntity makes TryGetTargetPosition rely on that GameObject.
        data.startPoint = impactPosition;
        data.lastPosition = impactPosition;
        data.targetPoint = next.GetTransform().position;
        data.targetEntity = Entity.Null;
        data.targetGameObjectInstanceID = next.gameObject.GetEntityId();
        data.targetMode = (int)ProjectileTargetMode.PointAsTarget;
        // Example: with 2 ricochets left, the arrow can bounce twice more. After that the count is
        // 0 and ApplyPendingDamage no longer calls here.
        data.rangerRicochetsRemaining--;
        // Resetting these makes Fly recompute the travel time from the new start and takes the
        // projectile out of its despawn wait.
        data.isInitialized = false;
        data.hasArrived = false;
        data.despawnTimer = 0f;
        // Needed because data is a copy taken in ApplyPendingDamage.
        EntityManager.SetComponentData(entity, data);
    }

    private void TriggerExplosionRequests()
    {
        using (NativeArray<Entity> requests = explosionRequestQuery.ToEntityArray(Allocator.Temp))
        {
            foreach (Entity entity in requests)
            {
                PositionExplosionRequest request = EntityManager.GetComponentData<PositionExplosionRequest>(entity);
                // Each request is destroyed before the manager check, so requests are dropped
                // rather than kept when there is no ExplosionManager.
                EntityManager.DestroyEntity(entity);
                if (ExplosionManager.Instance == null)
                {
                    continue;
                }

                ExplosionManager.Instance.TriggerFireballExplosionAtPosition(
                    request.targetFaction,
                    request.impactPosition,
                    request.amount,
                    GetDirection(request.sourcePosition, request.impactPosition),
                    CreateAttackInformation(
                        request.sourceGameObjectInstanceID,
                        request.wasStrengthBuffed,
                        request.originalDamage,
                        request.wasCritical,
                        request.rangerRicochetsRemaining,
                        request.isFireAttack,
                        request.mainDamageType,
                        request.hasSecondaryDamageType,
                        request.secondaryDamageType));
            }
        }
    }

    // The source may have died since it fired: the registry still knows whom to credit.
    private static AttackInformation CreateAttackInformation(
        EntityId sourceId,
        bool wasStrengthBuffed,
        int originalDamage,
        bool isCritical,
        int rangerRicochetsRemaining,
        bool isFireAttack,
        DamageType mainDamageType,
        bool hasSecondaryDamageType,
        DamageType secondaryDamageType)
    {
        // The results of both lookups are used whether or not the lookups succeed.
        EntityGameObjectMapper.TryGetGameObject(sourceId, out GameObject source);
        DamageDealerRegistry.TryGet(sourceId, out DamageDealer damageDealer);
        // The secondary damage type is passed as null unless hasSecondaryDamageType is set.
        return new AttackInformation(
            source,
            wasStrengthBuffed,
            originalDamage,
            isCritical,
            rangerRicochetsRemaining,
            isFireAttack,
            mainDamageType,
            hasSecondaryDamageType ? secondaryDamageType : (DamageType?)null,
            false,
            damageDealer,
            sourceId);
    }

    private static float GetKnockback(AttackInformation attackInformation)
    {
        // Knockback comes from the source's Unit; a source that is gone or has no Unit gives 0.
        return attackInformation.SourceObject is GameObject source && source != null && source.TryGetComponent(out Unit unit)
            ? unit.knockbackStrength
            : 0f;
    }

    private static Vector2 GetDirection(float3 from, float3 to)
    {
        // Uses only x and y. Vector2.normalized gives a zero vector when from and to coincide.
        return ((Vector2)(Vector3)(to - from)).normalized;
    }

    private static UnitFaction ResolveTargetFaction(ProjectileData data)
    {
        // An explicit target faction is used first. Otherwise the shooter's opposing faction is
        // used, or UnitFaction.Enemy when the shooter cannot be found.
        if (data.hasTargetFaction)
        {
            return data.targetFaction;
        }

        return EntityGameObjectMapper.TryGetGameObject(data.sourceGameObjectInstanceID, out GameObject source)
            && source != null
            && source.TryGetComponent(out FactionUnit shooter)
            ? shooter.OpposingFaction
            : UnitFaction.Enemy;
    }

    private static bool TryGetTargetDamagable(ProjectileData data, out Damagable target)
    {
        target = null;
        GameObject targetObject = FindTarget(data.targetGameObjectInstanceID);
        // A target that exists but is no longer alive counts as no target.
        return targetObject != null
            && targetObject.TryGetComponent(out target)
            && target.IsAlive();
    }

    // Units, bases and traps register with the mapper; any other target (a cursed king's hand) is found by its id.
    private static GameObject FindTarget(EntityId id)
    {
        return EntityGameObjectMapper.TryGetGameObject(id, out GameObject target) ? target : Resources.EntityIdToObject(id) as GameObject;
    }

    private bool TryGetTargetPosition(ProjectileData data, out float3 position)
    {
        // Looks first at the target GameObject, then at the target entity's LocalTransform, and
        // otherwise returns the last known point with false.
        GameObject targetObject = FindTarget(data.targetGameObjectInstanceID);
        if (targetObject != null)
        {
            position = targetObject.transform.position;
            return true;
        }

        if (data.targetEntity != Entity.Null
            && EntityManager.Exists(data.targetEntity)
            && EntityManager.HasComponent<LocalTransform>(data.targetEntity))
        {
            position = EntityManager.GetComponentData<LocalTransform>(data.targetEntity).Position;
            return true;
        }

        // Returning false tells Fly to keep its current targetPoint.
        position = data.targetPoint;
        return false;
    }

    private bool IsActive(Entity entity)
    {
        // Entities without PooledProjectile are always active; pooled ones are active only while
        // their flag is set.
        return !EntityManager.HasComponent<PooledProjectile>(entity)
            || EntityManager.GetComponentData<PooledProjectile>(entity).isActive;
    }

    private bool TryGetPoolConfig(int poolId, out ProjectilePoolConfig config)
    {
        // A linear search over every holder's buffer; the first entry with a matching poolId is
        // used.
        using (NativeArray<Entity> holders = poolConfigQuery.ToEntityArray(Allocator.Temp))
        {
            foreach (Entity holder in holders)
            {
                foreach (ProjectilePoolConfig candidate in EntityManager.GetBuffer<ProjectilePoolConfig>(holder, true))
                {
                    if (candidate.poolId == poolId)
                    {
                        config = candidate;
                        return true;
                    }
                }
            }
        }

        config = default;
        return false;
    }

    // The first use of a pool fills it with its initial size of hidden projectiles.
    private bool TryTakeInactiveProjectile(ProjectilePoolConfig pool, out Entity entity)
    {
        // The stack is created only once per pool id, so initialPoolSize applies only on first
        // use.
        if (!inactiveProjectiles.TryGetValue(pool.poolId, out Stack<Entity> inactive))
        {
            inactive = new Stack<Entity>();
            inactiveProjectiles.Add(pool.poolId, inactive);
            // No instances are made when the pool has no prefab.
            for (int i = 0; i < pool.initialPoolSize && pool.projectilePrefabEntity != Entity.Null; i++)
            {
                Entity pooled = EntityManager.Instantiate(pool.projectilePrefabEntity);
                EntityManager.AddComponentData(pooled, new PooledProjectile { isActive = false, poolId = pool.poolId });
                EntityManager.AddComponentData(pooled, new ProjectileVisibilityRequest { shouldBeVisible = false });
                inactive.Push(pooled);
            }
        }

        // Entities destroyed elsewhere are popped and discarded until a live one turns up or the
        // stack runs out.
        while (inactive.Count > 0)
        {
            entity = inactive.Pop();
            if (EntityManager.Exists(entity))
            {
                return true;
            }
        }

        entity = Entity.Null;
        return false;
    }

    private void Despawn(Entity entity)
    {
        // Cleared so a pooled projectile does not carry a stale hit into its next use.
        EntityManager.RemoveComponent<PendingDamage>(entity);
        if (!EntityManager.HasComponent<PooledProjectile>(entity))
        {
            EntityManager.DestroyEntity(entity);
            return;
        }

        PooledProjectile pooled = EntityManager.GetComponentData<PooledProjectile>(entity);
        // Pooled entities are kept rather than destroyed. They are flagged inactive so OnUpdate
        // skips them, hidden by a visibility request, and pushed back for SpawnProjectile to
        // reuse.
        pooled.isActive = false;
        EntityManager.SetComponentData(entity, pooled);
        EntityManager.AddComponentData(entity, new ProjectileVisibilityRequest { shouldBeVisible = false });
        if (!inactiveProjectiles.TryGetValue(pooled.poolId, out Stack<Entity> inactive))
        {
            inactive = new Stack<Entity>();
            inactiveProjectiles.Add(pooled.poolId, inactive);
        }

        inactive.Push(entity);
    }
}
