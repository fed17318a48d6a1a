/*
 * Fires projectiles through a ProjectileSpawner in one of three ways: at a target transform, at a
 * bare world point, or, for healing attackers with more than one target, one projectile to each of
 * several allies. Execute resolves the spawn point and count, then branches. The healing path
 * sends the first projectile to the context target and fills the remaining slots from
 * CollectAttackTargets within maxRange.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Unit attack that spawns projectiles through the assigned ProjectileSpawner.
/// </summary>
public class ProjectileUnitAttack : UnitAttackBehaviour
{
    /// <summary>
    /// Reusable buffer for CollectAttackTargets in the healing path.
    /// </summary>
    private readonly List<Damagable> healingTargets = new(8);

    public ProjectileSpawner projectileSpawner;
    public Transform projectileSpawn;

    [Tooltip("Zero fires one projectile. Runtime upgrades set this value through the Unit attack API.")]
    [Min(0)] public int projectileCount;

    public override int GetProjectileCount(int fallback)
    {
        // Example: projectileCount 0 with fallback 3 gives 3, with fallback 0 gives 1;
        // projectileCount 2 gives 2 whatever the fallback.
        return projectileCount > 0 ? projectileCount : Mathf.Max(1, fallback);
    }

    public override void SetProjectileCount(int count)
    {
        // Clamped to 1, so once set, GetProjectileCount no longer falls back.
        projectileCount = Mathf.Max(1, count);
    }

    public override IEnumerator Execute(UnitAttackContext context)
    {
        if (projectileSpawner == null)
        {
            Debug.LogWarning($"{name} cannot attack because no ProjectileSpawner is assigned.", this);
            yield break;
        }

        Vector3 spawnPosition = projectileSpawn != null
            ? projectileSpawn.position
            : context.attacker.GetTransform().position;
        // A positive count in the context overrides the field; the field itself may still be 0
        // here.
        int count = context.projectileCount > 0 ? context.projectileCount : projectileCount;

        if (context.target != null)
        {
            // Healing spread mode sends one projectile per target and ignores count.
            if (context.attacker.HasDamageType(DamageType.Healing) && context.attacker.targets > 1)
            {
                SpawnHealingProjectiles(context, spawnPosition);
                yield break;
            }

            projectileSpawner.SpawnMultipleProjectiles(
                spawnPosition,
                context.target,
                context.targetDamagable.IsNull() ? Vector3.zero : context.targetDamagable.GetLastDesiredDirection(),
                count,
                context.damage,
                attackInformation: context.attackInformation);
        }
        else
        {
            projectileSpawner.SpawnMultipleProjectiles(spawnPosition, context.targetPoint, count, context.damage, context.attackInformation);
        }
    }

    private void SpawnHealingProjectiles(UnitAttackContext context, Vector3 spawnPosition)
    {
        // Example: targets 3 gives the primary target one projectile and up to two others from the
        // collected list.
        int remaining = Mathf.Max(1, context.attacker.targets);
        SpawnHealingProjectile(context.targetDamagable, context, spawnPosition);
        remaining--;
        if (remaining <= 0)
        {
            return;
        }

        context.attacker.CollectAttackTargets(maxRange, healingTargets);
        for (int i = 0; i < healingTargets.Count && remaining > 0; i++)
        {
            Damagable target = healingTargets[i];
            // Skips the primary target so it is not sent a second projectile.
            if (target.IsNull() || target == context.targetDamagable)
            {
                continue;
            }

            // A target whose alive transform cannot be found inside SpawnHealingProjectile still
            // uses up one slot here.
            SpawnHealingProjectile(target, context, spawnPosition);
            remaining--;
        }
    }

    private void SpawnHealingProjectile(Damagable target, UnitAttackContext context, Vector3 spawnPosition)
    {
        if (!target.TryGetAliveTransform(out Transform targetTransform))
        {
            return;
        }

        projectileSpawner.SpawnMultipleProjectiles(
            spawnPosition,
            targetTransform,
            target.GetLastDesiredDirection(),
            1,
            context.damage,
            attackInformation: context.attackInformation);
    }
}
