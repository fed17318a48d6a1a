/*
 * Drives a ConeAttack component: picks an aim (the dragon boss's own point, the current target, a
 * faction base, or the raw target point), starts the cone, and waits until it stops running.
 * CanExecute makes the same substitutions so the base range check tests the point that Execute
 * will actually aim at.
 */
using System;
using System.Collections;
using UnityEngine;

public class ConeUnitAttack : UnitAttackBehaviour
{
    public ConeAttack coneAttack;

    public bool IsActive => coneAttack != null && coneAttack.IsAttackRunning();

    public override bool CanExecute(Unit attacker, Vector3 targetPoint, bool hasTarget, float maxRangeBonus = 0f)
    {
        if (coneAttack == null)
            return false;

        // A dragon boss always aims at its own cone point, whatever target it has.
        if (attacker.TryGetComponent(out DragonBossBehaviour dragon))
        {
            targetPoint = dragon.GetConeAttackTargetPoint();
        }
        else if (!hasTarget && !requiresTarget &&
                 TryGetOpposingBase(attacker, out Transform baseTransform, out Damagable _))
        {
            targetPoint = baseTransform.position;
            hasTarget = true;
        }

        return base.CanExecute(attacker, targetPoint, hasTarget, maxRangeBonus);
    }

    public override IEnumerator Execute(UnitAttackContext context)
    {
        if (context.attacker.TryGetComponent(out DragonBossBehaviour dragon))
        {
            coneAttack.Attack(context.attacker, dragon.GetConeAttackTargetPoint(), null, context.damage,
                context.attackInformation, maxRange);

            // The dragon path returns here and skips the target and point logic below.
            while (coneAttack.IsAttackRunning())
                yield return null;

            yield break;
        }

        Transform coneTarget = context.target;
        Damagable coneTargetDamagable = context.targetDamagable;

        if (coneTarget == null && !requiresTarget)
            TryGetOpposingBase(context.attacker, out coneTarget, out coneTargetDamagable);

        if (coneTarget != null)
        {
            coneAttack.Attack(context.attacker, coneTarget, coneTargetDamagable, context.damage,
                context.attackInformation, maxRange);
            // Only the target-based cone clears the attacker's target; the point-based cone does
            // not.
            context.attacker.ResetTarget();
        }
        else if (((Vector2)context.targetPoint - (Vector2)context.attacker.GetTransform().position).sqrMagnitude > 0.0001f)
        {
            coneAttack.Attack(context.attacker, (Vector2)context.targetPoint, null, context.damage, context.attackInformation,
                maxRange);
        }

        while (coneAttack.IsAttackRunning())
            yield return null;
    }

    /// <summary>
    /// Mirrors the cone's local x to the facing side, e.g. x 0.5 becomes -0.5 when flipX is true.
    /// </summary>
    public void ApplyFacing(bool flipX)
    {
        if (coneAttack == null)
            return;

        Vector3 localPosition = coneAttack.transform.localPosition;
        localPosition.x = Math.Abs(localPosition.x) * (flipX ? -1f : 1f);
        coneAttack.transform.localPosition = localPosition;
        coneAttack.ApplyFacing(flipX);
    }

    /// <summary>
    /// Succeeds only for a FactionUnit for which GameManager returns a base target for that unit's
    /// faction, and only if that base has a transform.
    /// </summary>
    private static bool TryGetOpposingBase(Unit attacker, out Transform target, out Damagable targetDamagable)
    {
        target = null;
        targetDamagable = null;
        if (attacker is not FactionUnit factionUnit ||
            GameManager.Instance == null ||
            !GameManager.Instance.TryGetBaseTarget(factionUnit.Faction, out targetDamagable))
            return false;

        target = targetDamagable.GetTransform();
        return target != null;
    }
}
