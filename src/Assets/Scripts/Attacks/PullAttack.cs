/*
 * Hooks a target with a LineRenderer line. The line grows from the attacker to the target over
 * extensionDuration, the target takes scaled damage with a push toward the origin, and the line
 * then retracts over contractionDuration and is hidden. ResolveTarget swaps a Base-type target for
 * the closest living unit in range, and UnitAttackController calls the same method so its range
 * test measures to the target Execute will hit. Liveness of attacker and target is rechecked at
 * each step; a target lost during extension skips the damage but the retraction still plays.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Rope-like melee attack that briefly extends a line to the target, applies damage,
/// and then pulls the line's endpoint back toward the attacking unit.
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class PullAttack : UnitAttackBehaviour
{
    /// <summary>
    /// Reused buffer, cleared before each CollectAttackTargets call.
    /// </summary>
    private readonly List<Damagable> nearbyTargets = new(16);

    [Header("Pull")]
    [Min(0f)] public float damageMultiplier = 1f;
    /// <summary>
    /// Force passed to TakeDamage along the direction from the target toward the line origin.
    /// </summary>
    [Min(0f)] public float pullForce = 0.75f;
    [Min(0f)] public float extensionDuration = 0.2f;
    [Min(0f)] public float contractionDuration = 0.08f;

    public AttackType damageType;
    [Header("Line")]
    [Tooltip("Optional origin for the line. Defaults to the attacking unit's position.")]
    public Transform lineOrigin;

    private LineRenderer lineRenderer;

    private void Awake()
    {
        lineRenderer = GetComponent<LineRenderer>();
        HideLine();
    }

    private void OnDisable()
    {
        HideLine();
    }

    public Damagable ResolveTarget(Unit attacker, Damagable requestedTarget)
    {
        // Only requests aimed at a Base target are redirected; unit targets and null requests come
        // back unchanged.
        if (attacker == null || requestedTarget.IsNull() || requestedTarget.GetUnitTargetType() != UnitTargetType.Base)
        {
            return requestedTarget;
        }

        // maxRange 0 means the attacker's own ranges are used, taking the larger of the two.
        float range = maxRange > 0f ? maxRange : Mathf.Max(attacker.attackRange, attacker.maxAttackDistance);
        float minimumRangeSqr = minRange * minRange;
        Vector2 attackerPosition = attacker.GetTransform().position;
        Unit closestTarget = null;
        float closestDistanceSqr = float.MaxValue;

        nearbyTargets.Clear();
        attacker.CollectAttackTargets(range, nearbyTargets);
        for (int i = 0; i < nearbyTargets.Count; i++)
        {
            if (nearbyTargets[i] is not Unit unit || !unit.IsAlive() || !unit.CanBeTargeted || unit.GetTransform() == null)
            {
                continue;
            }

            // Distances are compared squared in the XY plane; with minRange 1, a unit 0.5 away
            // (0.25 squared) is excluded. On a tie the first unit found is kept.
            float distanceSqr = ((Vector2)unit.GetTransform().position - attackerPosition).sqrMagnitude;
            if (distanceSqr < minimumRangeSqr || distanceSqr >= closestDistanceSqr)
            {
                continue;
            }

            closestTarget = unit;
            closestDistanceSqr = distanceSqr;
        }

        // Falls back to the Base target when no unit qualifies.
        return closestTarget != null ? closestTarget : requestedTarget;
    }

    public override IEnumerator Execute(UnitAttackContext context)
    {
        Damagable resolvedTarget = ResolveTarget(context.attacker, context.targetDamagable);
        if (!TryGetLiveTarget(context, resolvedTarget, out Transform targetTransform))
        {
            yield break;
        }

        EnsureLineRenderer();
        if (lineRenderer == null)
        {
            yield break;
        }

        lineRenderer.useWorldSpace = true;
        lineRenderer.positionCount = 2;
        lineRenderer.enabled = true;

        Vector3 origin = GetOrigin(context);
        Vector3 lineEnd = origin;
        SetLine(origin, lineEnd);

        float elapsed = 0f;
        // A zero duration skips the loop entirely, which also keeps the Lerp factor from dividing
        // by zero.
        float duration = Mathf.Max(0f, extensionDuration);
        while (elapsed < duration)
        {
            if (!TryGetLiveTarget(context, resolvedTarget, out targetTransform))
            {
                break;
            }

            elapsed += Time.deltaTime;
            origin = GetOrigin(context);
            // Recomputed every frame so the line follows both a moving origin and a moving target.
            lineEnd = Vector3.Lerp(origin, targetTransform.position, Mathf.Clamp01(elapsed / duration));
            SetLine(origin, lineEnd);
            yield return null;
        }

        if (TryGetLiveTarget(context, resolvedTarget, out targetTransform))
        {
            origin = GetOrigin(context);
            lineEnd = targetTransform.position;
            SetLine(origin, lineEnd);

            Vector2 pullDelta = (Vector2)origin - (Vector2)targetTransform.position;
            // When the two points are under 0.01 units apart no direction is defined, so the hit
            // carries zero direction and zero force.
            bool canPull = pullDelta.sqrMagnitude > 0.0001f;
            // Example: damage 7 with multiplier 0.75 is 5.25, rounded to 5.
            int damage = Mathf.RoundToInt(context.damage * damageMultiplier);
            resolvedTarget.TakeDamage(
                damage,
                canPull ? pullDelta.normalized : Vector2.zero,
                damageType,
                canPull ? pullForce : 0f,
                context.attackInformation);
        }

        elapsed = 0f;
        duration = Mathf.Max(0f, contractionDuration);
        // Retracts from wherever the line last ended, which is a partial point if the target was
        // lost during extension.
        Vector3 contractionStart = lineEnd;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            origin = GetOrigin(context);
            lineEnd = Vector3.Lerp(contractionStart, origin, Mathf.Clamp01(elapsed / duration));
            SetLine(origin, lineEnd);
            yield return null;
        }

        HideLine();
    }

    private bool TryGetLiveTarget(UnitAttackContext context, Damagable targetDamagable, out Transform targetTransform)
    {
        targetTransform = null;
        // Fails when either the attacker or the target is no longer alive; this ends extension
        // early and skips the damage.
        return context.attacker != null
            && context.attacker.IsAlive()
            && targetDamagable.TryGetAliveTransform(out targetTransform);
    }

    private Vector3 GetOrigin(UnitAttackContext context)
    {
        if (lineOrigin != null)
        {
            return lineOrigin.position;
        }

        Transform attackerTransform = context.attacker?.GetTransform();
        // Falls back to this component's own transform when the attacker or its transform is
        // missing.
        return attackerTransform != null ? attackerTransform.position : transform.position;
    }

    private void SetLine(Vector3 start, Vector3 end)
    {
        if (lineRenderer == null)
        {
            return;
        }

        lineRenderer.SetPosition(0, start);
        lineRenderer.SetPosition(1, end);
    }

    private void EnsureLineRenderer()
    {
        if (lineRenderer == null)
        {
            // Fetched again when the cached reference is missing, so both Execute and HideLine can
            // still reach the renderer.
            lineRenderer = GetComponent<LineRenderer>();
        }
    }

    private void HideLine()
    {
        EnsureLineRenderer();
        if (lineRenderer != null)
        {
            lineRenderer.enabled = false;
        }
    }
}
