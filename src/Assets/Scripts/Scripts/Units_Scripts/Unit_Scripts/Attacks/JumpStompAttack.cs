/*
 * Squashes the sprite during windup, leaps along an arc to the target point, lands with squash,
 * effect, sound and optional shake, damages up to maxTargets units in stompRadius, then eases the
 * sprite back. ExecuteWindup records the sprite transform and its unsquashed scale in the
 * charged-visual fields so Execute restores the real base scale rather than the squashed one.
 * Execute clears those fields, so a later leap without a windup reads the scale afresh.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class JumpStompAttack : UnitAttackBehaviour
{
    [Min(0.01f)] public float leapDuration = 0.6f;
    [Min(0f)] public float leapArcHeight = 1.5f;
    [Min(0f)] public float stompRadius = 1.5f;
    [Min(1)] public int maxTargets = 8;
    [Min(0f)] public float damageMultiplier = 1f;
    [Min(0f)] public float knockbackMultiplier = 2f;
    public AttackType damageType;

    [Header("Landing Feedback")]
    [Range(0f, 0.5f)] public float chargeSquishAmount = 0.16f;
    [Range(0f, 0.5f)] public float leapStretchAmount = 0.08f;
    [Range(0f, 0.5f)] public float landingSquishAmount = 0.2f;
    [Min(0f)] public float landingSquishDuration = 0.12f;
    public ParticleSystem landingEffect;
    public AudioResource landingSound;
    public bool shakeCameraOnLanding = true;

    private readonly List<Damagable> targets = new List<Damagable>(16);

    /// <summary>
    /// Set by ExecuteWindup and read once by Execute; hasChargedVisual says whether
    /// chargedVisualTransform and chargedBaseScale are valid.
    /// </summary>
    private Transform chargedVisualTransform;
    private Vector3 chargedBaseScale;
    private bool hasChargedVisual;

    public override IEnumerator ExecuteWindup(Unit attacker, float duration)
    {
        hasChargedVisual = false;
        chargedVisualTransform = null;

        // No windup time means no squash, and Execute then reads the sprite's current scale.
        if (duration <= 0f)
            yield break;

        if (attacker == null || attacker.spriteRenderer == null)
        {
            yield return base.ExecuteWindup(attacker, duration);
            yield break;
        }

        chargedVisualTransform = attacker.spriteRenderer.transform;
        chargedBaseScale = chargedVisualTransform.localScale;
        hasChargedVisual = true;

        float elapsed = 0f;
        while (elapsed < duration && attacker != null && attacker.IsAlive())
        {
            elapsed += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsed / duration);
            float smoothedProgress = Mathf.SmoothStep(0f, 1f, progress);
            float squish = chargeSquishAmount * smoothedProgress;
            // At full progress a chargeSquishAmount of 0.16 gives a scale of (1.16, 0.84) times
            // the base.
            chargedVisualTransform.localScale = Vector3.Scale(chargedBaseScale, new Vector3(1f + squish, 1f - squish, 1f));
            yield return null;
        }

        // On death the scale is restored and the fields cleared; otherwise the sprite stays
        // squashed for Execute to take over.
        if (attacker == null || !attacker.IsAlive())
        {
            if (chargedVisualTransform != null)
                chargedVisualTransform.localScale = chargedBaseScale;

            hasChargedVisual = false;
            chargedVisualTransform = null;
        }
    }

    public override IEnumerator Execute(UnitAttackContext context)
    {
        Transform attackerTransform = context.attacker.GetTransform();
        Vector3 start = attackerTransform.position;
        Vector3 destination = context.targetPoint;
        destination.z = start.z;
        float resolvedDuration = Mathf.Max(0.01f, leapDuration);
        float elapsed = 0f;
        // Prefers the transform from the windup, then the sprite, then none.
        Transform visualTransform = hasChargedVisual
            ? chargedVisualTransform
            : context.attacker.spriteRenderer != null
                ? context.attacker.spriteRenderer.transform
                : null;
        Vector3 baseVisualScale = hasChargedVisual
            ? chargedBaseScale
            : visualTransform != null
                ? visualTransform.localScale
                : Vector3.one;
        // Cleared now so a later Execute without a windup does not reuse stale data.
        hasChargedVisual = false;
        chargedVisualTransform = null;

        while (elapsed < resolvedDuration && context.attacker != null && context.attacker.IsAlive())
        {
            elapsed += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsed / resolvedDuration);
            Vector3 position = Vector3.Lerp(start, destination, progress);
            // sin(π·p) is 0 at take-off and landing and 1 at the midpoint, so the attacker peaks
            // leapArcHeight above the straight line halfway through, and the stretch follows the
            // same curve.
            float arc = Mathf.Sin(progress * Mathf.PI);
            position.y += arc * leapArcHeight;
            context.attacker.SetPosition(position, false);

            if (visualTransform != null)
            {
                float stretch = arc * leapStretchAmount;
                visualTransform.localScale = Vector3.Scale(baseVisualScale, new Vector3(1f - stretch, 1f + stretch, 1f));
            }

            yield return null;
        }

        // Dying mid-leap restores the scale and skips the landing entirely.
        if (context.attacker == null || !context.attacker.IsAlive())
        {
            if (visualTransform != null)
                visualTransform.localScale = baseVisualScale;

            yield break;
        }

        context.attacker.SetPosition(destination, false);

        if (visualTransform != null)
            visualTransform.localScale = Vector3.Scale(baseVisualScale, new Vector3(1f + landingSquishAmount, 1f - landingSquishAmount, 1f));

        if (landingEffect != null) 
        { 
            landingEffect.Play();
        }

        if (landingSound != null)
        {
            AudioManager.Instance?.PlayGameSoundHighPriority(landingSound);
        }

        if (shakeCameraOnLanding)
        {
            CameraController.PlayAttackShake();
        }

        int damage = Mathf.RoundToInt(context.damage * damageMultiplier);
        float knockback = context.attacker.knockbackStrength * knockbackMultiplier;

        // Targets are collected around the attacker, which now stands at the destination.
        context.attacker.CollectAttackTargets(stompRadius, targets);
        // hitCount grows only for live targets, so dead entries do not use up maxTargets.
        for (int hitCount = 0, i = 0; i < targets.Count && hitCount < maxTargets; i++)
        {
            Damagable target = targets[i];
            if (!target.TryGetAliveTransform(out Transform targetTransform))
                continue;

            // Each target is pushed away from the landing point, or to the right if it stands
            // exactly on it.
            Vector2 direction = (Vector2)targetTransform.position - (Vector2)destination;
            if (direction.sqrMagnitude <= 0.0001f)
                direction = Vector2.right;

            target.TakeDamage(damage, direction.normalized, damageType, knockback, context.attackInformation);
            hitCount++;
        }

        if (visualTransform == null)
            yield break;

        Vector3 squishedScale = visualTransform.localScale;
        // A zero recovery time skips the loop and the line at the end restores the scale.
        float recoveryDuration = Mathf.Max(0f, landingSquishDuration);
        elapsed = 0f;

        while (elapsed < recoveryDuration)
        {
            if (context.attacker == null || !context.attacker.IsAlive())
                break;

            elapsed += Time.deltaTime;
            float recoveryProgress = Mathf.Clamp01(elapsed / recoveryDuration);
            // Ease-out cubic: at half of recoveryDuration the scale is already 87.5% of the way
            // back.
            float easedProgress = 1f - Mathf.Pow(1f - recoveryProgress, 3f);
            visualTransform.localScale = Vector3.LerpUnclamped(squishedScale, baseVisualScale, easedProgress);
            yield return null;
        }

        // Leaves the exact base scale even when the loop ended early because the attacker died.
        if (visualTransform != null)
            visualTransform.localScale = baseVisualScale;
    }
}
