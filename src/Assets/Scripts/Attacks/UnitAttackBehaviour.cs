/*
 * Defines the shared attack contract and how each unit picks an attack. UnitAttackContext carries
 * what an attack needs when it executes. UnitAttackBehaviour supplies cooldown, range and target
 * gating, plus projectile-count hooks that subclasses can override. UnitAttackController gathers
 * every behaviour on the object, sorts them by descending priority and returns the first that
 * passes both CanTarget and CanExecute. The caller then marks the chosen attack started with its
 * resolved cooldown, which blocks CanExecute until nextReadyTime; the controller also passes
 * projectile-count, range and facing changes on to the behaviours.
 */
using System;
using System.Collections;
using UnityEngine;

public readonly struct UnitAttackContext
{
    public readonly Unit attacker;
    public readonly Transform target;
    public readonly Damagable targetDamagable;
    public readonly Vector3 targetPoint;
    /// <summary>
    /// ProjectileUnitAttack uses this only when it is positive; otherwise its own count applies.
    /// </summary>
    public readonly int projectileCount;
    public readonly int damage;
    public readonly AttackInformation attackInformation;

    /// <summary>
    /// Needs both a transform and a non-null Damagable.
    /// </summary>
    public bool HasTarget => target != null && !targetDamagable.IsNull();

    public UnitAttackContext(
        Unit attacker,
        Transform target,
        Damagable targetDamagable,
        Vector3 targetPoint,
        int projectileCount,
        int damage,
        AttackInformation attackInformation)
    {
        this.attacker = attacker;
        this.target = target;
        this.targetDamagable = targetDamagable;
        this.targetPoint = targetPoint;
        this.projectileCount = projectileCount;
        this.damage = damage;
        this.attackInformation = attackInformation;
    }
}

/// <summary>
/// Configuration and execution contract for a Unit's shared attack interval.
/// </summary>
[RequireComponent(typeof(UnitAttackController))]
public abstract class UnitAttackBehaviour : MonoBehaviour
{
    [Tooltip("Higher-priority valid attacks are selected first.")]
    public int priority;
    public bool requiresTarget = true;
    [Min(0f)] public float maxRange = 3f;
    [Min(0f)] public float minRange = 0f;
    [Tooltip("Negative values use the Unit's attack cooldown.")]
    public float cooldown = -1f;
    [Tooltip("Negative values use the Unit's attack execute delay.")]
    public float windup = -1f;
    public bool shakeCamera;
    public bool selfDestructAfterAttack;

    /// <summary>
    /// Time.time before which CanExecute refuses; set only by MarkStarted.
    /// </summary>
    private float nextReadyTime;

    /// <summary>
    /// Negative values defer to the caller's fallback, while 0 is a valid explicit value.
    /// </summary>
    public float GetCooldown(float fallback) => cooldown >= 0f ? cooldown : fallback;
    public float GetWindup(float fallback) => windup >= 0f ? windup : fallback;
    public virtual int GetProjectileCount(int fallback) => fallback;
    public virtual void SetProjectileCount(int count) { }
    public virtual bool CanTarget(Damagable target) => true;

    public virtual bool CanExecute(Unit attacker, Vector3 targetPoint, bool hasTarget, float maxRangeBonus = 0f)
    {
        // During cooldown this returns false regardless of range.
        if (!isActiveAndEnabled || attacker == null || Time.time < nextReadyTime)
        {
            return false;
        }

        if (requiresTarget && !hasTarget)
        {
            return false;
        }

        // Measured in the XY plane. Example: maxRange 3 with bonus 1 accepts a distance of 3.5.
        // maxRange 0 means no upper limit, and the bonus only widens the maximum.
        float distance = Vector2.Distance(attacker.GetTransform().position, targetPoint);
        return distance >= minRange && (maxRange <= 0f || distance <= maxRange + maxRangeBonus);
    }

    public void MarkStarted(float resolvedCooldown)
    {
        // A negative cooldown is clamped to 0, so the attack is ready again immediately.
        nextReadyTime = Time.time + Mathf.Max(0f, resolvedCooldown);
    }

    public virtual System.Collections.IEnumerator ExecuteWindup(Unit attacker, float duration)
    {
        if (duration > 0f)
        {
            yield return new WaitForSeconds(duration);
        }
    }

    public abstract System.Collections.IEnumerator Execute(UnitAttackContext context);
}

/// <summary>
/// Holds and prioritizes every attack behaviour attached to a Unit.
/// </summary>
public class UnitAttackController : MonoBehaviour
{
    private const float MeleeBaseRangeBonus = 1f;
    private Unit attacker;
    private UnitAttackBehaviour[] attacks = Array.Empty<UnitAttackBehaviour>();

    public bool HasAttacks => attacks.Length > 0;

    public void Initialize(Unit owner)
    {
        attacker = owner;
        attacks = GetComponents<UnitAttackBehaviour>();
        // Sorts by descending priority. Array.Sort is unstable, so attacks with equal priority
        // have no guaranteed order.
        Array.Sort(attacks, (left, right) => right.priority.CompareTo(left.priority));
    }

    public bool HasCompatibleAttack(Damagable target)
    {
        for (int i = 0; i < attacks.Length; i++)
        {
            UnitAttackBehaviour attack = attacks[i];
            if (attack != null && attack.isActiveAndEnabled && attack.CanTarget(target))
            {
                return true;
            }
        }

        return false;
    }

    public UnitAttackBehaviour SelectAttack(Vector3 targetPoint, bool hasTarget, Damagable target = null)
    {
        // Fetches the owner lazily when Initialize has not run.
        if (attacker == null)
        {
            attacker = GetComponent<Unit>();
        }

        for (int i = 0; i < attacks.Length; i++)
        {
            UnitAttackBehaviour attack = attacks[i];
            if (attack == null || !attack.CanTarget(target))
            {
                continue;
            }

            // Melee attacks get one extra unit of reach against Base targets.
            float rangeBonus = attack is MeleeUnitAttack && !target.IsNull() && target.GetUnitTargetType() == UnitTargetType.Base
                ? MeleeBaseRangeBonus
                : 0f;
            Vector3 rangeTargetPoint = targetPoint;
            // Measures range to the target PullAttack will actually hit, so selection and
            // execution agree.
            if (attack is PullAttack pullAttack
                && !target.IsNull()
                && pullAttack.ResolveTarget(attacker, target).TryGetTransform(out Transform resolvedTargetTransform))
            {
                rangeTargetPoint = resolvedTargetTransform.position;
            }

            if (attack.CanExecute(attacker, rangeTargetPoint, hasTarget, rangeBonus))
            {
                return attack;
            }
        }

        return null;
    }

    public int GetProjectileCount()
    {
        for (int i = 0; i < attacks.Length; i++)
        {
            // Only the first of these types in priority order reports the count; if none is
            // present the result is 1.
            if (attacks[i] is ProjectileUnitAttack or BeamAttack or PlacingTrapAttack)
            {
                return attacks[i].GetProjectileCount(1);
            }
        }

        return 1;
    }

    public void SetProjectileCount(int count)
    {
        for (int i = 0; i < attacks.Length; i++)
        {
            // Sent to every attack; the base class does nothing with it.
            attacks[i]?.SetProjectileCount(count);
        }
    }

    public void ApplyRangeModifier(float amount, bool percentage)
    {
        for (int i = 0; i < attacks.Length; i++)
        {
            UnitAttackBehaviour attack = attacks[i];
            // Attacks with maxRange 0 keep unlimited reach.
            if (attack == null || attack.maxRange <= 0f)
            {
                continue;
            }

            // In percentage mode amount is a fraction, so 3 with 0.2 becomes 3.6; in flat mode 3
            // with -5 gives -2 before the clamp.
            attack.maxRange = percentage ? attack.maxRange * (1f + amount) : attack.maxRange + amount;
            // Kept above 0, since 0 would turn the attack into unlimited range.
            attack.maxRange = Mathf.Max(0.01f, attack.maxRange);
        }
    }

    public bool HasActiveBlockingEffect()
    {
        for (int i = 0; i < attacks.Length; i++)
        {
            // True while any cone attack reports itself active.
            if (attacks[i] is ConeUnitAttack coneAttack && coneAttack.IsActive)
            {
                return true;
            }
        }

        return false;
    }

    public void ApplyFacing(bool flipX)
    {
        for (int i = 0; i < attacks.Length; i++)
        {
            if (attacks[i] is ConeUnitAttack coneAttack)
            {
                coneAttack.ApplyFacing(flipX);
            }
        }
    }
}
