/*
 * Runs a combat unit frame by frame. Update refreshes the health bar and skips dead units. A unit
 * under external control only refreshes its visuals; any other unit runs attack selection,
 * movement and sprite animation. Attacks pass through TryAttack, BeginAttack and a delayed
 * coroutine that rolls damage with GetAttackDamage and hands a context to the selected attack
 * behaviour. Incoming hits flow through TakeDamage, which handles healing, shields, research
 * scaling, fire, poison, armor, knockback and the hit flash before possibly calling Die.
 * currentHits counts damage taken, so a unit is alive while it stays below maxHits, and riding
 * links two units in both directions while the spatial world is told about every mount, dismount
 * and position change.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Audio;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Defines the visual movement style applied to the unit sprite.
/// </summary>
public enum UnitMoveSet
{
    /// <summary>
    /// Walking keeps the sprite at its base position and rocks it around Z while moving.
    /// </summary>
    Walking,
    /// <summary>
    /// Rolling leaves position, scale and rotation at the base pose.
    /// </summary>
    Rolling,
    /// <summary>
    /// Jumping hops the sprite upward and squashes it while moving, and rests on the base pose when
    /// still.
    /// </summary>
    Jumping,
    /// <summary>
    /// Flying bobs the sprite up and down every frame, whether the unit moves or not.
    /// </summary>
    Flying
}

/// <summary>
/// Subclasses supply movement, attack, neighbour and separation queries; this base class owns
/// health, status effects, riding, facing and sprite animation.
/// </summary>
public abstract class Unit : MonoBehaviour, Damagable
{
    [Header("Base Stats")]
    public int maxHits = 500;
    /// <summary>
    /// Damage taken so far, not remaining health: 0 is full health and the unit counts as dead once
    /// this reaches maxHits.
    /// </summary>
    public int currentHits = 0;
    /// <summary>
    /// Number of hits absorbed outright; TakeDamage spends one charge per blocked hit no matter its
    /// size, and heals from a researched Healer add more.
    /// </summary>
    public int shield = 0;
    public float speed = 2f;
    public int damage = 100;
    /// <summary>
    /// Chance on each GetAttackDamage call to double the resolved damage.
    /// </summary>
    [Range(0f, 1f)]
    public float critChance = 0.01f;
    public DamageType mainDamageType = DamageType.Normal;
    public bool hasSecondaryDamageType = false;
    public DamageType secondaryDamageType = DamageType.Normal;
    /// <summary>
    /// Only rolled when Fire is the main or secondary damage type; Defenders get a research bonus
    /// added before the chance is clamped to 0..1.
    /// </summary>
    [Range(0f, 1f)]
    public float fireChance = 0f;
    public bool flying = false;
    public bool canTargetFlying = false;
    /// <summary>
    /// Divides the knockback strength in TakeDamage, floored at 0.01 so a zero weight cannot divide
    /// by zero; e.g. strength 0.2 on weight 2 gives 0.1.
    /// </summary>
    public float weight = 1f;

    public float knockbackStrength = 0.15f;
    /// <summary>
    /// Flat reduction per hit, skipped for Piercing attacks; the damage never goes below zero after
    /// it.
    /// </summary>
    public int armor = 0;

    [Min(1)]
    public int targets = 1;

    [Min(0)]
    public float respawnSpeed = 0f;
    [Range(0, 1)]
    public float respawnChance = 0f;

    [Header("Combat Timing")]
    public float attackRange = 1.3f;
    public float maxAttackDistance = 3f;
    public float attackCooldown = 1.0f;
    public float attackExecuteDelay = 0.25f;
    /// <summary>
    /// Caps the frame time returned by GetMovementDeltaTime so one long frame cannot move the unit
    /// far; zero or less turns the cap off.
    /// </summary>
    [SerializeField] protected float maxMovementDeltaTime = 1f / 30f;

    public AudioResource attackSound;
    public AudioResource spawnSound;

    [Header("Movement Visuals")]
    public UnitMoveSet moveSet = UnitMoveSet.Walking;

    [Header("Walking Visuals")]
    public float wiggleAngle = 6f;
    public float wiggleFrequency = 16f;

    [Header("Jumping Visuals")]
    public float jumpHeight = 0.16f;
    public float jumpsPerSecond = 2.2f;
    [Range(0f, 0.5f)]
    public float jumpSquishAmount = 0.15f;

    [Header("Flying Visuals")]
    public float flightBobAmplitude = 0.1f;
    public float flightBobFrequency = 8f;
    public bool animatorHasFlyingParameter = false;
    /// <summary>
    /// Random phase picked in Awake so flying units spawned together do not bob in step.
    /// </summary>
    private float flightRandomOffset;

    [Header("Shared Movement Visuals")]
    public float spriteFlipCooldown = 0.1f;
    /// <summary>
    /// Knockback ends early once the unit would be farther than this from the world origin.
    /// </summary>
    public float maxKnockbackDistanceFromZero = 12f;
    public bool animatorHasMoveParameter = false;

    [Header("References")]
    public Animator animator;
    public SpriteRenderer spriteRenderer;
    [Tooltip("Optional slider used to display this unit's remaining health.")]
    public Slider healthBar;

    [Header("Riding")]
    public Transform rideSocket;
    /// <summary>
    /// mountedOn and rider are kept as a pair: Mount sets this.mountedOn and host.rider together
    /// and Dismount clears both.
    /// </summary>
    protected Unit mountedOn;
    protected Unit rider;
    public Unit initMount;
    /// <summary>
    /// Sorting order saved by Mount and restored by Dismount, since a rider is drawn one above its
    /// host.
    /// </summary>
    protected int originalSortingOrder;
    public RuntimeAnimatorController afterDismountAnimationController;

    // Cached separation (to avoid recalculating every frame)
    protected Vector3 cachedSeparation;
    /// <summary>
    /// Set together with cachedSeparation by SetCachedSeparationFromManager.
    /// </summary>
    protected float separationCalculationTime;
    protected bool separationCalculated;

    // Cached direction
    protected Vector3 lastDesired;

    // Attack Timer
    protected float attackTimer = 0f;
    /// <summary>
    /// Set when a fresh attack starts and cleared when its coroutine finishes; while true,
    /// BeginAttack refuses new attacks and GetDesiredDirection returns zero so the unit stands
    /// still.
    /// </summary>
    protected bool attackInProgress = false;

    // Material manager
    protected Material copyMaterial;

    // Transform Stuff
    protected Transform spriteTf;
    /// <summary>
    /// Base sprite pose captured in Awake; every movement visual offsets from or resets to these
    /// values.
    /// </summary>
    protected Vector3 spriteBaseLocalPos;
    protected Vector3 spriteBaseLocalScale;
    protected Quaternion spriteBaseLocalRot;
    protected Transform cachedTransform;
    private UnitAttackController attackController;
    private UnitTargetController targetController;

    private DirectionalAttackCone directionalAttackCone;
    private Vector3 startingSize;
    /// <summary>
    /// Scale multiplier eased toward an aura's target size by ApplyAuraVisuals.
    /// </summary>
    private float auraSize = 1f;
    /// <summary>
    /// Scale multiplier from the hit flash: 1.4 right after a hit, easing back to 1.
    /// </summary>
    private float damagedSize = 1f;
    private float nextSpriteFlipTime = 0f;
    /// <summary>
    /// Priority of the last applied flip; a request of equal or lower priority must wait out
    /// spriteFlipCooldown.
    /// </summary>
    private int spriteFlipPriority = 0;
    /// <summary>
    /// Hop phase in radians for Jumping; reset to zero whenever the unit stops or uses another move
    /// set, so each new run starts on the ground.
    /// </summary>
    private float jumpPhase = 0f;

    private bool dead = false;
    /// <summary>
    /// A counter rather than a flag, so overlapping controllers each need their own End call before
    /// normal movement resumes.
    /// </summary>
    private int externalMovementControlCount;

    /// <summary>
    /// A unit can carry at most one rider, and only while it is alive.
    /// </summary>
    public bool CanBeMounted => rider == null && IsAlive();
    public bool IsMounted => mountedOn != null;
    public bool HasRider => rider != null;
    public bool IsExternallyMovementControlled => externalMovementControlCount > 0;

    /// <summary>
    /// The hit that killed the unit, set just before Die in both damage paths.
    /// </summary>
    protected AttackInformation KillingAttackInformation { get; private set; }

    [Header("Death Sequence")]
    [SerializeField] private float deathGravity = 18f;
    [SerializeField] private float deathRotationZ = 90f;
    [SerializeField] private float deathUpVelocity = 3.2f;

    [Header("Spawn On Kill")]
    [Tooltip("Each entry rolls independently and spawns one unit when this unit is killed.")]
    public List<UnitDeathSpawnEntry> unitsToSpawnOnKill = new List<UnitDeathSpawnEntry>();
    [Min(0f)]
    [Tooltip("Maximum distance from this unit where units spawned on kill can appear.")]
    public float spawnOnKillRadius = 0.5f;

    [Header("Fire")]
    [SerializeField] protected bool immuneToFire = false;
    /// <summary>
    /// Highest per-tick burn damage among the fire hits of the current burn; reset to zero when the
    /// burn ends.
    /// </summary>
    private int maxFireDamage = 0;
    private AttackInformation activeFireAttackInformation;
    private Coroutine fireTickCoroutine;

    [Header("Auras")]
    [SerializeField] private List<AuraType> excludedAuraTypes = new List<AuraType>();
    private readonly List<Aura> affectingAuras = new List<Aura>(8);
    /// <summary>
    /// Coroutines that will drop an aura after its RemoveCooldown, keyed by aura so a re-add or a
    /// new removal can cancel them.
    /// </summary>
    private readonly Dictionary<Aura, Coroutine> pendingAuraRemovals = new Dictionary<Aura, Coroutine>(8);
    [Header("Poison")]
    private AttackInformation activePoisonAttackInformation;
    private float activePoisonMaxHealthDamagePerTick = 0.01f;
    private int activePoisonDamageCapPerTick = int.MaxValue;
    private Coroutine poisonTickCoroutine;
    /// <summary>
    /// True only while a poison tick applies its own damage, so the TrySetPoison call inside
    /// TakeDamage cannot restart the poison from its own tick.
    /// </summary>
    private bool applyingPoisonTick;

    private Coroutine knockbackCoroutine;
    private Coroutine damageFlashCoroutine;
    /// <summary>
    /// Velocity of the running knockback; zero when none runs. It is used to ignore weaker
    /// knockbacks.
    /// </summary>
    private Vector2 activeKnockback = Vector2.zero;
    private bool IsBeingKnockbacked;

    public UnityEvent OnKilled;
    public UnityEvent OnSelfDestruct;
    /// <summary>
    /// Multipliers keyed by the object that applied them, so each source holds one value and
    /// setting it again replaces the old one.
    /// </summary>
    private readonly Dictionary<Object, float> movementSpeedModifiers = new Dictionary<Object, float>();

    /// <summary>
    /// Multiplies speed by every modifier and never returns less than zero; e.g. speed 2 with
    /// modifiers 0.5 and 1.2 gives 2 × 0.6 = 1.2, and with no modifiers it is just speed.
    /// </summary>
    public float MovementSpeed
    {
        get
        {
            float multiplier = 1f;
            foreach (float value in movementSpeedModifiers.Values)
            {
                multiplier *= value;
            }

            return Mathf.Max(0f, speed * multiplier);
        }
    }

    /// <summary>
    /// Null sources are ignored and negative multipliers are stored as zero, which stops the unit.
    /// </summary>
    public void SetMovementSpeedModifier(Object source, float multiplier)
    {
        if (source == null)
        {
            return;
        }

        movementSpeedModifiers[source] = Mathf.Max(0f, multiplier);
    }

    public void RemoveMovementSpeedModifier(Object source)
    {
        if (source != null)
        {
            movementSpeedModifiers.Remove(source);
        }
    }

    public bool IsKnockbackActive => IsBeingKnockbacked;

    /// <summary>
    /// Called from Update for units that are not mounted and not in knockback, unless batched
    /// movement queues the direction instead.
    /// </summary>
    public abstract void UpdateUnitMove(Vector3 desired);
    public abstract void UpdateRiderFlip(Vector3 desired);
    public abstract void UpdateUnitAttack();

    /// <summary>
    /// Raw direction, which GetDesiredDirection passes to the target controller for adjustment.
    /// </summary>
    protected abstract Vector3 ComputeDesiredDirection();
    protected abstract void GetNeighbors(List<Unit> neighbors);
    protected abstract void GetUnitsInRange(float range, List<Damagable> unitsInRange);
    protected abstract float GetSeparationRadius();
    protected abstract float GetSeparationStrength();

    /// <summary>
    /// Setup order matters: the renderer is swapped for the animator's renderer before its material
    /// is copied, so the copy sits on the renderer that is actually drawn.
    /// </summary>
    protected virtual void Awake()
    {
        UpdateHealthBar();
        cachedTransform = transform;

        attackController = GetComponent<UnitAttackController>();
        // An attack controller is added only when the object has attack behaviours; without one,
        // both TryAttack overloads fail because no attack can be selected.
        if (attackController == null && GetComponent<UnitAttackBehaviour>() != null)
            attackController = gameObject.AddComponent<UnitAttackController>();
        attackController?.Initialize(this);

        targetController = GetComponent<UnitTargetController>();
        // A target controller is added when missing, so one exists after Awake.
        if (targetController == null)
            targetController = gameObject.AddComponent<UnitTargetController>();
        targetController.Initialize(this);

        directionalAttackCone = GetComponent<DirectionalAttackCone>();

        if (animator != null)
            spriteRenderer = animator.GetComponent<SpriteRenderer>();
        // Per-unit material copy, so flags such as _Strength, _OnFire and _DamageOverlayStrength
        // change only this unit.
        copyMaterial = Instantiate(spriteRenderer.sharedMaterial);
        spriteRenderer.material = copyMaterial;
        spriteTf = spriteRenderer.transform;
        spriteBaseLocalPos = spriteTf.localPosition;
        spriteBaseLocalScale = spriteTf.localScale;
        spriteBaseLocalRot = spriteTf.localRotation;

        AudioManager.Instance?.PlayGameSound(spawnSound, true);
        // startingSize is the base that ApplyScale multiplies by the aura and hit-flash factors.
        startingSize = transform.localScale;
        flightRandomOffset = Random.Range(0f, 100f);
    }

    // Start is called before the first frame update
    public virtual void Start()
    {
        // A starting mount is used only when it has a ride socket; Mount can still refuse if the
        // host already carries a rider or is dead.
        if (initMount != null && initMount.rideSocket != null)
        {
            Mount(initMount);
        }
    }

    // Update is called once per frame
    protected virtual void Update()
    {
        // The bar refreshes even for dead units, so it shows empty after Die.
        UpdateHealthBar();

        if (!IsAlive())
        {
            return;
        }

        // Only FactionUnits trigger the shared separation update.
        if (this is FactionUnit)
            UnitSpatialWorld.UpdateSeparation();

        // While another system moves the unit, attacks and movement are skipped and the sprite is
        // shown standing still.
        if (IsExternallyMovementControlled)
        {
            ApplyMovementVisuals(Vector3.zero);
            ApplyAuraVisuals();
            ApplyScale();
            return;
        }

        // A host carrying a rider does not attack; its rider does.
        if (!HasRider)
            UpdateUnitAttack();

        // Riders take their host's last direction for facing only; they move as children of the
        // ride socket and skip the visual updates below.
        if (IsMounted)
        {
            lastDesired = mountedOn.GetLastDesiredDirection();
            UpdateRiderFlip(lastDesired);
        }
        else
        {
            Vector3 desired = GetDesiredDirection();
            // Knockback owns the position while it runs, so the desired direction still drives
            // visuals but no movement is applied.
            if (!IsBeingKnockbacked)
            {
                if (UsesBatchedMovement)
                    QueueBatchedMovement(desired);
                else
                    UpdateUnitMove(desired);
            }

            ApplyMovementVisuals(desired);
            ApplyAuraVisuals();
            ApplyScale();
        }
    }

    private void UpdateHealthBar()
    {
        if (healthBar == null)
        {
            return;
        }

        healthBar.interactable = false;
        healthBar.wholeNumbers = false;
        healthBar.minValue = 0f;
        healthBar.maxValue = 1f;
        // Shows remaining health as a 0..1 fraction; e.g. maxHits 500 and currentHits 125 give
        // 0.75, and a maxHits of zero shows an empty bar.
        healthBar.SetValueWithoutNotify(maxHits > 0
            ? Mathf.Clamp01(1f - ((float)currentHits / maxHits))
            : 0f);
    }

    public virtual void ApplyMovementVisuals(Vector3 direction)
    {
        // Moving means a direction longer than 0.1 units.
        bool moving = direction.sqrMagnitude > 0.01f;

        if (animator != null && animatorHasMoveParameter)
        {
            animator.SetBool("isMoving", moving);
        }

        if (animator != null && animatorHasFlyingParameter)
        {
            animator.SetBool("isFlying", flying);
        }

        // Update facing direction and avoid change when not facing.
        Vector3 facingDirection = lastDesired;
        // Facing follows lastDesired rather than the passed direction, and needs a length above
        // about 0.22 so small jitters do not flip the sprite.
        if (facingDirection.sqrMagnitude > 0.05f && AllowsAutomaticFacing())
        {
            // The active behaviour's priority is passed as the flip priority, so TrySetSpriteFlip
            // compares it with the priority of the last flip.
            int flipPriority = targetController != null ? targetController.GetActiveBehaviourPriority() : 0;
            TrySetSpriteFlip(facingDirection.x < 0f, flipPriority);
        }

        float t = Time.time;

        switch (moveSet)
        {
            case UnitMoveSet.Walking:
                spriteTf.localPosition = spriteBaseLocalPos;
                spriteTf.localScale = spriteBaseLocalScale;
                spriteTf.localRotation = moving
                    ? spriteBaseLocalRot * Quaternion.Euler(0f, 0f, Mathf.Sin(t * wiggleFrequency) * wiggleAngle)
                    : spriteBaseLocalRot;
                jumpPhase = 0f;
                break;

            case UnitMoveSet.Rolling:
                spriteTf.localPosition = spriteBaseLocalPos;
                spriteTf.localScale = spriteBaseLocalScale;
                spriteTf.localRotation = spriteBaseLocalRot;
                jumpPhase = 0f;
                break;

            case UnitMoveSet.Jumping:
                if (moving)
                {
                    // The phase advances by π per hop; since |sin| repeats every π, a
                    // jumpsPerSecond of 2.2 gives 2.2 hops a second.
                    jumpPhase += Time.deltaTime * Mathf.Max(0f, jumpsPerSecond) * Mathf.PI;
                    float arc = Mathf.Abs(Mathf.Sin(jumpPhase));
                    float currentJumpHeight = arc * jumpHeight;
                    // Squish is largest on the ground and zero at the top of a hop; e.g. 0.15 at
                    // arc 0 scales the sprite to 1.15 wide and 0.85 tall.
                    float squish = (1f - arc) * jumpSquishAmount;
                    spriteTf.localPosition = spriteBaseLocalPos + Vector3.up * currentJumpHeight;
                    spriteTf.localScale = Vector3.Scale(spriteBaseLocalScale,
                        new Vector3(1f + squish, 1f - squish, 1f));
                }
                else
                {
                    jumpPhase = 0f;
                    spriteTf.localPosition = spriteBaseLocalPos;
                    spriteTf.localScale = spriteBaseLocalScale;
                }
                spriteTf.localRotation = spriteBaseLocalRot;
                break;

            case UnitMoveSet.Flying:
                // With amplitude 0.1 the sprite swings between 0.1 below and 0.1 above its base
                // position.
                float flightOffset = Mathf.Sin(t * flightBobFrequency + flightRandomOffset) * flightBobAmplitude;
                spriteTf.localPosition = spriteBaseLocalPos + Vector3.up * flightOffset;
                spriteTf.localScale = spriteBaseLocalScale;
                spriteTf.localRotation = spriteBaseLocalRot;
                jumpPhase = 0f;
                break;

            default:
                spriteTf.localPosition = spriteBaseLocalPos;
                spriteTf.localScale = spriteBaseLocalScale;
                spriteTf.localRotation = spriteBaseLocalRot;
                jumpPhase = 0f;
                break;
        }
    }

    public virtual void ApplyAuraVisuals()
    {
        // With no auras the size eases back toward 1 and both shader flags are cleared.
        if (affectingAuras.Count == 0)
        {
            if (auraSize != 1f)
            {
                auraSize = Mathf.Lerp(auraSize, 1f, Time.deltaTime * 5f);
            }

            copyMaterial.SetInt("_Strength", 0);
            copyMaterial.SetInt("_Healing", 0);
            return;
        }

        // Strength wins over Banner: only one of the two sets the size target, and both light the
        // same _Strength flag.
        if (IsAffectedByAuraType(AuraType.Strength))
        {
            auraSize = Mathf.Lerp(auraSize, 1.6f, Time.deltaTime * 5f);
            copyMaterial.SetInt("_Strength", 1);
        }
        else if (IsAffectedByAuraType(AuraType.Banner))
        {
            auraSize = Mathf.Lerp(auraSize, 1.3f, Time.deltaTime * 5f);
            copyMaterial.SetInt("_Strength", 1);
        }
        else
        {
            copyMaterial.SetInt("_Strength", 0);
        }

        // Heal eases toward its own target after the Strength or Banner step, so with both active
        // the size moves toward two targets in the same frame.
        if (IsAffectedByAuraType(AuraType.Heal))
        {
            auraSize = Mathf.Lerp(auraSize, 1.2f, Time.deltaTime * 5f);
            copyMaterial.SetInt("_Healing", 1);
        }
        else
        {
            copyMaterial.SetInt("_Healing", 0);
        }
    }

    public virtual void ApplyScale()
    {
        // Combines the three factors on the root scale; e.g. a Strength aura fully eased to 1.6
        // and a fresh hit at 1.4 give 2.24 times startingSize.
        transform.localScale = startingSize * auraSize * damagedSize;
    }

    /// <summary>
    /// E.g. a 0.1 s frame with the default cap of 1/30 yields about 0.0333 s.
    /// </summary>
    protected float GetMovementDeltaTime()
    {
        return maxMovementDeltaTime > 0f
            ? Mathf.Min(Time.deltaTime, maxMovementDeltaTime)
            : Time.deltaTime;
    }

    /// <summary>
    /// Gating order: the target must exist, lie inside the attack cone if there is one, and the
    /// target controller must allow attacking before an attack behaviour is selected.
    /// </summary>
    protected bool TryAttack(Transform target, Damagable targetDamagable, int numberOfProjectiles = -1)
    {
        if (target == null || !CanAttackTarget(target) ||
            (targetController != null && !targetController.CanAttack()))
            return false;

        UnitAttackBehaviour modularAttack = attackController?.SelectAttack(
            target.position, !targetDamagable.IsNull(), targetDamagable);
        if (modularAttack == null)
            return false;
        // BeginAttack can still refuse because of the cooldown or a running attack; effects and
        // the delayed hit start only once it agrees.
        if (!BeginAttack(ref numberOfProjectiles, modularAttack))
            return false;

        PlayAttackEffects();
        // The target's position at this moment is passed as the aim point alongside its transform.
        StartCoroutine(ExecuteModularAttackDelayed(modularAttack, target, targetDamagable, target.position,
            numberOfProjectiles));
        return true;
    }

    protected bool CanUseAttackAgainst(Damagable target)
    {
        return attackController != null && attackController.HasCompatibleAttack(target);
    }

    /// <summary>
    /// Point-target variant: there is no cone check and no damagable, so the selected behaviour
    /// only gets a position.
    /// </summary>
    protected bool TryAttack(Vector3 targetPoint, int numberOfProjectiles = -1)
    {
        if (targetController != null && !targetController.CanAttack())
            return false;

        UnitAttackBehaviour modularAttack = attackController?.SelectAttack(targetPoint, false, null);
        if (modularAttack == null)
            return false;
        if (!BeginAttack(ref numberOfProjectiles, modularAttack))
            return false;

        PlayAttackEffects();
        StartCoroutine(ExecuteModularAttackDelayed(modularAttack, null, null, targetPoint, numberOfProjectiles));
        return true;
    }

    /// <summary>
    /// Aims at the unit's own position, for attacks that need no target.
    /// </summary>
    protected bool TryUntargetedAttack()
    {
        if (attackController == null || !attackController.HasAttacks)
        {
            return false;
        }

        return TryAttack(GetTransform().position);
    }

    /// <summary>
    /// A projectile count of -1 marks a fresh attack: only then are the cooldown and the running
    /// attack checked, the count read from the behaviour and the cooldown timer set. Any other
    /// count skips all gating and leaves the timer and attackInProgress unchanged.
    /// </summary>
    private bool BeginAttack(ref int numberOfProjectiles, UnitAttackBehaviour modularAttack)
    {
        if (numberOfProjectiles == -1)
        {
            if (attackTimer > 0f || attackInProgress)
                return false;

            bool strengthBuff = IsAffectedByAuraType(AuraType.Strength);
            numberOfProjectiles = modularAttack.GetProjectileCount(1);
            float baseCooldown = modularAttack.GetCooldown(attackCooldown);
            ResearchData researchData = GameManager.Instance != null ? GameManager.Instance.research : null;
            // The behaviour's cooldown, seeded with attackCooldown, is then adjusted by
            // AuraResearchApplicator for the Strength aura and research.
            attackTimer = AuraResearchApplicator.ResolveAttackCooldown(baseCooldown, strengthBuff, researchData);
            modularAttack.MarkStarted(attackTimer);
            attackInProgress = true;
        }

        return true;
    }

    private void PlayAttackEffects()
    {
        if (animator != null)
            animator.SetTrigger("attack");
        AudioManager.Instance.PlayGameSound(attackSound, false);
    }

    /// <summary>
    /// Crit and fire are rolled anew on every call, so two calls for the same attack can differ.
    /// </summary>
    public int GetAttackDamage(out AttackInformation attackInformation)
    {
        bool strengthBuff = IsAffectedByAuraType(AuraType.Strength);
        bool bannerBuff = IsAffectedByAuraType(AuraType.Banner);
        bool isCritical = Random.value < Mathf.Clamp01(critChance);
        bool hasFireDamage = HasDamageType(DamageType.Fire);

        float resolvedFireChance = fireChance;
        if (hasFireDamage && this is Defender)
            resolvedFireChance += FireResearchApplicator.GetFireChanceBonus(GameManager.Instance.research);
        bool isFireAttack = hasFireDamage && Random.value < Mathf.Clamp01(resolvedFireChance);

        ResearchData researchData = GameManager.Instance != null ? GameManager.Instance.research : null;
        int resolvedDamage = AuraResearchApplicator.ResolveAttackDamage(
            damage, strengthBuff, bannerBuff, this is Defender, researchData);
        // The crit doubles the damage after research and aura scaling; e.g. if those turn 100 into
        // 120, a crit deals 240.
        if (isCritical)
            resolvedDamage *= 2;

        // Ricochet level comes from research and applies only to Ranger defenders; every other
        // unit passes 0.
        int ricochetLevel = this is Defender defender && defender.defenderType == DefenderType.Ranger
            ? (researchData?.GetLevel(Research.RangerRicochet) ?? 0)
            : 0;

        DamageType? secondaryType = hasSecondaryDamageType ? secondaryDamageType : (DamageType?)null;
        attackInformation = new AttackInformation(
            gameObject,
            strengthBuff,
            resolvedDamage,
            isCritical,
            ricochetLevel,
            isFireAttack,
            mainDamageType,
            secondaryType,
            false,
            null,
            default);
        return resolvedDamage;
    }

    protected float GetBannerSpeedMultiplier()
    {
        ResearchData researchData = GameManager.Instance != null ? GameManager.Instance.research : null;
        return AuraResearchApplicator.GetMovementSpeedMultiplier(
            false, IsAffectedByAuraType(AuraType.Banner), this is Defender, researchData);
    }

    private System.Collections.IEnumerator ExecuteModularAttackDelayed(UnitAttackBehaviour modularAttack,
        Transform target, Damagable targetDamagable, Vector3 targetPoint, int projectileCount)
    {
        float windup = modularAttack.GetWindup(attackExecuteDelay);
        yield return modularAttack.ExecuteWindup(this, windup);
        // A unit that dies during the windup never deals the hit.
        if (!IsAlive())
            yield break;

        // Damage is rolled after the windup, so buffs gained or lost during it count.
        int resolvedDamage = GetAttackDamage(out AttackInformation resolvedInformation);
        UnitAttackContext context = new UnitAttackContext(
            this,
            target,
            targetDamagable,
            targetPoint,
            projectileCount,
            resolvedDamage,
            resolvedInformation);

        if (modularAttack.shakeCamera)
            CameraController.PlayAttackShake();

        yield return modularAttack.Execute(context);

        // Self-destructing attacks kill the unit with no knockback direction and return before the
        // attack is marked complete.
        if (modularAttack.selfDestructAfterAttack)
        {
            Die(Vector2.zero);
            OnSelfDestruct?.Invoke();
            yield break;
        }

        // Clearing attackInProgress here lets BeginAttack accept the next attack once the cooldown
        // has also run out.
        targetController?.NotifyAttackCompleted();
        attackInProgress = false;
    }

    public Vector3 GetLastDesiredDirection()
    {
        return lastDesired;
    }

    public int GetProjectileCount()
    {
        return attackController?.GetProjectileCount() ?? 1;
    }

    public void SetProjectileCount(int count)
    {
        attackController?.SetProjectileCount(count);
    }

    public void ApplyAttackRangeModifier(float amount, bool percentage)
    {
        // E.g. 3 with amount 0.2 becomes 3.6 as a percentage or 3.2 as a flat bonus; the range
        // never drops below 0.01.
        maxAttackDistance = percentage ? maxAttackDistance * (1f + amount) : maxAttackDistance + amount;
        maxAttackDistance = Mathf.Max(0.01f, maxAttackDistance);
        attackController?.ApplyRangeModifier(amount, percentage);
    }

    public void CollectAttackTargets(float range, List<Damagable> unitsInRange)
    {
        GetUnitsInRange(range, unitsInRange);
        if (directionalAttackCone == null)
            return;

        // Walks backwards so RemoveAt does not skip the element that shifts into the removed slot;
        // targets without a transform or outside the cone are dropped.
        for (int i = unitsInRange.Count - 1; i >= 0; i--)
        {
            if (!unitsInRange[i].TryGetTransform(out Transform target) || !directionalAttackCone.Contains(target.position))
                unitsInRange.RemoveAt(i);
        }
    }

    /// <summary>
    /// Without a cone, every non-null target passes.
    /// </summary>
    public bool CanAttackTarget(Transform target)
    {
        return target != null &&
            (directionalAttackCone == null || directionalAttackCone.Contains(target.position));
    }

    public bool HasDamageType(DamageType damageType)
    {
        return mainDamageType == damageType || (hasSecondaryDamageType && secondaryDamageType == damageType);
    }

    /// <summary>
    /// A null attack carries no damage type.
    /// </summary>
    public static bool AttackHasDamageType(AttackInformation attackInformation, DamageType damageType)
    {
        return attackInformation != null &&
            (attackInformation.MainDamageType == damageType || attackInformation.SecondaryDamageType == damageType);
    }


    /// <summary>
    /// Returns true only when this hit kills the unit; heals, shield blocks and non-lethal hits
    /// return false. The steps run in a fixed order: healing, shield, research scaling, status
    /// effects, armor, recording, then death or knockback.
    /// </summary>
    public virtual bool TakeDamage(int amount, Vector2 hitDirection, AttackType attackType = AttackType.Normal, float knockbackStrength = 0.2f, AttackInformation attackInformation = null)
    {
        if (GameManager.Instance.isGameOver)
        {
            return false;
        }

        if (dead)
        {
            return false;
        }

        // Heals lower the damage counter but never below zero; e.g. currentHits 30 and a 50 heal
        // remove 30, though the number shown is still 50.
        if (AttackHasDamageType(attackInformation, DamageType.Healing))
        {
            int healed = Mathf.Min(currentHits, Mathf.Max(0, amount));
            currentHits -= healed;
            UpdateHealthBar();
            TryGrantHealerShield(attackInformation);
            if (healed > 0)
                DamageNumberSpawner.Instance?.SpawnDamageNumber(
                    (Vector2)GetTransform().position, amount, GetTransform(), DamageNumberHitType.Healing, false);
            return false;
        }

        // A shield blocks any hit with positive damage or attack data and spends one charge
        // whatever its size; hits with neither pass through.
        if (shield > 0 && (amount > 0 || attackInformation != null))
        {
            shield--;
            return false;
        }

        ResearchData researchData = GameManager.Instance != null ? GameManager.Instance.research : null;
        amount = AuraResearchApplicator.ResolveIncomingDamage(
            amount, IsAffectedByAuraType(AuraType.Heal), this is Defender, researchData);

        // Falls back to the opposite of the unit's heading, then to the right, when no hit
        // direction is given.
        Vector2 knockbackDirection = hitDirection.sqrMagnitude > 0.0001f
            ? hitDirection.normalized
            : lastDesired.sqrMagnitude > 0.0001f ? -(Vector2)lastDesired.normalized : Vector2.right;

        // Fire and poison read the damage before armor, so armor does not shrink the burn.
        TrySetOnFire(amount, attackInformation);
        TrySetPoison(attackInformation);
        if (!AttackHasDamageType(attackInformation, DamageType.Piercing))
            amount -= armor;
        amount = Mathf.Max(amount, 0);
        // Only damage up to the remaining health is recorded; e.g. maxHits 500, currentHits 450
        // and an 80 hit record 50, though currentHits rises to 530.
        int recordedDamage = Mathf.Min(amount, maxHits - currentHits);
        if (this is Enemy)
            GameManager.Instance.RecordDamage(attackInformation, recordedDamage);

        currentHits += amount;
        UpdateHealthBar();
        // Handle death :(
        var deathh = currentHits >= maxHits;

        // Spawn blood on hit :)
        BloodImpactSpawner.Instance?.Spawn(GetTransform().position, knockbackDirection);
        BloodDecalSpawner.Instance?.Spawn(GetTransform().position);

        // Hit type from lowest to highest priority: the default by faction, then Magical, then
        // Strength.
        DamageNumberHitType hitType = this is FactionUnit factionUnit && factionUnit.Faction == UnitFaction.Enemy
            ? DamageNumberHitType.Normal
            : DamageNumberHitType.Damage;
        if (attackInformation?.MainDamageType == DamageType.Magical || attackInformation?.SecondaryDamageType == DamageType.Magical)
            hitType = DamageNumberHitType.Magical;
        if (attackInformation != null && attackInformation.WasStrengthBuffed)
            hitType = DamageNumberHitType.Strength;

        bool isCritical = attackInformation?.IsCritical == true;
        DamageNumberSpawner.Instance?.SpawnDamageNumber(GetTransform().position, amount, GetTransform(), hitType, isCritical);

        // A killing hit skips knockback; Die launches the death sequence in the knockback
        // direction instead.
        if (deathh)
        {
            KillingAttackInformation = attackInformation;
            StartDamageFlash();
            Die(knockbackDirection);
            return true;
        }

        // E.g. strength 0.2 on weight 2 gives a knockback of 0.1.
        float scaledKnockbackStrength = knockbackStrength / Mathf.Max(weight, 0.01f);
        Vector2 knockbackVelocity = knockbackDirection * scaledKnockbackStrength;
        ApplyKnockback(knockbackVelocity, scaledKnockbackStrength);
        StartDamageFlash();
        return false;
    }

    /// <summary>
    /// Skips shield, armor, research scaling, status effects, knockback, flash and damage numbers,
    /// and adds damage only up to the remaining health; e.g. maxHits 500, currentHits 480 and 50
    /// damage add 20 and kill. Returns true only on a kill.
    /// </summary>
    internal bool ApplyScriptedDamage(int amount, Vector2 hitDirection, AttackInformation attackInformation)
    {
        if (GameManager.Instance == null || GameManager.Instance.isGameOver || dead || amount <= 0)
            return false;

        int recordedDamage = Mathf.Min(amount, maxHits - currentHits);
        if (recordedDamage <= 0)
            return false;

        if (this is Enemy)
            GameManager.Instance.RecordDamage(attackInformation, recordedDamage);
        currentHits += recordedDamage;
        UpdateHealthBar();
        if (currentHits < maxHits)
            return false;

        Vector2 direction = hitDirection.sqrMagnitude > 0.0001f
            ? hitDirection.normalized
            : Vector2.right;
        KillingAttackInformation = attackInformation;
        Die(direction);
        return true;
    }

    /// <summary>
    /// Normalises the direction and scales it by strength, so only the direction of hitDirection
    /// matters.
    /// </summary>
    public void ApplyKnockback(Vector2 hitDirection, float strength, bool arch = true)
    {
        Vector2 velocity = hitDirection.sqrMagnitude > 0.0001f
            ? hitDirection.normalized * strength
            : Vector2.zero;

        // A weaker knockback than the one running is ignored; an equal or stronger one restarts
        // from the current position.
        if (velocity.magnitude < activeKnockback.magnitude)
            return;

        if (velocity.sqrMagnitude <= 0.001f)
            return;

        if (knockbackCoroutine != null)
        {
            StopCoroutine(knockbackCoroutine);
            knockbackCoroutine = null;
        }

        activeKnockback = velocity;
        IsBeingKnockbacked = true;
        // Duration is half the strength, capped at 0.3 s; e.g. strength 0.1 moves the unit 0.1
        // units over 0.05 s.
        knockbackCoroutine = StartCoroutine(ApplyVisualKnockback(activeKnockback.normalized,
            Mathf.Min(0.5f * activeKnockback.magnitude, 0.3f), activeKnockback.magnitude, arch));
    }

    /// <summary>
    /// IsBeingKnockbacked is cleared on every exit path; otherwise SetPosition would keep rejecting
    /// other movement.
    /// </summary>
    protected IEnumerator ApplyVisualKnockback(Vector2 hitDirection, float duration, float strength, bool arch = true)
    {
        if (IsMounted) // A mounted unit moves with its mount, so end the coroutine
        {
            activeKnockback = Vector2.zero;
            knockbackCoroutine = null;
            IsBeingKnockbacked = false;
            yield break;
        }

        float elapsed = 0f;
        Vector3 initialPosition = GetTransform().position;
        Vector3 knockbackDirection = hitDirection.normalized;

        // Time comes from GetMovementDeltaTime, so a long frame advances the knockback by at most
        // the cap.
        while (elapsed < duration)
        {
            IsBeingKnockbacked = true;
            elapsed += GetMovementDeltaTime();
            float t = elapsed / duration;

            float forwardOffset;
            if (t < 0.5f)
            {
                // First half: fast movement reaching 75% distance by midpoint
                float normalizedTime = t / 0.5f;
                forwardOffset = Mathf.Lerp(0f, 0.75f, normalizedTime);
            }
            else
            {
                // Second half: slower movement to reach 100% distance
                float normalizedTime = (t - 0.5f) / 0.5f;
                forwardOffset = Mathf.Lerp(0.75f, 1f, normalizedTime);
            }

            // Subtle archining to give a jump arch feel
            Vector3 archOffset = Vector3.zero;

            if (arch)
            {
                // The arch peaks at mid-flight at half the strength and scales with the horizontal
                // share of the direction, so a purely vertical knock has no arch.
                archOffset = Vector2.up * Mathf.Sin(t * Mathf.PI) * strength * 0.5f;
                archOffset *= Mathf.Abs(knockbackDirection.x);
            }

            Vector3 currentPosition = initialPosition + knockbackDirection * strength * forwardOffset + archOffset;

            if (currentPosition.magnitude > maxKnockbackDistanceFromZero) // If the knockback exceeds a maximum stop it from going any further
            {
                activeKnockback = Vector2.zero;
                knockbackCoroutine = null;
                IsBeingKnockbacked = false;
                yield break;
            }

            // fromKnockback lets this call past the SetPosition guard that blocks other moves
            // during knockback.
            SetPosition(currentPosition, true);

            yield return null;
        }

        activeKnockback = Vector2.zero;
        knockbackCoroutine = null;
        IsBeingKnockbacked = false;
    }

    /// <summary>
    /// Restarting the flash makes each new hit begin again at full size and full overlay.
    /// </summary>
    private void StartDamageFlash()
    {
        if (damageFlashCoroutine != null)
            StopCoroutine(damageFlashCoroutine);
        damageFlashCoroutine = StartCoroutine(FlashOnHit());
    }

    /// <summary>
    /// Pops the unit to 1.4 scale with a 0.4 overlay, holds it for 0.05 s, then eases both back
    /// over 0.2 s.
    /// </summary>
    protected IEnumerator FlashOnHit()
    {
        // Start size up
        damagedSize = 1.4f;
        copyMaterial.SetFloat("_DamageOverlayStrength", 0.4f);

        // Hold a little, then shrink back
        yield return new WaitForSeconds(0.05f);

        // Smooth shrink back to original size
        float elapsed = 0f;
        float duration = 0.2f; // Duration of shrink back
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration; // Normalized time [0, 1]
            damagedSize = Mathf.Lerp(1.4f, 1f, t);
            copyMaterial.SetFloat("_DamageOverlayStrength", Mathf.Lerp(0.4f, 0f, t));
            yield return null;
        }

        // Ensure final size is exact
        damagedSize = 1f;
        copyMaterial.SetFloat("_DamageOverlayStrength", 0f);
        damageFlashCoroutine = null;
    }

    /// <summary>
    /// Ticks every 0.5 s, so a 2 s burn deals four ticks.
    /// </summary>
    private IEnumerator FireDamageTick(float duration)
    {
        float elapsed = 0f;
        while (IsAlive() && elapsed < duration)
        {
            yield return new WaitForSeconds(0.5f);
            if (!IsAlive())
                yield break;
            elapsed += 0.5f;
            // The tick's attack data copies the source but is marked as not a fire attack, so the
            // tick's own TakeDamage cannot reignite the burn.
            AttackInformation burnInfo = activeFireAttackInformation == null ? null : new AttackInformation(
                activeFireAttackInformation.SourceObject,
                activeFireAttackInformation.WasStrengthBuffed,
                maxFireDamage,
                false,
                0,
                false,
                activeFireAttackInformation.MainDamageType,
                activeFireAttackInformation.SecondaryDamageType,
                false,
                activeFireAttackInformation.DamageDealer,
                activeFireAttackInformation.SourceEntityId);
            // Each tick goes through TakeDamage, so shields, armor and research scaling apply to
            // it too.
            TakeDamage(maxFireDamage, Vector2.zero, AttackType.Normal, 0.2f, burnInfo);
        }
        maxFireDamage = 0;
        activeFireAttackInformation = null;
        fireTickCoroutine = null;
        copyMaterial.SetInt("_OnFire", 0);
    }

    /// <summary>
    /// Only fire attacks on living units that are not immune ignite; each ignition restarts the
    /// burn timer.
    /// </summary>
    public bool TrySetOnFire(int fireDamage, AttackInformation attackInformation)
    {
        if (!IsAlive() || immuneToFire || attackInformation?.IsFireAttack != true)
            return false;

        // True when no burn was running, so the shader flag is set only when a burn begins.
        bool wasOnFire = fireTickCoroutine == null;
        ResearchData researchData = GameManager.Instance.research;
        int resolvedDamage = FireResearchApplicator.ResolveDamage(
            fireDamage, 0.1f, researchData, this is Enemy && IsDefenderAttack(attackInformation));
        // Per-tick damage only rises during a burn: a weaker hit refreshes the duration but keeps
        // the stronger damage and its source.
        if (resolvedDamage >= maxFireDamage)
        {
            maxFireDamage = resolvedDamage;
            activeFireAttackInformation = attackInformation;
        }
        float burnDuration = FireResearchApplicator.ResolveDuration(
            2f, researchData, this is Enemy && IsDefenderAttack(attackInformation));

        if (fireTickCoroutine != null)
            StopCoroutine(fireTickCoroutine);
        fireTickCoroutine = StartCoroutine(FireDamageTick(burnDuration));
        if (wasOnFire)
            copyMaterial.SetInt("_OnFire", 1);
        return true;
    }

    protected bool IsOnFire => fireTickCoroutine != null;

    protected int ActiveFireDamage => maxFireDamage;

    protected AttackInformation ActiveFireAttackInformation => activeFireAttackInformation;

    /// <summary>
    /// Tick damage is recomputed each tick from maxHits and the settings saved by TrySetPoison.
    /// </summary>
    private IEnumerator PoisonDamageTick(float duration)
    {
        float elapsed = 0f;
        while (IsAlive() && elapsed < duration)
        {
            yield return new WaitForSeconds(0.5f);
            if (!IsAlive())
                yield break;
            elapsed += 0.5f;
            int poisonDamage = CalculatePoisonDamage(
                maxHits, activePoisonMaxHealthDamagePerTick, activePoisonDamageCapPerTick);
            AttackInformation poisonInfo = activePoisonAttackInformation == null ? null : new AttackInformation(
                activePoisonAttackInformation.SourceObject,
                activePoisonAttackInformation.WasStrengthBuffed,
                poisonDamage,
                false,
                0,
                false,
                DamageType.Poison,
                null,
                false,
                activePoisonAttackInformation.DamageDealer,
                activePoisonAttackInformation.SourceEntityId);
            // Guards against the tick re-entering TrySetPoison, because its attack data carries
            // the Poison type.
            applyingPoisonTick = true;
            TakeDamage(poisonDamage, Vector2.zero, AttackType.Normal, 0.2f, poisonInfo);
            applyingPoisonTick = false;
        }
        activePoisonAttackInformation = null;
        poisonTickCoroutine = null;
    }

    /// <summary>
    /// Each new poison hit replaces the source and settings and restarts a fixed 2 s run of four
    /// 0.5 s ticks.
    /// </summary>
    public bool TrySetPoison(AttackInformation attackInformation,
        float maxHealthDamagePerTick = 0.01f,
        int damageCapPerTick = int.MaxValue)
    {
        if (!IsAlive() || applyingPoisonTick || !AttackHasDamageType(attackInformation, DamageType.Poison))
            return false;

        activePoisonAttackInformation = attackInformation;
        activePoisonMaxHealthDamagePerTick = Mathf.Max(0f, maxHealthDamagePerTick);
        // The fraction is at least 0 and the cap at least 1.
        activePoisonDamageCapPerTick = Mathf.Max(1, damageCapPerTick);
        if (poisonTickCoroutine != null)
            StopCoroutine(poisonTickCoroutine);
        poisonTickCoroutine = StartCoroutine(PoisonDamageTick(2f));
        return true;
    }

    /// <summary>
    /// E.g. maxHits 500 at 0.01 gives 5, a cap of 3 lowers that to 3, and maxHits 50 gives
    /// ceil(0.5) = 1; the result is never below 1.
    /// </summary>
    internal static int CalculatePoisonDamage(int maximumHealth, float maxHealthDamagePerTick, int damageCapPerTick)
    {
        int percentageDamage = Mathf.CeilToInt(
            Mathf.Max(0, maximumHealth) * Mathf.Max(0f, maxHealthDamagePerTick));
        return Mathf.Max(1, Mathf.Min(percentageDamage, Mathf.Max(1, damageCapPerTick)));
    }

    protected static bool IsDefenderAttack(AttackInformation attackInformation)
    {
        return TryGetSourceDefender(attackInformation, out _);
    }

    /// <summary>
    /// A heal from a Healer defender adds one shield charge when the HealerShield research is set.
    /// </summary>
    private void TryGrantHealerShield(AttackInformation attackInformation)
    {
        if (!TryGetSourceDefender(attackInformation, out Defender defender) ||
            defender.defenderType != DefenderType.Healer ||
            GameManager.Instance == null ||
            GameManager.Instance.research == null ||
            !GameManager.Instance.research.GetBool(Research.HealerShield))
            return;

        // Stops the count from overflowing at int.MaxValue.
        if (shield < int.MaxValue)
            shield++;
    }

    /// <summary>
    /// The source may be stored as a GameObject or as a component; both are searched for a
    /// Defender.
    /// </summary>
    private static bool TryGetSourceDefender(AttackInformation attackInformation, out Defender defender)
    {
        defender = null;
        if (attackInformation == null || attackInformation.SourceObject == null)
            return false;
        if (attackInformation?.SourceObject is GameObject gameObject)
            return gameObject.TryGetComponent(out defender);
        return attackInformation?.SourceObject is Component sourceComponent &&
            sourceComponent.TryGetComponent(out defender);
    }



    /// <summary>
    /// Cleanup runs on every call, but the kill event, kill spawns and death sequence run only once
    /// because of the dead flag.
    /// </summary>
    public virtual void Die(Vector2 hitDirection)
    {
        if (fireTickCoroutine != null)
        {
            StopCoroutine(fireTickCoroutine);
            fireTickCoroutine = null;
        }
        activeFireAttackInformation = null;
        if (poisonTickCoroutine != null)
        {
            StopCoroutine(poisonTickCoroutine);
            poisonTickCoroutine = null;
        }
        activePoisonAttackInformation = null;

        if (knockbackCoroutine != null)
        {
            StopCoroutine(knockbackCoroutine);
            knockbackCoroutine = null;
            activeKnockback = Vector2.zero;
            IsBeingKnockbacked = false;
        }

        // Handle dismounting
        if (IsMounted)
        {
            // A dying rider leaves its host and a dying host drops its rider, so neither stays
            // linked to a dead unit.
            Dismount();
        }
        if (rider != null)
        {
            rider.Dismount();
        }

        // Forcing currentHits to maxHits makes the base IsAlive false even when Die is called
        // directly.
        currentHits = maxHits;
        UpdateHealthBar();

        if (dead)
            return;

        // OnKilled fires before dead is set.
        OnKilled?.Invoke();

        dead = true;
        SpawnUnitsOnKill();
        StartCoroutine(DeathSequence(hitDirection.normalized));
    }

    /// <summary>
    /// Rolls and instantiates every configured death reward.
    /// </summary>
    private void SpawnUnitsOnKill()
    {
        Vector3 origin = GetTransform().position;
        for (int i = 0; i < unitsToSpawnOnKill.Count; i++)
        {
            UnitDeathSpawnEntry spawnEntry = unitsToSpawnOnKill[i];
            if (spawnEntry == null || spawnEntry.prefab == null)
                continue;

            // E.g. 25 percent gives 0.25; values of 100 or more always spawn, and 0 or less never
            // do.
            float normalizedChancePercent = Mathf.Clamp(spawnEntry.chancePercent, 0f, 100f) / 100f;
            bool spawnForced = normalizedChancePercent >= 1f;
            bool spawnPassedRandomRoll = normalizedChancePercent > 0f &&
                Random.value < normalizedChancePercent;
            if (!spawnForced && !spawnPassedRandomRoll)
                continue;

            // Spawns land at a random point within spawnOnKillRadius of where the unit died.
            Vector3 spawnPosition = origin + (Vector3)(Random.insideUnitCircle * spawnOnKillRadius);
            Unit spawnedUnit = Instantiate(spawnEntry.prefab, spawnPosition, Quaternion.identity);
            if (spawnedUnit is Enemy spawnedEnemy)
                spawnedEnemy.InitializeDescription(spawnEntry.enemyDescription);
        }
    }

    // Pretty wicked Death Sequence
    IEnumerator DeathSequence(Vector2 hitDir)
    {
        hitDir = hitDir.normalized;

        float flightTime = 0.55f;
        // Horizontal speed is this distance over the flight time; e.g. 3 units in 0.55 s is about
        // 5.45 units per second.
        float horizontalDistance = Random.Range(2f, 4f);

        // Decide spin direction once:
        // If hit from the right, fall clockwise.
        // If hit from the left, fall counterclockwise.
        float lockedZ = hitDir.x >= 0f ? -deathRotationZ : deathRotationZ;

        Quaternion lockedRotation = Quaternion.Euler(0f, 0f, lockedZ);

        // A short pause before the fall.
        yield return new WaitForSeconds(0.06f);

        // The launch adds deathUpVelocity upward, which deathGravity then reduces every frame.
        Vector3 velocity =
            (Vector3)(hitDir * (horizontalDistance / flightTime)) +
            Vector3.up * deathUpVelocity;

        spriteTf.localRotation = lockedRotation;

        Color startColor = spriteRenderer.color;
        float t = 0f;

        while (t < flightTime)
        {
            t += Time.deltaTime;

            velocity.y -= deathGravity * Time.deltaTime;
            // Only the sprite child moves, so the root transform and its spatial registration stay
            // where the unit died.
            spriteTf.localPosition += velocity * Time.deltaTime;

            spriteTf.localRotation = lockedRotation;

            float normalized = t / flightTime;
            // Alpha drops linearly to 0.15 by the end of the flight.
            spriteRenderer.color = new Color(
                startColor.r,
                startColor.g,
                startColor.b,
                1f - normalized * 0.85f
            );

            yield return null;
        }

        spriteTf.localRotation = lockedRotation;

        // The whole object is destroyed when the flight ends.
        Destroy(gameObject);
    }


    /// <summary>
    /// Refuses a null host, a host that cannot be mounted, or a unit already riding; returns true
    /// on success.
    /// </summary>
    public bool Mount(Unit host)
    {
        if (host == null)
        {
            return false;
        }
        if (!host.CanBeMounted)
        {
            return false;
        }
        if (IsMounted)
        {
            return false;
        }

        // Both sides of the link are set together, and the spatial world is invalidated after each
        // mount or dismount.
        mountedOn = host;
        host.rider = this;
        UnitSpatialWorld.Invalidate();

        originalSortingOrder = spriteRenderer.sortingOrder;
        spriteRenderer.sortingOrder = host.spriteRenderer.sortingOrder + 1;

        // World scale is read before parenting so it can be restored under the socket.
        Vector3 originalWorldScale = transform.lossyScale;

        transform.SetParent(host.rideSocket, worldPositionStays: true);

        Vector3 parentWorldScale = host.rideSocket.lossyScale;

        // Dividing by the socket's world scale keeps the rider's world size; e.g. a world scale of
        // 1 on a socket scaled 2 gives a local scale of 0.5.
        transform.localScale = new Vector3(
            originalWorldScale.x / parentWorldScale.x,
            originalWorldScale.y / parentWorldScale.y,
            originalWorldScale.z / parentWorldScale.z
        );

        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;

        ShearedSpriteShadow shadow = GetComponentInChildren<ShearedSpriteShadow>();
        if (shadow != null)
        {
            // Shadow height is the socket's local height times the host's vertical scale, times
            // 0.75.
            shadow.SetHeightAboveGround(host.rideSocket.localPosition.y * host.transform.localScale.y * 0.75f);
        }

        // A new rider starts with no cooldown and no running attack, so it can attack at once.
        attackInProgress = false;
        attackTimer = 0f;

        return true;
    }

    public void Dismount()
    {
        if (!IsMounted)
        {
            return;
        }

        // Shadow fix
        ShearedSpriteShadow shadow = GetComponentInChildren<ShearedSpriteShadow>();
        if (shadow != null)
        {
            shadow.SetHeightAboveGround(0f);
        }

        // Animation fix
        // Swap animator controller back to normal
        if (afterDismountAnimationController != null && animator != null)
        {
            animator.runtimeAnimatorController = afterDismountAnimationController;
        }

        // Cache world scale before unparenting
        Vector3 worldScale = transform.lossyScale;

        // Unparent
        transform.SetParent(null, worldPositionStays: true);

        // Restore world scale exactly
        transform.localScale = worldScale;

        // Restores the sorting order saved by Mount.
        spriteRenderer.sortingOrder = originalSortingOrder;

        // Clears both sides of the link, mirroring Mount.
        mountedOn.rider = null;
        mountedOn = null;
        UnitSpatialWorld.Invalidate();
    }

    /// <summary>
    /// A host moves where its rider wants to go. A unit in the middle of an attack or a blocking
    /// attack effect stands still. Otherwise the target controller may reshape the subclass
    /// direction.
    /// </summary>
    protected virtual Vector3 GetDesiredDirection()
    {
        if (HasRider)
            return rider.GetDesiredDirection();

        if (attackInProgress)
            return Vector3.zero;
        if (attackController != null && attackController.HasActiveBlockingEffect())
            return Vector3.zero;

        Vector3 baseDirection = ComputeDesiredDirection();
        return targetController != null ? targetController.GetDesiredDirection(baseDirection) : baseDirection;
    }

    public void CalculateSeparation()
    {
        UnitSpatialWorld.UpdateSeparation();
    }

    /// <summary>
    /// Riders use their host's separation; flying units, and riders on a flying host, get none.
    /// </summary>
    protected Vector2 GetCachedSeparation()
    {
        if (IsMounted)
        {
            return mountedOn.flying ? Vector2.zero : (Vector2)mountedOn.cachedSeparation;
        }
        return flying ? Vector2.zero : (Vector2)cachedSeparation;
    }

    /// <summary>
    /// Called by the separation manager; stores the value, marks it fresh and stamps the time.
    /// </summary>
    public void SetCachedSeparationFromManager(Vector3 separation)
    {
        cachedSeparation = separation;
        separationCalculated = true;
        separationCalculationTime = Time.time;
    }

    /// <summary>
    /// E.g. with a 0.1 s cooldown and a priority 0 flip at 1.0 s, another priority 0 request at
    /// 1.05 s is ignored, while a priority 1 request is applied at once.
    /// </summary>
    protected void TrySetSpriteFlip(bool flipX, int priority = 0)
    {
        if (spriteRenderer == null)
            return;

        if (spriteRenderer.flipX == flipX)
            return;

        // Higher priority sources, such as a boss turning while activating an ability, may update the
        // shared flip immediately instead of waiting for the cooldown reserved for ordinary movement.
        if (priority <= spriteFlipPriority &&
            spriteFlipCooldown > 0f && Time.time < nextSpriteFlipTime)
            return;

        ApplySpriteFlip(flipX, priority);
    }

    /// <summary>
    /// Bypasses the cooldown and the priority check entirely.
    /// </summary>
    internal void SetSpriteFlipFromBehaviour(bool flipX, int priority)
    {
        if (spriteRenderer == null || spriteRenderer.flipX == flipX)
            return;

        ApplySpriteFlip(flipX, priority);
    }

    /// <summary>
    /// Records the priority, forwards the facing to the attack controller and flipped parts, then
    /// starts the cooldown.
    /// </summary>
    private void ApplySpriteFlip(bool flipX, int priority)
    {
        spriteRenderer.flipX = flipX;
        spriteFlipPriority = priority;
        attackController?.ApplyFacing(flipX);

        // Child objects like eyes or hats are not siblings of the renderer, so they
        // cannot inherit SpriteRenderer.flipX and are flipped individually.
        FlippablePart[] flippableParts = GetComponentsInChildren<FlippablePart>();
        for (int i = 0; i < flippableParts.Length; i++)
            flippableParts[i].Flip(flipX);

        nextSpriteFlipTime = Time.time + spriteFlipCooldown;
    }

    /// <summary>
    /// Subclasses that return true override QueueBatchedMovement; the base version moves the unit
    /// immediately.
    /// </summary>
    protected virtual bool UsesBatchedMovement => false;

    protected virtual void QueueBatchedMovement(Vector3 desired)
    {
        UpdateUnitMove(desired);
    }

    /// <summary>
    /// Exposes the protected radius to the separation manager.
    /// </summary>
    public float GetSeparationRadiusForManager()
    {
        return GetSeparationRadius();
    }

    /// <summary>
    /// Returns the live list, so callers see later additions and removals.
    /// </summary>
    public IReadOnlyList<Aura> GetAffectingAuras()
    {
        return affectingAuras;
    }

    /// <summary>
    /// Null entries are skipped; the search returns at the first match.
    /// </summary>
    public bool IsAffectedByAuraType(AuraType auraType)
    {
        for (int i = 0; i < affectingAuras.Count; i++)
        {
            Aura aura = affectingAuras[i];
            if (aura != null && aura.AuraType == auraType)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Excluded types are refused. Re-adding cancels a pending delayed removal, so an aura that is
    /// left and re-entered stays without a gap; duplicates are never added.
    /// </summary>
    public bool AddAffectingAura(Aura aura)
    {
        if (aura == null || excludedAuraTypes.Contains(aura.AuraType))
        {
            return false;
        }

        CancelPendingAuraRemoval(aura);

        if (affectingAuras.Contains(aura))
        {
            return true;
        }

        affectingAuras.Add(aura);
        return true;
    }

    /// <summary>
    /// With a positive RemoveCooldown the aura stays active until the cooldown ends, and true is
    /// returned at once; otherwise the aura is removed now. An aura not in the list only has its
    /// pending removal cancelled.
    /// </summary>
    public bool RemoveAffectingAura(Aura aura)
    {
        if (aura == null)
        {
            return false;
        }
        if (!affectingAuras.Contains(aura))
        {
            CancelPendingAuraRemoval(aura);
            return false;
        }

        if (aura.RemoveCooldown > 0f)
        {
            CancelPendingAuraRemoval(aura);
            pendingAuraRemovals[aura] = StartCoroutine(RemoveAffectingAuraAfterCooldown(aura, aura.RemoveCooldown));
            return true;
        }

        CancelPendingAuraRemoval(aura);
        return affectingAuras.Remove(aura);
    }

    /// <summary>
    /// Drops both the pending entry and the aura once the wait ends.
    /// </summary>
    private IEnumerator RemoveAffectingAuraAfterCooldown(Aura aura, float cooldown)
    {
        yield return new WaitForSeconds(cooldown);
        pendingAuraRemovals.Remove(aura);
        affectingAuras.Remove(aura);
    }

    /// <summary>
    /// Stops the coroutine and drops the entry; null or unknown auras are ignored.
    /// </summary>
    private void CancelPendingAuraRemoval(Aura aura)
    {
        if (aura == null)
        {
            return;
        }

        if (!pendingAuraRemovals.TryGetValue(aura, out Coroutine pendingRemoval))
        {
            return;
        }

        if (pendingRemoval != null)
        {
            StopCoroutine(pendingRemoval);
        }

        pendingAuraRemovals.Remove(aura);
    }

    public Unit GetRider()
    {
        return rider;
    }

    public Unit GetMount()
    {
        return mountedOn;
    }

    public Transform GetTransform()
    {
        return cachedTransform;
    }

    /// <summary>
    /// While a free unit is in knockback, only knockback may move it; mounted units are always
    /// moved.
    /// </summary>
    public void SetPosition(Vector3 position, bool fromKnockback = false)
    {
        if (!IsMounted && IsBeingKnockbacked && !fromKnockback)
            return;

        cachedTransform.position = position;
        // Reports the new position of the unit, and of its rider, which moves with it under the
        // ride socket.
        UnitSpatialWorld.PositionChanged(this, position);
        if (rider != null)
            UnitSpatialWorld.PositionChanged(rider, rider.GetTransform().position);
    }

    public virtual UnitTargetType GetUnitTargetType()
    {
        return UnitTargetType.None;
    }

    /// <summary>
    /// Base rule: alive while damage taken stays below maxHits.
    /// </summary>
    public virtual bool IsAlive()
    {
        return currentHits < maxHits;
    }

    public virtual bool CanBeTargeted => true;
    public virtual bool IgnoresFlyingTargetRestriction => false;

    protected bool AllowsAutomaticFacing()
    {
        return targetController == null || targetController.AllowsAutomaticFacing();
    }

    protected bool AllowsEnemyTargeting()
    {
        return targetController == null || targetController.AllowsEnemyTargeting();
    }

    /// <summary>
    /// Each Begin needs a matching End before normal movement resumes.
    /// </summary>
    public void BeginExternalMovementControl()
    {
        externalMovementControlCount++;
    }

    public void EndExternalMovementControl()
    {
        // Extra End calls never push the count below zero.
        externalMovementControlCount = Mathf.Max(0, externalMovementControlCount - 1);
    }

    /// <summary>
    /// Empty by default; subclasses override it.
    /// </summary>
    public virtual void ResetTarget()
    {
    }
}
