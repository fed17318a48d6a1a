/*
 * Dashes the attacker in a straight line through the target point and overshootDistance past it,
 * then hits the target once if it is still alive. The dash takes distance divided by
 * attacker.speed times speedMultiplier, e.g. 3 units at speed 1.5 × 2 = 3 lasts one second.
 */
using System.Collections;
using UnityEngine;

public class ChargeUnitAttack : UnitAttackBehaviour
{
    [Min(0.01f)] public float speedMultiplier = 2f;
    [Min(0f)] public float overshootDistance = 0.35f;
    [Min(0f)] public float damageMultiplier = 1f;
    [Min(0f)] public float knockbackMultiplier = 2f;
    public AttackType damageType;

    public override IEnumerator Execute(UnitAttackContext context)
    {
        if (!context.HasTarget || !context.targetDamagable.IsAlive())
            yield break;

        Vector3 start = context.attacker.GetTransform().position;
        Vector3 toTarget = context.targetPoint - start;
        toTarget.z = 0f;
        // A target at the attacker's own XY position gives no direction, so the charge is dropped.
        if (toTarget.sqrMagnitude <= 0.0001f)
            yield break;

        Vector3 direction = toTarget.normalized;
        Vector3 destination = context.targetPoint + direction * Mathf.Max(0f, overshootDistance);
        destination.z = start.z;

        float chargeSpeed = Mathf.Max(0.01f, context.attacker.speed * Mathf.Max(0.01f, speedMultiplier));
        float duration = Vector2.Distance(start, destination) / chargeSpeed;
        float elapsed = 0f;
        while (elapsed < duration && context.attacker != null && context.attacker.IsAlive())
        {
            elapsed += Time.deltaTime;
            float progress = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
            context.attacker.SetPosition(Vector3.Lerp(start, destination, progress), false);
            yield return null;
        }

        // An attacker that died mid-dash neither snaps to the destination nor deals damage.
        if (context.attacker == null || !context.attacker.IsAlive())
            yield break;

        // Sets the final position even when duration was zero and the loop never ran.
        context.attacker.SetPosition(destination, false);

        // Only the target's survival is checked here, not whether the dash ended near it.
        if (!context.targetDamagable.TryGetAliveTransform(out Transform _))
            yield break;

        int damage = Mathf.RoundToInt(context.damage * damageMultiplier);
        float knockback = context.attacker.knockbackStrength * Mathf.Max(0f, knockbackMultiplier);
        // Knockback follows the charge direction, not the line from attacker to target.
        context.targetDamagable.TakeDamage(damage, direction, damageType, knockback, context.attackInformation);
    }
}
