/*
 * Gives a trap hit points and turns it into something units can target, damage and destroy.
 * TakeDamage accumulates hits up to maxHits, possibly reflects part of the damage back to the
 * attacker, and plays a short shake and tint. When the trap is full it either spends a respawn by
 * clearing its hits or retires through the Trap component. Target-dummy research, read once in
 * Start, multiplies maxHits and sets the respawn count and the reflection fraction. While enabled
 * the trap is registered with UnitSpatialWorld, which the static lookups query, and with
 * EntityGameObjectMapper.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Trap), typeof(AttackSource))]
public sealed class TargetableTrap : MonoBehaviour, Damagable
{
    /// <summary>
    /// The shader property ID is cached once so that each overlay update avoids a string lookup.
    /// </summary>
    private static readonly int DamageOverlayStrengthId = Shader.PropertyToID("_DamageOverlayStrength");

    private const float HitReactionDuration = 0.2f;
    private const float HitShakeFrequency = 2f;
    private const float HitShakeMagnitude = 5f;
    private const float DamageOverlayStrength = 0.4f;

    [Header("Health")]
    [Min(1)] public int maxHits = 500;

    private AttackSource attackSource;
    private Trap trap;
    private SpriteRenderer spriteRenderer;
    private Transform visualTransform;
    private MaterialPropertyBlock materialPropertyBlock;
    private Quaternion visualBaseLocalRotation;
    private Coroutine hitReactionCoroutine;
    private bool destroyed;
    private int remainingRespawns;
    private float damageReflection;

    /// <summary>
    /// Counts damage taken, from 0 up to maxHits, rather than health left.
    /// </summary>
    public int currentHits { get; private set; }

    public int RemainingRespawns => remainingRespawns;

    /// <summary>
    /// Falls back to GetComponent so that the faction can be read before Awake has cached
    /// attackSource.
    /// </summary>
    public UnitFaction Faction
    {
        get
        {
            if (attackSource != null)
                return attackSource.Faction;
            return GetComponent<AttackSource>().Faction;
        }
    }

    private void Awake()
    {
        attackSource = GetComponent<AttackSource>();
        trap = GetComponent<Trap>();
        // The sprite is optional. Without one the shake and overlay steps return early and damage
        // still works.
        spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        if (spriteRenderer != null)
        {
            visualTransform = spriteRenderer.transform;
            visualBaseLocalRotation = visualTransform.localRotation;
            materialPropertyBlock = new MaterialPropertyBlock();
        }
        maxHits = Mathf.Max(1, maxHits);
    }

    private void OnEnable()
    {
        // Enabling clears the hits and destroyed flag but not maxHits or the respawn count.
        currentHits = 0;
        destroyed = false;
        UnitSpatialWorld.Register(this);
        EntityGameObjectMapper.RegisterGameObject(gameObject);
    }

    /// <summary>
    /// Research runs in Start, once per instance, so a later re-enable does not scale maxHits a
    /// second time.
    /// </summary>
    private void Start()
    {
        ApplyDummyResearch();
    }

    private void OnDisable()
    {
        // Stopping the reaction and restoring the rotation and tint keeps a disabled trap from
        // staying frozen mid-shake.
        if (hitReactionCoroutine != null)
        {
            StopCoroutine(hitReactionCoroutine);
            hitReactionCoroutine = null;
        }
        ResetHitReactionVisuals();
        UnitSpatialWorld.Unregister(this);
        EntityGameObjectMapper.UnregisterGameObject(gameObject);
    }

    public static TargetableTrap GetClosestOpposingTrap(UnitFaction attackingFaction, Vector2 position, float range)
    {
        return UnitSpatialWorld.ClosestOpposingTrap(attackingFaction, position, range);
    }

    public static void GetOpposingTrapsInRange(UnitFaction attackingFaction, Vector2 position, float range, List<Damagable> result)
    {
        UnitSpatialWorld.GetOpposingTrapsInRange(attackingFaction, position, range, result);
    }

    /// <summary>
    /// Returns true only when this hit destroys the trap for good. Zero or negative damage, or a
    /// trap that is not alive, is ignored. Reflection and the hit reaction run before the kill
    /// check, so even the killing blow reflects.
    /// </summary>
    public bool TakeDamage(int amount, Vector2 hitDirection, AttackType attackType = AttackType.Normal, float knockbackMultiplier = 1f, AttackInformation attackInformation = null)
    {
        if (!IsAlive() || amount <= 0)
            return false;

        currentHits = Mathf.Min(maxHits, currentHits + amount);
        TryReflectDamage(amount, attackInformation);
        StartHitReaction();

        bool killed = currentHits >= maxHits;
        if (killed)
        {
            // A spent respawn resets the hits to 0 and reports no kill. With 2 respawns the trap
            // must be filled three times before it is destroyed.
            if (remainingRespawns > 0)
            {
                remainingRespawns--;
                currentHits = 0;
                return false;
            }

            destroyed = true;
            // Trap.Retire hides the object at once and destroys it after a delay; a trap without a
            // Trap component is destroyed directly.
            if (trap != null)
                trap.Retire();
            else
                Destroy(gameObject);
        }

        return killed;
    }

    private void StartHitReaction()
    {
        if (spriteRenderer == null || visualTransform == null)
            return;

        // A new hit restarts the reaction from full strength instead of stacking a second
        // coroutine on the same transform.
        if (hitReactionCoroutine != null)
            StopCoroutine(hitReactionCoroutine);

        ResetHitReactionVisuals();
        hitReactionCoroutine = StartCoroutine(PlayHitReaction());
    }

    private System.Collections.IEnumerator PlayHitReaction()
    {
        float elapsed = 0f;
        while (elapsed < HitReactionDuration)
        {
            elapsed += Time.deltaTime;
            float normalized = Mathf.Clamp01(elapsed / HitReactionDuration);
            float strength = 1f - normalized;
            // Two full sine cycles over 0.2 seconds, fading linearly. At normalized 0.125 the sine
            // is 1 and strength is 0.875, giving a 4.375 degree tilt.
            float angle = Mathf.Sin(normalized * Mathf.PI * 2f * HitShakeFrequency) * HitShakeMagnitude * strength;
            visualTransform.localRotation = visualBaseLocalRotation * Quaternion.Euler(0f, 0f, angle);
            SetDamageOverlayStrength(DamageOverlayStrength * strength);
            yield return null;
        }

        ResetHitReactionVisuals();
        hitReactionCoroutine = null;
    }

    private void ResetHitReactionVisuals()
    {
        if (visualTransform != null)
            visualTransform.localRotation = visualBaseLocalRotation;

        SetDamageOverlayStrength(0f);
    }

    private void SetDamageOverlayStrength(float strength)
    {
        if (spriteRenderer == null || materialPropertyBlock == null)
            return;

        // Reading the existing block first keeps any other per-renderer properties set on the
        // sprite.
        spriteRenderer.GetPropertyBlock(materialPropertyBlock);
        materialPropertyBlock.SetFloat(DamageOverlayStrengthId, strength);
        spriteRenderer.SetPropertyBlock(materialPropertyBlock);
    }

    private void ApplyDummyResearch()
    {
        // Only Dummy traps with research available are changed. Others keep their inspector
        // maxHits, no respawns and no reflection.
        if (trap == null || trap.trapType != TrapType.Dummy || GameManager.Instance == null || GameManager.Instance.research == null)
            return;

        ResearchData research = GameManager.Instance.research;
        int healthLevel = research.GetLevel(Research.TargetDummyHealth);
        // Each health level adds another full multiple of the base: 500 at level 2 becomes 1500.
        maxHits = Mathf.Max(1, maxHits * (1 + healthLevel));
        remainingRespawns = research.GetLevel(Research.TargetDummyRespawn);
        damageReflection = research.GetLevel(Research.TargetDummyReflectDamage) * TrapResearchApplicator.DamageReflectionPerLevel;
    }

    private void TryReflectDamage(int incomingDamage, AttackInformation attackInformation)
    {
        // Damage that was itself reflected is never reflected again, so two reflecting traps
        // cannot bounce damage back and forth.
        if (damageReflection <= 0f || attackInformation == null || attackInformation.IsReflected)
            return;

        Damagable source = ResolveSourceDamagable(attackInformation.SourceObject);
        if (source == this || !source.TryGetAliveTransform(out Transform sourceTransform))
            return;

        // Example: 50 incoming damage at reflection level 2 (0.4) sends back 20. Small hits can
        // round to 0 and are dropped.
        int reflectedDamage = Mathf.RoundToInt(incomingDamage * damageReflection);
        if (reflectedDamage <= 0)
            return;

        Vector2 direction = (Vector2)sourceTransform.position - (Vector2)transform.position;
        // When the source sits on top of the trap the direction would be near zero and could not
        // be normalized, so a fixed direction is used. Knockback is 0 either way.
        if (direction.sqrMagnitude <= 0.0001f)
            direction = Vector2.right;

        AttackInformation reflectedInformation = new AttackInformation(gameObject, false, reflectedDamage, mainDamageType: DamageType.Physical, isReflected: true);
        source.TakeDamage(reflectedDamage, direction.normalized, AttackType.Normal, 0f, reflectedInformation);
    }

    /// <summary>
    /// Accepts either a GameObject or any component on it, and returns null for other objects.
    /// </summary>
    private static Damagable ResolveSourceDamagable(UnityEngine.Object sourceObject)
    {
        if (sourceObject is GameObject sourceGameObject)
            return sourceGameObject.GetComponent<Damagable>();

        if (sourceObject is Component sourceComponent)
            return sourceComponent.GetComponent<Damagable>();

        return null;
    }

    public Vector3 GetLastDesiredDirection()
    {
        return Vector3.zero;
    }

    public Transform GetTransform()
    {
        return transform != null ? transform : null;
    }

    public UnitTargetType GetUnitTargetType()
    {
        return UnitTargetType.None;
    }

    public bool IsAlive()
    {
        // A trap counts as dead once full, destroyed or disabled, which also stops the registered
        // lookups from treating it as a target.
        return isActiveAndEnabled && !destroyed && currentHits < maxHits;
    }

    private void OnValidate()
    {
        maxHits = Mathf.Max(1, maxHits);
    }
}
