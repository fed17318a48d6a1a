/*
 * Rolls the research popcorn chance for a burning enemy. On success it triggers an enemy-faction
 * fire explosion at the death position, carrying the burn's attack information. It then asks the
 * flame manager to spawn flames over the same range. A missing manager, research or burn
 * information ends the call with no effect.
 */
using UnityEngine;

// May trigger a popcorn explosion where a burning enemy dies.
public static class PopcornExplosionHandler
{
    public static void TryExplode(Enemy enemy, Vector3 deathPosition)
    {
        if (enemy == null || !enemy.IsBurning)
        {
            return;
        }

        GameManager gameManager = GameManager.Instance;
        ExplosionManager explosionManager = ExplosionManager.Instance;
        ResearchData research = gameManager != null ? gameManager.research : null;
        AttackInformation attackInformation = enemy.ActiveBurnAttackInformation;
        if (explosionManager == null || research == null || attackInformation == null)
        {
            return;
        }

        float chance = ExplosionResearchApplicator.GetPopcornChance(research);
        // With chance 0.25, only rolls below 0.25 explode.
        if (chance <= 0f || Random.value >= chance)
        {
            return;
        }

        // The base is the larger of the live burn damage and the attack's original damage: burn 12
        // against original 40 gives 40 before the multiplier and research.
        int damage = ExplosionResearchApplicator.ResolvePopcornDamage(
            Mathf.Max(enemy.ActiveBurnDamage, attackInformation.OriginalDamage),
            explosionManager.popcornExplosionDamageMultiplier,
            research);
        float range = ExplosionResearchApplicator.ResolvePopcornRange(
            explosionManager.basePopcornExplosionRange,
            research);

        // Falls back to the fireball prefab when no popcorn prefab is assigned.
        GameObject explosionPrefab = explosionManager.popcornExplosionPrefab != null
            ? explosionManager.popcornExplosionPrefab
            : explosionManager.fireballExplosionPrefab;

        explosionManager.TriggerExplosionAtPosition(
            enemy,
            UnitFaction.Enemy,
            deathPosition,
            damage,
            range,
            Vector2.zero,
            attackInformation,
            explosionPrefab,
            AttackType.FireExplosion);

        FlameManager.Instance?.SpawnFromPopcornExplosion(deathPosition, range);
    }
}
