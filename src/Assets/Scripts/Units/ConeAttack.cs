/*
 * Runs a timed, growing rectangular damage zone that reaches from this object toward a fixed
 * target point. Attack records the attacker, damage and hit information, resolves the zone length,
 * and restarts one coroutine. Each frame the coroutine aims the object, advances elapsedTime and
 * derives a 0..1 growth factor that scales the zone's length and width. It refreshes hitTargets
 * through the attacker's CollectAttackTargets and damages up to maxTargets of them at
 * damageInterval. Particles and animation start with the attack and switch off when duration
 * passes, while the zone keeps shrinking and dealing damage during the ramp-down.
 */
using System.Collections.Generic;
using UnityEngine;

public class ConeAttack : MonoBehaviour
{
    /// <summary>
    /// Length of the active phase. The shrink phase runs after it, so the coroutine's full lifetime
    /// is duration plus sizeRampDownDuration.
    /// </summary>
    public float duration = 0.5f;
    public Vector2 target;
    public float maxRadius = 3f;
    /// <summary>
    /// When positive, this takes precedence over both the per-call override and the attacker's
    /// range.
    /// </summary>
    public float attackLength;
    /// <summary>
    /// A value of zero or below makes maxRadius serve as the zone width instead.
    /// </summary>
    public float attackWidth = 3f;
    public float sizeRampUpDuration = 0.15f;
    public float sizeRampDownDuration = 0.15f;
    public int maxTargets = 5;
    public float damage = 100f;
    /// <summary>
    /// With zero or below, damage is applied on every frame in which growth is above zero.
    /// </summary>
    public float damageInterval = 0.2f;
    /// <summary>
    /// With zero or below, the periodic refresh is off, and targets are refreshed only on damage
    /// ticks where growth has changed.
    /// </summary>
    public float updateHitTargetsInterval = 0.5f;
    public float knockbackForce = 0.3f;
    public ParticleSystem coneParticleSystem;
    [Header("Animation")]
    public Animator animator;

    [SerializeField] private string attackAnimationTrigger = "attack";
    [SerializeField] private string idleAnimationState = "Idle";

    [Header("Debug")]
    public bool debug;
    private float elapsedTime;
    /// <summary>
    /// Becomes false once duration passes, while attackCoroutine stays set through the ramp-down,
    /// so IsAttackActive and IsAttackRunning can differ.
    /// </summary>
    private bool attackActive;
    private Coroutine attackCoroutine;
    /// <summary>
    /// Filled by RefreshHitTargets and pruned by ApplyDamageToSavedDefenders; candidateTargets is a
    /// reusable buffer handed to CollectAttackTargets.
    /// </summary>
    private readonly List<Damagable> hitTargets = new List<Damagable>();
    private readonly List<Damagable> candidateTargets = new List<Damagable>();
    private AttackInformation attackInformation;
    private Unit attacker;
    private float resolvedAttackLength;
    /// <summary>
    /// Growth at the last refresh. A different current growth on a damage tick forces a new
    /// refresh, because the zone has resized since then.
    /// </summary>
    private float lastTargetGrowth;
    /// <summary>
    /// Signed angle in the range -180..180, so it can be mirrored by negation.
    /// </summary>
    private float initialParticleSystemXRotation;
    private bool hasInitialParticleSystemRotation;

    private void Awake()
    {
        ResolveAnimator();
        // Captured before any ApplyFacing call, so flips mirror the authored angle rather than an
        // already flipped one.
        CaptureInitialParticleSystemRotation();
    }

    private void Start()
    {
        // Keeps an effect that plays on awake switched off until the first Attack.
        StopParticleSystem();
    }

    private void StartParticleSystem()
    {
        if (coneParticleSystem != null)
        {
            coneParticleSystem.Play();
        }
    }

    private void StopParticleSystem()
    {
        if (coneParticleSystem != null)
        {
            coneParticleSystem.Stop();
        }
    }

    /// <summary>
    /// The target's position is read once here, so the zone does not follow the transform if it
    /// moves afterwards.
    /// </summary>
    public void Attack(Unit attacker, Transform target, Damagable targetDamagable, int resolvedDamage, AttackInformation resolvedAttackInformation, float attackLengthOverride = 0f)
    {
        if (target == null)
        {
            return;
        }

        Attack(attacker, target.position, targetDamagable, resolvedDamage, resolvedAttackInformation, attackLengthOverride);
    }

    public void ApplyFacing(bool flipX)
    {
        if (coneParticleSystem == null)
        {
            return;
        }

        // Captured lazily in case no particle system was assigned during Awake.
        CaptureInitialParticleSystemRotation();
        Vector3 localEuler = coneParticleSystem.transform.localEulerAngles;
        // Always derived from the stored angle, so repeated calls do not accumulate; for example
        // 30 becomes -30 when flipped and 30 again when not.
        localEuler.x = flipX ? -initialParticleSystemXRotation : initialParticleSystemXRotation;
        coneParticleSystem.transform.localEulerAngles = localEuler;
    }

    private void CaptureInitialParticleSystemRotation()
    {
        if (hasInitialParticleSystemRotation || coneParticleSystem == null)
        {
            return;
        }

        // DeltaAngle turns an Euler reading of 330 into -30, so negation gives 30 rather than
        // -330.
        initialParticleSystemXRotation = Mathf.DeltaAngle(0f, coneParticleSystem.transform.localEulerAngles.x);
        hasInitialParticleSystemRotation = true;
    }

    public void Attack(Unit attacker, Vector2 targetPoint, Damagable targetDamagable, int resolvedDamage, AttackInformation resolvedAttackInformation, float attackLengthOverride = 0f)
    {
        if (attacker == null)
        {
            return;
        }

        target = targetPoint;
        damage = resolvedDamage;
        this.attacker = attacker;
        attackInformation = resolvedAttackInformation;
        // Precedence example: attackLength 0, override 0, maxAttackDistance 4 and attackRange 2.5
        // give a length of 4.
        resolvedAttackLength = attackLength > 0f ? attackLength : attackLengthOverride > 0f ? attackLengthOverride : Mathf.Max(attacker.maxAttackDistance, attacker.attackRange);
        float resolvedWidth = attackWidth > 0f ? attackWidth : maxRadius;
        // Uses the full-size length and width, not the growth-scaled ones; nothing is spawned when
        // no FlameManager instance exists.
        FlameManager.Instance?.TrySpawnInPyromancerCone(attacker, transform.position, targetPoint, resolvedAttackLength, resolvedWidth);

        // A new attack replaces a running one, so two coroutines never share elapsedTime and
        // hitTargets.
        if (attackCoroutine != null)
        {
            StopCoroutine(attackCoroutine);
            attackCoroutine = null;
        }

        elapsedTime = 0f;
        attackActive = true;
        attackCoroutine = StartCoroutine(AttackCoroutine());
    }

    private System.Collections.IEnumerator AttackCoroutine()
    {
        StartParticleSystem();
        PlayAttackAnimation();
        // At elapsedTime 0 with a positive ramp-up, growth is 0, so this refresh empties
        // hitTargets and records 0 as the last growth.
        RefreshHitTargets();
        float damageTimer = 0f;
        float hitTargetsTimer = 0f;
        // Example: 0.5 + 0.15 gives a lifetime of 0.65 seconds; a negative ramp-down adds nothing.
        float totalLifetime = duration + Mathf.Max(0f, sizeRampDownDuration);
        bool particleSystemStopped = false;

        while (elapsedTime < totalLifetime)
        {
            // Re-aimed every frame because the owner may move while the target point stays fixed.
            Vector2 directionToTarget = target - (Vector2)transform.position;
            float angle = Mathf.Atan2(directionToTarget.y, directionToTarget.x) * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0, 0, angle);

            float deltaTime = Time.deltaTime;
            elapsedTime += deltaTime;
            damageTimer += deltaTime;

            // Runs once. Damage continues after this point while the shrinking growth is still
            // above zero.
            if (!particleSystemStopped && elapsedTime >= duration)
            {
                attackActive = false;
                StopParticleSystem();
                PlayIdleAnimation();
                particleSystemStopped = true;
            }

            float currentGrowth = GetCurrentGrowth01();
            bool growthChanged = currentGrowth != lastTargetGrowth;
            // With an interval of 0.2 at 60 frames per second, damage lands roughly every 12
            // frames, and never while the zone has zero size.
            bool shouldApplyDamage = currentGrowth > 0f && (damageInterval <= 0f || damageTimer >= damageInterval);

            hitTargetsTimer += deltaTime;
            // During ramping, growth changes every frame, so each damage tick refreshes. At full
            // size, growth stays at 1 and only the periodic timer refreshes.
            if ((growthChanged && shouldApplyDamage) || (updateHitTargetsInterval > 0f && hitTargetsTimer >= updateHitTargetsInterval))
            {
                RefreshHitTargets();
                hitTargetsTimer = 0f;
            }

            if (shouldApplyDamage)
            {
                ApplyDamageToSavedDefenders();
                // The timer resets only on an actual damage tick, so time spent at zero growth
                // carries over to the next tick.
                damageTimer = 0f;
            }

            yield return null;
        }

        if (!particleSystemStopped)
        {
            StopParticleSystem();
            PlayIdleAnimation();
        }

        // The list is emptied so a later attack starts without references from this one.
        hitTargets.Clear();
        attackActive = false;
        attackCoroutine = null;
    }

    private void RefreshHitTargets()
    {
        if (attacker == null)
        {
            hitTargets.Clear();
            return;
        }

        float currentGrowth = GetCurrentGrowth01();
        lastTargetGrowth = currentGrowth;
        float currentAttackLength = GetCurrentAttackLength(currentGrowth);
        float currentAttackWidth = GetCurrentAttackWidth(currentGrowth);
        if (currentAttackLength <= 0f || currentAttackWidth <= 0f)
        {
            hitTargets.Clear();
            return;
        }

        float halfWidth = currentAttackWidth * 0.5f;
        // Radius reaches the rectangle's far corners. For example, length 3 and width 3 give
        // sqrt(9 + 2.25) ≈ 3.35.
        float searchRadius = Mathf.Sqrt((currentAttackLength * currentAttackLength) + (halfWidth * halfWidth));
        attacker.CollectAttackTargets(searchRadius, candidateTargets);

        hitTargets.Clear();
        Vector2 origin = transform.position;
        Vector2 attackDirection = target - origin;
        // If the target point sits on the origin, the zone points along world right instead of an
        // undefined direction.
        attackDirection = attackDirection.sqrMagnitude > 0.0001f ? attackDirection.normalized : Vector2.right;

        for (int index = 0; index < candidateTargets.Count; index++)
        {
            Damagable candidate = candidateTargets[index];
            if (!candidate.TryGetAliveTransform(out Transform targetTransform))
            {
                continue;
            }

            Vector2 pointToTarget = (Vector2)targetTransform.position - origin;
            // Distance along the attack axis; points behind the origin or beyond the current
            // length fall outside.
            float projectedDistance = Vector2.Dot(pointToTarget, attackDirection);
            if (projectedDistance < 0f || projectedDistance > currentAttackLength)
            {
                continue;
            }

            // The 2D cross product with a unit direction gives the perpendicular distance from the
            // axis.
            float lateralDistance = Mathf.Abs((attackDirection.x * pointToTarget.y) - (attackDirection.y * pointToTarget.x));
            if (lateralDistance > halfWidth)
            {
                continue;
            }

            hitTargets.Add(candidate);
        }
    }

    /// <summary>
    /// Walks hitTargets from the end, so RemoveAt does not skip entries; the most recently added
    /// targets are damaged first. Only targets that actually take damage count toward maxTargets.
    /// </summary>
    private void ApplyDamageToSavedDefenders()
    {
        // Rounded to whole damage: 100.4 deals 100, and 0.4 rounds to 0, which skips the tick.
        int damageValue = Mathf.RoundToInt(damage);
        if (damageValue <= 0)
        {
            return;
        }

        Vector2 origin = transform.position;
        Vector2 attackDirection = target - origin;
        attackDirection = attackDirection.sqrMagnitude > 0.0001f ? attackDirection.normalized : Vector2.right;
        float currentGrowth = GetCurrentGrowth01();
        float currentAttackLength = GetCurrentAttackLength(currentGrowth);
        float currentHalfWidth = GetCurrentAttackWidth(currentGrowth) * 0.5f;
        int damagedTargets = 0;

        for (int index = hitTargets.Count - 1; index >= 0 && damagedTargets < maxTargets; index--)
        {
            Damagable defendingEnemy = hitTargets[index];
            Transform aliveTransform = defendingEnemy != null ? defendingEnemy.GetTransform() : null;
            // Rechecks against the current zone, because targets and the zone may have moved or
            // resized since the last refresh. Failing entries are dropped rather than skipped.
            if (defendingEnemy == null || !defendingEnemy.IsAlive() || aliveTransform == null || !IsPointWithinAttack(aliveTransform.position, origin, attackDirection, currentAttackLength, currentHalfWidth))
            {
                hitTargets.RemoveAt(index);
                continue;
            }

            Vector2 incomingDirection = (Vector2)aliveTransform.position - origin;
            // A target standing on the origin is pushed along the attack direction, so the hit
            // direction never normalizes a zero vector.
            if (incomingDirection.sqrMagnitude <= 0.0001f)
            {
                incomingDirection = attackDirection;
            }

            defendingEnemy.TakeDamage(damageValue, incomingDirection.normalized, AttackType.Normal, knockbackForce, attackInformation);
            damagedTargets++;
        }
    }

    private static bool IsPointWithinAttack(Vector2 position, Vector2 origin, Vector2 attackDirection, float resolvedLength, float halfWidth)
    {
        if (resolvedLength <= 0f || halfWidth <= 0f)
        {
            return false;
        }

        Vector2 pointToTarget = position - origin;
        float projectedDistance = Vector2.Dot(pointToTarget, attackDirection);
        if (projectedDistance < 0f || projectedDistance > resolvedLength)
        {
            return false;
        }

        float lateralDistance = Mathf.Abs((attackDirection.x * pointToTarget.y) - (attackDirection.y * pointToTarget.x));
        return lateralDistance <= halfWidth;
    }

    /// <summary>
    /// Example with ramp-up 0.15, duration 0.5 and ramp-down 0.15: at t=0.075 growth is 0.5, at
    /// t=0.3 it is 1, and at t=0.575 the shrink gives 1 - 0.075/0.15 = 0.5.
    /// </summary>
    private float GetCurrentGrowth01()
    {
        float rampUp = sizeRampUpDuration > 0f
            ? Mathf.Clamp01(elapsedTime / sizeRampUpDuration)
            : 1f;

        // Without a ramp-down, growth stays at the ramp-up value; the coroutine then ends as soon
        // as duration is reached.
        if (sizeRampDownDuration <= 0f || elapsedTime <= duration)
        {
            return rampUp;
        }

        float downElapsed = elapsedTime - duration;
        float fullSizeProgress = 1f - Mathf.Clamp01(downElapsed / sizeRampDownDuration);
        return Mathf.Min(rampUp, fullSizeProgress);
    }

    /// <summary>
    /// resolvedAttackLength is 0 before the first Attack, for example when gizmos are drawn in the
    /// editor, so the fallbacks apply then.
    /// </summary>
    private float GetFullAttackLength()
    {
        if (resolvedAttackLength > 0f)
        {
            return resolvedAttackLength;
        }

        if (attackLength > 0f)
        {
            return attackLength;
        }

        return Vector2.Distance(transform.position, target);
    }

    private float GetCurrentAttackLength(float growth)
    {
        // The damage zone updates in the same normalized scale as the growth animation.
        return GetFullAttackLength() * Mathf.Clamp01(growth);
    }

    private float GetCurrentAttackWidth(float growth)
    {
        // Uses the same width fallback as Attack's flame spawn.
        return (attackWidth > 0f ? attackWidth : maxRadius) * Mathf.Clamp01(growth);
    }

    public bool IsAttackActive()
    {
        return attackActive;
    }

    public bool IsAttackRunning()
    {
        return attackCoroutine != null;
    }

    private void ResolveAnimator()
    {
        if (animator != null)
        {
            return;
        }

        Unit unitOwner = GetComponentInParent<Unit>();
        if (unitOwner == null)
        {
            return;
        }

        // Prefers the owning unit's assigned animator, and otherwise searches children, inactive
        // ones included.
        animator = unitOwner.animator != null
            ? unitOwner.animator
            : unitOwner.GetComponentInChildren<Animator>(true);
    }

    private void PlayAttackAnimation()
    {
        ResolveAnimator();
        if (animator == null || string.IsNullOrEmpty(attackAnimationTrigger))
        {
            return;
        }

        // Only a trigger parameter with this exact name is set, so controllers that lack it are
        // left untouched.
        if (HasAnimatorParameter(attackAnimationTrigger, AnimatorControllerParameterType.Trigger))
        {
            animator.SetTrigger(attackAnimationTrigger);
        }
    }

    private void PlayIdleAnimation()
    {
        ResolveAnimator();
        if (animator == null || string.IsNullOrEmpty(idleAnimationState))
        {
            return;
        }

        int stateHash = Animator.StringToHash(idleAnimationState);
        // Restarts the idle state on layer 0 from its beginning, and only if that state exists
        // there.
        if (animator.HasState(0, stateHash))
        {
            animator.Play(stateHash, 0, 0f);
        }
    }

    private bool HasAnimatorParameter(string parameterName, AnimatorControllerParameterType parameterType)
    {
        AnimatorControllerParameter[] parameters = animator.parameters;
        for (int index = 0; index < parameters.Length; index++)
        {
            if (parameters[index].type == parameterType && parameters[index].name == parameterName)
            {
                return true;
            }
        }

        return false;
    }

    private void OnDrawGizmos()
    {
        if (!debug)
        {
            return;
        }

        // Outside play mode, or once the attack is no longer active, the full-size zone is drawn.
        float growth = Application.isPlaying && attackActive ? GetCurrentGrowth01() : 1f;
        float currentAttackLength = GetCurrentAttackLength(growth);
        float currentAttackWidth = GetCurrentAttackWidth(growth);
        if (currentAttackLength <= 0f || currentAttackWidth <= 0f)
        {
            return;
        }

        Vector2 origin = transform.position;
        Vector2 forward = target - origin;
        if (forward.sqrMagnitude <= 0.0001f)
        {
            forward = transform.right;
        }
        else
        {
            forward.Normalize();
        }

        // Perpendicular offset of half the width; the lines below outline the rectangle and its
        // center axis.
        Vector2 right = new Vector2(-forward.y, forward.x) * (currentAttackWidth * 0.5f);
        Vector2 farCenter = origin + forward * currentAttackLength;

        Vector3 nearLeft = origin + right;
        Vector3 nearRight = origin - right;
        Vector3 farLeft = farCenter + right;
        Vector3 farRight = farCenter - right;

        Gizmos.color = new Color(1f, 0.55f, 0.1f, 0.9f);
        Gizmos.DrawLine(nearLeft, farLeft);
        Gizmos.DrawLine(farLeft, farRight);
        Gizmos.DrawLine(farRight, nearRight);
        Gizmos.DrawLine(nearRight, nearLeft);
        Gizmos.DrawLine(origin, farCenter);
    }
}
