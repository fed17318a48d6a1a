/*
 * Resolves area damage around a point. Each entry point picks which side to hit, spawns a pooled
 * visual effect sized by range, then damages every live unit of that side within range through
 * TakeDamage with a push direction. Fireball range comes from research, and fireball damage is
 * scaled by a multiplier plus a bonus except on cascades. Mage-sourced fireballs that hit enemies
 * may roll a cascade, which is a delayed follow-up blast run as a coroutine on this component that
 * can itself cascade again.
 */
using System.Collections;
using UnityEngine;

public class ExplosionManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake; if several instances exist, the last one to wake wins.
    /// </summary>
    public static ExplosionManager Instance { get; private set; }

    [Header("Fireball Explosion")]
    public float baseFireballExplosionRange = 0.9f;
    public float fireballExplosionDamageMultiplier = 1f;
    public GameObject fireballExplosionPrefab;
    public GameObject cascadeExplosionPrefab;
    public int fireballExplosionDamageBonus;

    [Header("Popcorn Explosion")]
    public GameObject popcornExplosionPrefab;
    public float basePopcornExplosionRange = 0.9f;
    public float popcornExplosionDamageMultiplier = 1f;

    [Header("Tesla Trap Explosion")]
    public GameObject teslaTrapExplosionPrefab;
    public float knockbackMultiplier = 1f;
    /// <summary>
    /// Explosion range is divided by this to get the effect radius passed to EffectPool.
    /// </summary>
    public float rangeSizeDivider = 1f;

    void Awake()
    {
        Instance = this;
    }

    float GetFireballExplosionRange(AttackInformation attackInformation)
    {
        ResearchData research = GameManager.Instance != null ? GameManager.Instance.research : null;
        return ExplosionResearchApplicator.ResolveFireballRange(
            baseFireballExplosionRange,
            research,
            IsMageAttack(attackInformation));
    }

    /// <summary>
    /// The side damaged is the primary target's own side, and the primary target is left out of the
    /// splash since it took the direct hit.
    /// </summary>
    public void TriggerFireballExplosion(Damagable primaryTarget, Vector3 impactPosition, int directHitDamage, Vector2 fallbackHitDirection, AttackInformation attackInformation = null, bool fromCascade = false)
    {
        UnitFaction targetFaction = IsEnemySideTarget(primaryTarget)
            ? UnitFaction.Enemy
            : UnitFaction.Defender;
        TriggerFireballExplosion(primaryTarget, targetFaction, impactPosition, directHitDamage, fallbackHitDirection, attackInformation, fromCascade, false);
    }

    /// <summary>
    /// With no primary target, nobody is excluded from the splash.
    /// </summary>
    public void TriggerFireballExplosionAtPosition(UnitFaction targetFaction, Vector3 impactPosition, int damage, Vector2 fallbackHitDirection, AttackInformation attackInformation = null)
    {
        TriggerFireballExplosion(null, targetFaction, impactPosition, damage, fallbackHitDirection, attackInformation, false, true);
    }

    public void TriggerExplosionAtPosition(
        Damagable excludedTarget,
        UnitFaction targetFaction,
        Vector3 position,
        int damage,
        float range,
        Vector2 fallbackHitDirection,
        AttackInformation attackInformation,
        GameObject explosionPrefab,
        AttackType attackType = AttackType.FireExplosion
    )
    {
        // The effect spawns even when zero range or damage means nothing will be hit.
        SpawnExplosionPrefab(position, range, explosionPrefab);
        if (range <= 0f || damage <= 0)
        {
            return;
        }

        if (targetFaction == UnitFaction.Enemy)
        {
            // A non-Enemy excludedTarget casts to null, so nothing is excluded; allowCascade false
            // means these blasts never cascade.
            DamageEnemies(excludedTarget as Enemy, position, damage, fallbackHitDirection, range, attackInformation, false, attackType);
            return;
        }

        DamageDefenderSide(excludedTarget, position, damage, fallbackHitDirection, range, attackInformation, attackType);
    }

    /// <summary>
    /// The trap's own attack source supplies the side to hit (its opposing faction), the damage and
    /// the range. The zero fallback direction means a unit exactly on the trap gets pushed along
    /// Vector2.right.
    /// </summary>
    public void TriggerTeslaTrapExplosion(Trap trap)
    {
        if (trap == null || trap.AttackSource == null)
        {
            return;
        }

        AttackSource source = trap.AttackSource;
        TriggerExplosionAtPosition(
            null,
            source.OpposingFaction,
            trap.transform.position,
            source.Damage,
            trap.Range,
            Vector2.zero,
            source.CreateAttackInformation(false),
            teslaTrapExplosionPrefab,
            AttackType.Normal);
    }

    void TriggerFireballExplosion(Damagable primaryTarget, UnitFaction targetFaction, Vector3 impactPosition, int directHitDamage, Vector2 fallbackHitDirection, AttackInformation attackInformation, bool fromCascade, bool damageAtImpactPosition)
    {
        float fireballExplosionRange = GetFireballExplosionRange(attackInformation);
        // The cascade prefab is used only when it is assigned.
        GameObject prefab = fromCascade && cascadeExplosionPrefab != null ? cascadeExplosionPrefab : fireballExplosionPrefab;
        SpawnExplosionPrefab(impactPosition, fireballExplosionRange, prefab, fromCascade);
        if (fireballExplosionRange <= 0f)
        {
            return;
        }

        int damage = directHitDamage;
        if (!fromCascade)
        {
            // Example: direct 10, multiplier 1.5, bonus 2 gives 15 + 2 = 17. Cascades pass on this
            // already-scaled value unchanged, so a chain deals 17 per blast instead of
            // compounding.
            damage = Mathf.Max(0, Mathf.RoundToInt(directHitDamage * fireballExplosionDamageMultiplier) + fireballExplosionDamageBonus);
        }

        if (damage <= 0)
        {
            return;
        }

        if (targetFaction == UnitFaction.Enemy)
        {
            DamageEnemies(damageAtImpactPosition ? null : primaryTarget as Enemy, impactPosition, damage, fallbackHitDirection, fireballExplosionRange, attackInformation, true, AttackType.FireExplosion);
        }
        else
        {
            DamageDefenderSide(damageAtImpactPosition ? null : primaryTarget, impactPosition, damage, fallbackHitDirection, fireballExplosionRange, attackInformation, AttackType.FireExplosion);
        }
    }

    /// <summary>
    /// Null or unrecognised targets count as Defender side.
    /// </summary>
    private static bool IsEnemySideTarget(Damagable target)
    {
        if (target is FactionUnit factionUnit)
        {
            return factionUnit.Faction == UnitFaction.Enemy;
        }

        if (target is TargetableTrap targetableTrap)
        {
            return targetableTrap.Faction == UnitFaction.Enemy;
        }

        return target is Base b && b.faction == UnitFaction.Enemy;
    }

    void SpawnExplosionPrefab(Vector3 impactPosition, float explosionRange, GameObject explosionPrefab, bool fromCascade = false)
    {
        if (explosionPrefab != null)
        {
            // Example: range 0.9 with divider 1 gives 0.9; a cascade enlarges it to 1.125.
            float particleRadius = explosionRange / rangeSizeDivider;
            if (fromCascade) particleRadius *= 1.25f;
            EffectPool.Spawn(
                explosionPrefab,
                impactPosition,
                Quaternion.identity,
                particleRadius
            );
        }
    }

    /// <summary>
    /// Filters EnemyManager.allEnemies by squared distance. The cascade chance is rolled once,
    /// before the loop, so a cascade can fire even if no enemy was in range. Each cascade re-enters
    /// here with allowCascade true, so it can roll again.
    /// </summary>
    void DamageEnemies(Enemy primaryTarget, Vector3 impactPosition, int damage, Vector2 fallbackHitDirection, float explosionRange, AttackInformation attackInformation, bool allowCascade = true, AttackType attackType = AttackType.FireExplosion)
    {
        if (EnemyManager.Instance == null) return;

        float radiusSqr = explosionRange * explosionRange;
        var enemiesInRadius = EnemyManager.Instance.allEnemies;
        float cascadeChance = ExplosionResearchApplicator.GetFireballCascadeChance(
            GameManager.Instance != null ? GameManager.Instance.research : null,
            allowCascade && IsMageAttack(attackInformation));
        bool shouldCascade = cascadeChance > 0f &&
                             UnityEngine.Random.value < cascadeChance;

        // Setup delayed cascades
        System.Collections.Generic.List<Vector3> cascadePositions = shouldCascade ? new System.Collections.Generic.List<Vector3>() : null;

        for (int i = 0; i < enemiesInRadius.Count; i++)
        {
            var enemy = enemiesInRadius[i];
            if (enemy == null || enemy == primaryTarget || !enemy.IsAlive() || enemy.GetTransform() == null) continue;
            if ((enemy.GetTransform().position - impactPosition).sqrMagnitude > radiusSqr) continue;

            bool damaged = ApplyExplosionDamage(enemy, impactPosition, damage, fallbackHitDirection, attackInformation, attackType);
            
            // Remember hit positions when a cascade was rolled
            if (damaged && shouldCascade)
            {
                cascadePositions.Add(enemy.GetTransform().position);
            }
        }

        // Fire the cascade coroutine
        if (shouldCascade)
        {
            Vector3 cascadePos = impactPosition;
            // Add a small random offset so it doesn't perfectly overlap the big one
            cascadePos += (Vector3)Random.insideUnitCircle * 0.5f;
            
            // Delay the cascade slightly for a pop-corn effect
            float cascadeDelay = UnityEngine.Random.Range(0.2f, 0.6f);
            // The delay and offset are random within the ranges above, and the coroutine runs on
            // this component.
            StartCoroutine(TriggerDelayedFireballExplosion(cascadePos, damage, fallbackHitDirection, cascadeDelay, attackInformation, true));
        }
    }

    IEnumerator TriggerDelayedFireballExplosion(Vector3 impactPosition, int directHitDamage, Vector2 fallbackHitDirection, float delay, AttackInformation attackInformation, bool fromCascade = false)
    {
        yield return new WaitForSeconds(delay);
        // Cascades always hit the Enemy side and exclude nobody.
        TriggerFireballExplosion(null, UnitFaction.Enemy, impactPosition, directHitDamage, fallbackHitDirection, attackInformation, fromCascade, false); // Pass null primaryTarget
    }

    /// <summary>
    /// Looks for a Defender component on the source object itself, given as a GameObject or a
    /// Component; any other source counts as not Mage.
    /// </summary>
    static bool IsMageAttack(AttackInformation attackInformation)
    {
        if (attackInformation?.SourceObject == null)
        {
            return false;
        }

        if (attackInformation?.SourceObject is GameObject sourceObj)
        {
            return sourceObj.TryGetComponent(out Defender defender) && defender.defenderType == DefenderType.Mage;
        }

        if (attackInformation?.SourceObject is Component sourceComp)
        {
            return sourceComp.TryGetComponent(out Defender defender) && defender.defenderType == DefenderType.Mage;
        }

        return false;
    }

    /// <summary>
    /// Hits defenders within range plus the Defender faction's base, which the local named
    /// enemyBase holds. The casts to object make the exclusion check a reference comparison against
    /// primaryTarget.
    /// </summary>
    void DamageDefenderSide(Damagable primaryTarget, Vector3 impactPosition, int damage, Vector2 fallbackHitDirection, float explosionRange, AttackInformation attackInformation, AttackType attackType = AttackType.FireExplosion)
    {
        float explosionRangeSqr = explosionRange * explosionRange;

        if (DefenderManager.Instance != null)
        {
            var defenders = DefenderManager.Instance.allDefenders;
            for (int i = 0; i < defenders.Count; i++)
            {
                var defender = defenders[i];
                if (defender == null || (object)defender == primaryTarget || !defender.IsAlive() || defender.GetTransform() == null)
                {
                    continue;
                }

                if ((defender.GetTransform().position - impactPosition).sqrMagnitude > explosionRangeSqr)
                {
                    continue;
                }

                ApplyExplosionDamage(defender, impactPosition, damage, fallbackHitDirection, attackInformation, attackType);
            }
        }

        Base enemyBase = GameManager.Instance != null
            ? GameManager.Instance.GetBase(UnitFaction.Defender)
            : null;
        if (enemyBase != null && (object)enemyBase != primaryTarget && enemyBase.GetTransform() != null &&
            (enemyBase.GetTransform().position - impactPosition).sqrMagnitude <= explosionRangeSqr)
        {
            ApplyExplosionDamage(enemyBase, impactPosition, damage, fallbackHitDirection, attackInformation, attackType);
        }
    }

    bool ApplyExplosionDamage(Damagable target, Vector3 impactPosition, int damage, Vector2 fallbackHitDirection, AttackInformation attackInformation, AttackType attackType = AttackType.FireExplosion)
    {
        if (!target.TryGetTransform(out Transform targetTransform))
        {
            return false;
        }

        // The push runs in 2D from the impact toward the target; a target sitting on the impact
        // point falls back to the given direction, or to Vector2.right if that is near zero too.
        Vector2 hitDirection = (Vector2)targetTransform.position - (Vector2)impactPosition;
        if (hitDirection.sqrMagnitude < 0.0001f)
        {
            hitDirection = fallbackHitDirection.sqrMagnitude > 0.0001f ? fallbackHitDirection.normalized : Vector2.right;
        }

        // Returns TakeDamage's result; DamageEnemies uses it to record cascade hit positions.
        return target.TakeDamage(damage, hitDirection.normalized, attackType, knockbackMultiplier, attackInformation);
    }
}
