/*
 * Hits the current target, or with areaOfEffect up to maxTargets live units around the attacker,
 * with damage context.damage × damageMultiplier rounded by Mathf.RoundToInt and knockback
 * attacker.knockbackStrength × knockbackMultiplier. For example, 10 × 1.25 = 12.5 rounds to 12.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MeleeUnitAttack : UnitAttackBehaviour
{
    public bool areaOfEffect;
    [Min(0f)] public float areaRadius = 1.3f;
    [Min(1)] public int maxTargets = 5;
    [Min(0f)] public float damageMultiplier = 1f;
    [Min(0f)] public float knockbackMultiplier = 1f;
    public AttackType damageType;

    private readonly List<Damagable> targets = new List<Damagable>(16);

    public override IEnumerator Execute(UnitAttackContext context)
    {
        int resolvedDamage = Mathf.RoundToInt(context.damage * damageMultiplier);
        float resolvedKnockback = context.attacker.knockbackStrength * knockbackMultiplier;

        if (!areaOfEffect)
        {
            DamageTarget(context, context.targetDamagable, resolvedDamage, resolvedKnockback);
            yield break;
        }

        // Only live targets count toward maxTargets; dead entries in the collected list are passed
        // over.
        context.attacker.CollectAttackTargets(areaRadius, targets);
        for (int hitCount = 0, i = 0; i < targets.Count && hitCount < maxTargets; i++)
        {
            Damagable target = targets[i];
            if (!target.TryGetAliveTransform(out Transform _))
                continue;

            DamageTarget(context, target, resolvedDamage, resolvedKnockback);
            hitCount++;
        }
    }

    /// <summary>
    /// Damages a live target, pushing it away from the attacker; if they overlap, it uses the
    /// attacker's last desired direction, and if that is zero too, it pushes to the right.
    /// </summary>
    private void DamageTarget(UnitAttackContext context, Damagable target, int resolvedDamage, float resolvedKnockback)
    {
        if (!target.TryGetAliveTransform(out Transform targetTransform))
            return;

        Vector2 direction = (Vector2)targetTransform.position - (Vector2)context.attacker.GetTransform().position;
        if (direction.sqrMagnitude <= 0.0001f)
            direction = context.attacker.GetLastDesiredDirection();
        if (direction.sqrMagnitude <= 0.0001f)
            direction = Vector2.right;

        target.TakeDamage(resolvedDamage, direction.normalized, damageType, resolvedKnockback, context.attackInformation);
    }
}
