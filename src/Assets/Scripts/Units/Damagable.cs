/*
 * Gives Damagable references null checks that also treat destroyed Unity objects as missing, plus
 * helpers that fetch a target's transform only when it exists and, optionally, is alive.
 */
using UnityEngine;

public static class DamagableExtensions
{
    public static bool IsNull(this Damagable target)
    {
        if (target == null)
        {
            return true;
        }

        // A destroyed Unity object is not a null reference, but it compares equal to null through
        // Object's overloaded equality operator.
        return target is Object unityObject && unityObject == null;
    }

    public static bool TryGetTransform(this Damagable target, out Transform targetTransform)
    {
        targetTransform = null;
        if (IsNull(target))
        {
            return false;
        }

        targetTransform = target.GetTransform();
        return targetTransform != null;
    }

    public static bool TryGetAliveTransform(this Damagable target, out Transform targetTransform)
    {
        // Short-circuits, so IsAlive is queried only after a transform was found.
        return TryGetTransform(target, out targetTransform) && target.IsAlive();
    }
}

public interface Damagable
{
    // True when the hit killed the target.
    bool TakeDamage(int amount, Vector2 hitDirection, AttackType attackType, float knockback, AttackInformation attackInformation);
    bool IsAlive();
    Transform GetTransform();
    Vector3 GetLastDesiredDirection();
    UnitTargetType GetUnitTargetType();
}
