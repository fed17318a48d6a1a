/*
 * Runs the Cursed King encounter as a loop of hand phases, summons and cooldowns in place of the
 * king's normal steering and attacks. CanControl lazily calls TryInitialize, which takes external
 * movement control, hides the king's renderers, suppresses automatic spawning and starts
 * RunEncounter. Each RunHandPhase spawns a hand prefab plus a separate target object, slides it
 * down from above the camera, damages defenders on impact and then stays targetable until its
 * damage threshold is met or handAttackDuration runs out. TryHandleHandDamage accumulates hits on
 * the landed hand, and ApplyCompletedHandDamage passes only the absorbed amount to the king.
 * SetHandTargetPosition keeps the hand, its target and the king at one point, and OnDisable or the
 * end of the encounter undoes the setup.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Visual hand attack for the Cursed King.
///
/// The boss owns its normal attacks and cooldown. Every time a hand lands, it can absorb
/// up to a share of the king's maximum health in real hand damage. Only the damage
/// actually absorbed by that hand is then transferred to the controlled boss.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Enemy))]
public sealed class CursedKingBossBehaviour : UnitBehaviour
{
    [Min(0f)]
    [SerializeField] private float impactPrefabLifetime = 2f;

    [Header("Hand Prefabs")]
    [SerializeField] private GameObject firstHandPrefab;
    [SerializeField] private GameObject secondHandPrefab;
    [SerializeField] private GameObject impactProjectilePrefab;

    [Header("Placement")]
    [Min(0f)]
    [SerializeField] private float placementRadius = 3f;
    [Min(0f)]
    [SerializeField] private float offscreenPadding = 0.5f;

    [Header("Movement")]
    [Min(0.01f)]
    [SerializeField] private float descendDuration = 0.6f;
    [Min(0.01f)]
    [SerializeField] private float riseDuration = 0.6f;
    [Min(0f)]
    [SerializeField] private float cooldownDuration = 5f;

    [Header("Impact")]
    [Min(0f)]
    [SerializeField] private float impactRadius = 1.5f;
    [Min(0f)]
    [SerializeField] private float damageMultiplier = 1f;
    [Min(0f)]
    [SerializeField] private float knockbackMultiplier = 2f;
    [Min(1f)]
    [SerializeField] private float impactScalePercent = 20f;
    [Min(0f)]
    [SerializeField] private float impactScaleRecoveryDuration = 0.12f;

    [Header("Shake")]
    [Min(0f)]
    [SerializeField] private float impactShakeDuration = 0.5f;
    [Min(0f)]
    [SerializeField] private float impactShakeMagnitude = 0.5f;

    [Header("Phase")]
    [Tooltip("Minimum damage each landed hand must absorb, as a percentage of the king's maximum health.")]
    [Range(0.01f, 1f)]
    [SerializeField] private float kingHealthPerHand = 0.05f;
    [Tooltip("Maximum time a landed hand remains targetable before retreating.")]
    [Min(0.01f)]
    [SerializeField] private float handAttackDuration = 10f;
    [Min(0f)]
    [SerializeField] private float summonCreditBudget = 25f;

    [Header("Audio")]
    [SerializeField] private AudioResource handSpawnSound;
    [SerializeField] private AudioResource handImpactSound;

    [Header("Debug")]
    [SerializeField] private bool debug;

    /// <summary>
    /// Reused result buffer for the impact radius query, so each impact does not allocate a new
    /// list.
    /// </summary>
    private readonly List<Defender> impactTargets = new List<Defender>(32);
    /// <summary>
    /// Per-hand material copies made by PrepareHandMaterials; they are destroyed in
    /// DestroyCurrentHand.
    /// </summary>
    private readonly List<Material> handMaterials = new List<Material>(4);
    /// <summary>
    /// Parallel to handSpriteBaseColors: index i of both lists belongs to the same sprite, which
    /// SetHandFade relies on.
    /// </summary>
    private readonly List<SpriteRenderer> handSpriteRenderers = new List<SpriteRenderer>(4);
    private readonly List<Color> handSpriteBaseColors = new List<Color>(4);
    /// <summary>
    /// Every renderer under the king, captured in Awake, together with the enabled state each had
    /// at that moment.
    /// </summary>
    private Renderer[] ownerRenderers = System.Array.Empty<Renderer>();
    /// <summary>
    /// Parallel to ownerRenderers, so restoring visibility re-enables only renderers that were
    /// enabled at Awake.
    /// </summary>
    private bool[] ownerRendererInitialStates = System.Array.Empty<bool>();

    private Enemy owner;
    private BossState state = BossState.Inactive;
    private GameObject currentHand;
    private Transform currentHandTarget;
    private CursedKingHandTarget currentHandDamageTarget;
    private Vector3 handBaseScale;
    /// <summary>
    /// Offset from the hand's root to its renderer bounds center, measured once at spawn, so the
    /// visual center rather than the pivot lands on the target position.
    /// </summary>
    private Vector3 handRootToTargetOffset;
    /// <summary>
    /// Updated by every SetHandTargetPosition call, so it follows the hand's current target point
    /// during descent and retreat, not only the chosen impact point.
    /// </summary>
    private Vector3 currentImpactPosition;
    private Vector2 lastHandHitDirection = Vector2.right;
    private int completedHandPhases;
    /// <summary>
    /// Damage a landed hand must absorb this phase, from GetRequiredHandDamage; currentHandHits
    /// never exceeds it.
    /// </summary>
    private int currentHandRequiredDamage;
    private int currentHandHits;
    private bool handDamageRequirementMet;
    private bool initialized;
    private bool initializationFailed;
    /// <summary>
    /// Set only while ApplyCompletedHandDamage passes damage to the king, so TryHandleHandDamage
    /// returns false and does not count that damage against the hand.
    /// </summary>
    private bool applyingKingDamage;
    private bool warnedAboutMissingHands;
    private bool loggedControlAttempt;
    /// <summary>
    /// Tracks whether BeginExternalMovementControl was called, so EndExternalMovementControl is
    /// called at most once for each begin.
    /// </summary>
    private bool ownsExternalMovementControl;
    private Coroutine cycleRoutine;
    private Coroutine impactScaleRoutine;
    private Coroutine damageFlashRoutine;
    private AttackInformation lastHandAttackInformation;

    public override bool OverridesCurrentBehaviourDirection => true;
    public override bool AllowsAutomaticFacing => false;

    public bool IsControlling => initialized;
    /// <summary>
    /// True only while a hand has landed and still needs damage; it turns false as soon as the
    /// threshold is met or the phase times out.
    /// </summary>
    public bool IsTargetable => initialized
        && state == BossState.Landed
        && !handDamageRequirementMet
        && currentHand != null;
    public bool DebugEnabled => debug;
    public Transform TargetTransform => IsTargetable ? currentHandTarget : null;
    public Damagable TargetDamagable => IsTargetable ? currentHandDamageTarget : null;
    /// <summary>
    /// Unlike TargetTransform, this stays non-null during descent and retreat, whenever a hand
    /// object exists.
    /// </summary>
    public Transform CameraFocusTransform => currentHand != null ? currentHandTarget : null;

    private void Reset()
    {
        priority = 250;
    }

    private void Awake()
    {
        // Keeps a non-positive serialized priority from reaching gameplay; Reset only covers newly
        // added components.
        if (priority <= 0)
            priority = 250;

        owner = GetComponent<Enemy>();
        // Includes inactive children (true), so renderers that are currently inactive are still
        // hidden and restored.
        ownerRenderers = GetComponentsInChildren<Renderer>(true);
        ownerRendererInitialStates = new bool[ownerRenderers.Length];
        for (int i = 0; i < ownerRenderers.Length; i++)
            ownerRendererInitialStates[i] = ownerRenderers[i] != null && ownerRenderers[i].enabled;

        // The king is hidden from the start whenever a hand prefab is assigned, before any
        // initialization, so it never appears in its normal form first.
        if (firstHandPrefab != null || secondHandPrefab != null)
            SetOwnerRenderersVisible(false);

        LogDebug($"Awake. Owner={(owner != null ? owner.name : "missing")}, "
            + $"first hand={(firstHandPrefab != null ? firstHandPrefab.name : "none")}, "
            + $"second hand={(secondHandPrefab != null ? secondHandPrefab.name : "none")}, "
            + $"impact prefab={(impactProjectilePrefab != null ? impactProjectilePrefab.name : "none")}.");
    }

    public override bool CanControl(Unit candidate)
    {
        // Logs only on the first call, because this is polled repeatedly and would otherwise flood
        // the log.
        if (!loggedControlAttempt)
        {
            loggedControlAttempt = true;
            LogDebug($"CanControl first called. Candidate={(candidate != null ? candidate.name : "null")}, "
                + $"enabled={isActiveAndEnabled}, initialization failed={initializationFailed}.");
        }

        // A failed initialization (no hand prefabs) makes this return false until OnDisable or a
        // debug trigger clears initializationFailed.
        if (!base.CanControl(candidate)
            || !(candidate is Enemy enemy)
            || initializationFailed)
        {
            return false;
        }

        // The candidate becomes the owner, so the encounter always drives the unit that asked to
        // be controlled.
        owner = enemy;
        if (!initialized)
            TryInitialize();

        // Returns the current flag, which RunEncounter sets back to false when the encounter ends;
        // a later call then runs TryInitialize again.
        return initialized;
    }

    public override bool CanAttack(Unit candidate)
    {
        // Returns false for every candidate; impact damage comes from ResolveImpact inside the
        // hand phase instead.
        return false;
    }

    public override Vector3 GetDesiredDirection(Unit candidate, Vector3 currentBehaviourDirection)
    {
        // No steering direction: the king's position is set directly through
        // SetHandTargetPosition.
        return Vector3.zero;
    }

    /// <summary>
    /// Runs after Update, so while landed the hand, target and king are pinned back to the impact
    /// point even if other code moved the king this frame.
    /// </summary>
    private void LateUpdate()
    {
        if (initialized && state == BossState.Landed && owner != null)
            SetHandTargetPosition(currentImpactPosition);
    }

    public void DebugTriggerHandAttack()
    {
        LogDebug($"Test Hand Attack requested. Playing={Application.isPlaying}, "
            + $"initialized={initialized}, state={state}.");

        if (!debug || !Application.isPlaying)
            return;

        // Clears the failure flag so an assignment made in the Inspector during play can be tried
        // again.
        if (!initialized)
        {
            initializationFailed = false;
            TryInitialize();
            if (!initialized)
                return;
        }

        // Stops the automatic cycle and removes any hand before starting. The isolated routine
        // returns to Inactive without restarting the cycle, so the boss stays idle until
        // DebugResumeAutomaticCycle is called.
        StopActiveCycle();
        DestroyCurrentHand();
        state = BossState.Inactive;
        cycleRoutine = StartCoroutine(RunDebugHandAttack());
        LogDebug("Started isolated debug hand attack.");
    }

    public void DebugTriggerSummonAttack()
    {
        LogDebug($"Test Summon Attack requested. Playing={Application.isPlaying}.");
        if (!debug || !Application.isPlaying)
            return;

        if (owner is null)
            owner = GetComponent<Enemy>();
        if (EnemyManager.Instance == null)
        {
            LogDebug("Cannot test summon: EnemyManager.Instance is missing.");
            return;
        }

        // Passes the king's own EnemyType (null when there is no owner) together with the credit
        // budget.
        bool spawned = EnemyManager.Instance.SpawnScriptedWave(
            summonCreditBudget,
            owner != null ? owner.EnemyType : null);
        LogDebug($"Test summon completed. Budget={summonCreditBudget:0.##}, spawned={spawned}.");
    }

    public void DebugResumeAutomaticCycle()
    {
        LogDebug($"Resume Automatic Cycle requested. Playing={Application.isPlaying}, "
            + $"initialized={initialized}.");

        if (!debug || !Application.isPlaying)
            return;

        // TryInitialize already starts RunEncounter on success, so nothing more is needed here.
        if (!initialized)
        {
            initializationFailed = false;
            TryInitialize();
            return;
        }

        // Stopping the coroutine skips its cleanup tail, so the hand and state are reset here
        // before a fresh cycle starts.
        StopActiveCycle();
        DestroyCurrentHand();
        state = BossState.Inactive;
        cycleRoutine = StartCoroutine(RunEncounter());
        LogDebug("Automatic encounter cycle restarted.");
    }

    /// <summary>
    /// Returns false only when the encounter is not initialized or while the king's share is being
    /// applied, leaving the hit to ordinary handling. Every other case returns true and consumes
    /// the hit, even one that is rejected or exceeds the threshold. handDefeated is true only on
    /// the call that completes the threshold.
    /// </summary>
    public bool TryHandleHandDamage(
        int amount,
        Vector2 hitDirection,
        AttackType attackType,
        float incomingKnockback,
        AttackInformation attackInformation,
        out bool handDefeated)
    {
        handDefeated = false;

        if (!initialized || applyingKingDamage)
            return false;

        // Damage arriving while the hand descends, rises or is absent, and any healing attack, is
        // swallowed here so it cannot reach the king directly.
        if (state != BossState.Landed
            || currentHand == null
            || amount <= 0
            || Unit.AttackHasDamageType(attackInformation, DamageType.Healing))
        {
            LogDebug($"Rejected direct boss damage. State={state}, hand exists={currentHand != null}, "
                + $"amount={amount}, healing={Unit.AttackHasDamageType(attackInformation, DamageType.Healing)}.");
            return true;
        }

        // Clamps to the remaining requirement. Example: required 15, hits 12, incoming 10 gives 3
        // accepted, hits reach 15 and the hand is defeated; the other 7 are discarded.
        int damageAccepted = Mathf.Min(amount, currentHandRequiredDamage - currentHandHits);
        if (damageAccepted <= 0)
            return true;

        currentHandHits += damageAccepted;
        LogDebug($"Hand took {damageAccepted} damage ({currentHandHits}/{currentHandRequiredDamage}). "
            + $"Incoming={amount}, attack type={attackType}, knockback={incomingKnockback:0.##}.");
        // Near-zero directions fall back to right, so the direction later passed to the king is
        // always a unit vector.
        lastHandHitDirection = hitDirection.sqrMagnitude > 0.0001f
            ? hitDirection.normalized
            : Vector2.right;
        lastHandAttackInformation = attackInformation;

        ShowHandDamageNumber(damageAccepted, attackInformation);
        RestartDamageFlash();

        if (currentHandHits < currentHandRequiredDamage)
            return true;

        handDefeated = true;
        // Set before ApplyCompletedHandDamage so IsTargetable turns false at once and the waiting
        // loop in RunHandPhase ends on its next frame.
        handDamageRequirementMet = true;
        LogDebug("Hand health threshold reached; applying the damage absorbed by the hand to the king.");
        ApplyCompletedHandDamage();
        return true;
    }

    private void TryInitialize()
    {
        if (owner == null)
        {
            LogDebug("Initialization deferred: no Enemy owner was found.");
            return;
        }

        // Both prefabs missing is a permanent failure (initializationFailed), unlike a missing
        // owner, which only defers initialization.
        if (firstHandPrefab == null && secondHandPrefab == null)
        {
            initializationFailed = true;
            if (!warnedAboutMissingHands)
            {
                warnedAboutMissingHands = true;
                Debug.LogWarning(
                    "CursedKingBossBehaviour needs at least one hand prefab. "
                    + "The boss will use its standard behaviour until one is assigned.",
                    this);
            }
            return;
        }

        // Must be true before StartCoroutine, because RunEncounter runs immediately up to its
        // first yield and checks IsEncounterActive, which requires this flag.
        initialized = true;
        state = BossState.Inactive;
        owner.BeginExternalMovementControl();
        ownsExternalMovementControl = true;
        SetOwnerRenderersVisible(false);
        // The component itself is the suppression key; OnDisable and the end of RunEncounter
        // release it with the same key.
        EnemyManager.Instance?.SetAutomaticSpawningSuppressed(this, true);
        EnemyManager.Instance?.UpdateEnemyPerimeterState(owner, true);
        owner.ResetTarget();
        cycleRoutine = StartCoroutine(RunEncounter());
        // currentHits counts damage taken, so maxHits minus currentHits is the king's remaining
        // health.
        LogDebug($"Initialized encounter. King health={owner.maxHits - owner.currentHits}/{owner.maxHits}, "
            + $"EnemyManager present={EnemyManager.Instance != null}.");
    }

    /// <summary>
    /// Repeats hand phase, scripted summon wave and cooldown while IsEncounterActive holds,
    /// checking again after each step. When it exits, it undoes the setup from TryInitialize
    /// (except renderer visibility) and clears initialized, so a later CanControl call can start a
    /// new encounter.
    /// </summary>
    private IEnumerator RunEncounter()
    {
        LogDebug("Automatic encounter cycle started.");
        while (IsEncounterActive())
        {
            yield return RunHandPhase();
            if (!IsEncounterActive())
                break;

            bool spawnedSummon = EnemyManager.Instance != null
                && EnemyManager.Instance.SpawnScriptedWave(summonCreditBudget, owner.EnemyType);
            LogDebug($"Summon attack completed. Budget={summonCreditBudget:0.##}, spawned={spawnedSummon}.");

            state = BossState.Cooldown;
            LogDebug($"Cooldown started for {cooldownDuration:0.##} seconds.");
            float elapsed = 0f;
            while (elapsed < cooldownDuration && IsEncounterActive())
            {
                // Counted in scaled frame time, so a paused game (timeScale 0) also pauses the
                // cooldown.
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        DestroyCurrentHand();
        EnemyManager.Instance?.SetAutomaticSpawningSuppressed(this, false);
        LogDebug($"Automatic encounter cycle stopped. Reason: {GetEncounterInactiveReason()}.");
        ReleaseExternalMovementControl();
        state = BossState.Inactive;
        initialized = false;
        cycleRoutine = null;
    }

    private IEnumerator RunDebugHandAttack()
    {
        // Runs one hand phase on its own, with no summon or cooldown, then cleans up the hand.
        yield return RunHandPhase();
        DestroyCurrentHand();
        state = BossState.Inactive;
        cycleRoutine = null;
        LogDebug($"Isolated debug hand attack finished. Encounter active={IsEncounterActive()}.");
    }

    /// <summary>
    /// Sequence: spawn hand and target, start above the camera, descend, land and resolve impact,
    /// stay targetable, then rise while fading and destroy. Any point where the encounter stops
    /// exits early and leaves the hand for the caller's cleanup.
    /// </summary>
    private IEnumerator RunHandPhase()
    {
        GameObject handPrefab = ChooseHandPrefab();
        if (handPrefab == null)
        {
            LogDebug("Hand phase aborted: no usable hand prefab was selected.");
            yield break;
        }

        Vector3 impactPosition = ChooseImpactPosition();
        currentImpactPosition = impactPosition;
        LogDebug($"Starting hand phase with '{handPrefab.name}'. Impact position={impactPosition}.");
        // Spawned at the origin with identity rotation, so GetHandRootToTargetOffset measures a
        // pure offset from the root.
        currentHand = Instantiate(handPrefab, Vector3.zero, Quaternion.identity);
        currentHand.name = handPrefab.name + " (Cursed King Hand)";
        AudioManager.Instance?.PlayGameSound(handSpawnSound, false);

        // The damage target lives on its own object, not as a child of the hand, and is moved with
        // it by SetHandTargetPosition.
        GameObject targetObject = new GameObject("Attack Target");
        currentHandTarget = targetObject.transform;
        currentHandDamageTarget = targetObject.AddComponent<CursedKingHandTarget>();
        currentHandDamageTarget.Initialize(owner);
        handBaseScale = currentHand.transform.localScale;
        // Measured before the first SetHandTargetPosition call, which uses this offset to place
        // the hand.
        handRootToTargetOffset = GetHandRootToTargetOffset();
        // Called after instantiation, so it copies the materials of this specific hand instance.
        PrepareHandMaterials();

        Vector3 offscreenPosition = GetOffscreenPosition(impactPosition);
        SetHandTargetPosition(offscreenPosition);
        // Computed per phase from the king's current maxHits.
        currentHandRequiredDamage = GetRequiredHandDamage();
        currentHandHits = 0;
        handDamageRequirementMet = false;
        lastHandHitDirection = Vector2.right;
        lastHandAttackInformation = null;
        state = BossState.Descending;
        LogDebug($"Hand spawned at {offscreenPosition}; descending for {descendDuration:0.##} seconds. "
            + $"Required hand damage={currentHandRequiredDamage}.");

        yield return MoveHandTarget(offscreenPosition, impactPosition, descendDuration);
        if (!IsEncounterActive())
        {
            LogDebug($"Hand phase stopped during descent. Reason: {GetEncounterInactiveReason()}.");
            yield break;
        }

        SetHandTargetPosition(impactPosition);
        currentImpactPosition = impactPosition;
        EnemyManager.Instance?.UpdateEnemyPerimeterState(owner, true);
        // Called after the king has moved to the impact point and before ResolveImpact runs its
        // range query on UnitSpatialWorld.
        UnitSpatialWorld.Invalidate();
        state = BossState.Landed;
        LogDebug("Hand landed and is now targetable.");
        ResolveImpact(impactPosition);

        // Hand defeat ends this phase, but the boss's own cooldown still belongs to the caller.
        float landedElapsed = 0f;
        while (!handDamageRequirementMet && landedElapsed < handAttackDuration && IsEncounterActive())
        {
            landedElapsed += Time.deltaTime;
            yield return null;
        }

        if (!IsEncounterActive())
        {
            LogDebug($"Hand phase stopped before retreat. Reason: {GetEncounterInactiveReason()}.");
            yield break;
        }

        // Timeout: the king still takes whatever the hand absorbed, possibly nothing, because
        // ApplyCompletedHandDamage returns early on zero hits.
        if (!handDamageRequirementMet)
        {
            handDamageRequirementMet = true;
            LogDebug($"Hand attack timed out after {handAttackDuration:0.##} seconds with "
                + $"{currentHandHits}/{currentHandRequiredDamage} damage; applying only the absorbed damage.");
            ApplyCompletedHandDamage();
        }

        state = BossState.Rising;
        LogDebug("Hand is no longer targetable and will fade while retreating.");
        // Starts from currentImpactPosition, which LateUpdate has held at the landing point, so
        // the retreat goes straight up from where the hand stands.
        Vector3 retreatDestination = GetOffscreenPosition(currentImpactPosition);
        LogDebug($"Hand retreating to {retreatDestination} over {riseDuration:0.##} seconds.");
        yield return MoveHandTarget(currentImpactPosition, retreatDestination, riseDuration, true);
        DestroyCurrentHand();
        LogDebug("Hand retreat completed and visual was destroyed.");
    }

    /// <summary>
    /// Eases with SmoothStep. Example: at a quarter of the duration t is 0.25 and the hand is about
    /// 15.6% of the way; at half it is 50%. If the encounter stops mid-move, the final snap to
    /// destination and full fade are skipped.
    /// </summary>
    private IEnumerator MoveHandTarget(
        Vector3 start,
        Vector3 destination,
        float duration,
        bool fadeOut = false)
    {
        // Floor of 0.01 seconds so the division by the duration never divides by zero.
        float resolvedDuration = Mathf.Max(0.01f, duration);
        float elapsed = 0f;

        while (elapsed < resolvedDuration && IsEncounterActive())
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / resolvedDuration);
            float smoothed = Mathf.SmoothStep(0f, 1f, t);
            SetHandTargetPosition(Vector3.LerpUnclamped(start, destination, smoothed));
            if (fadeOut)
                SetHandFade(1f - smoothed);

            yield return null;
        }

        if (IsEncounterActive())
        {
            SetHandTargetPosition(destination);
            if (fadeOut)
                SetHandFade(0f);
        }
    }

    /// <summary>
    /// Uses the root's own renderer if it has one, otherwise the first renderer found in its
    /// children. With no renderer the offset is zero and the pivot itself is placed on the target.
    /// </summary>
    private Vector3 GetHandRootToTargetOffset()
    {
        if (currentHand == null)
            return Vector3.zero;

        Renderer handRenderer = currentHand.GetComponent<Renderer>();
        if (handRenderer == null)
            handRenderer = currentHand.GetComponentInChildren<Renderer>(true);

        return handRenderer != null
            ? handRenderer.bounds.center - currentHand.transform.position
            : Vector3.zero;
    }

    /// <summary>
    /// The king is moved along with the hand, so the hidden king unit always sits at the hand's
    /// target point for spatial queries and perimeter state.
    /// </summary>
    private void SetHandTargetPosition(Vector3 targetPosition)
    {
        currentImpactPosition = targetPosition;
        if (currentHand != null)
            currentHand.transform.position = targetPosition - handRootToTargetOffset;
        if (currentHandTarget != null)
            currentHandTarget.position = targetPosition;
        owner?.SetPosition(targetPosition, true);
    }

    /// <summary>
    /// Plays sound, visual, camera shake and squash, then damages every living defender within
    /// impactRadius of the landing point, once each.
    /// </summary>
    private void ResolveImpact(Vector3 impactPosition)
    {
        AudioManager.Instance?.PlayGameSound(handImpactSound, false);

        if (impactProjectilePrefab != null)
        {
            GameObject impactObject = Instantiate(impactProjectilePrefab, impactPosition, Quaternion.identity);
            Destroy(impactObject, impactPrefabLifetime);
            LogDebug($"Spawned impact prefab '{impactProjectilePrefab.name}' and scheduled cleanup "
                + $"after {impactPrefabLifetime:0.##} seconds.");
        }
        else
        {
            LogDebug("No impact projectile prefab assigned; skipping impact visual.");
        }

        CameraController.PlayShake(impactShakeDuration, impactShakeMagnitude);
        if (impactScaleRoutine != null)
            StopCoroutine(impactScaleRoutine);
        impactScaleRoutine = StartCoroutine(AnimateImpactScale());

        // Example: owner damage 12 with multiplier 1.5 gives 18; knockback 3 with multiplier 2
        // gives 6. Both are floored at zero.
        int damage = Mathf.Max(0, Mathf.RoundToInt(owner.damage * damageMultiplier));
        float knockback = Mathf.Max(0f, owner.knockbackStrength * knockbackMultiplier);
        // Fills the reused impactTargets buffer with candidates in range; the loop below still
        // filters them by life and faction.
        UnitSpatialWorld.GetInRange(impactPosition, impactRadius, impactTargets);
        AttackInformation attackInformation = new AttackInformation(
            sourceObject: owner.gameObject,
            wasStrengthBuffed: false,
            originalDamage: damage,
            mainDamageType: owner.mainDamageType,
            secondaryDamageType: owner.hasSecondaryDamageType ? owner.secondaryDamageType : null);

        int hitCount = 0;
        for (int i = 0; i < impactTargets.Count; i++)
        {
            Defender target = impactTargets[i];
            if (target == null || !target.IsAlive() || target.Faction != UnitFaction.Defender)
                continue;

            Vector2 direction = (Vector2)target.GetTransform().position - (Vector2)impactPosition;
            // A target exactly on the impact point is pushed in a random direction; if the random
            // point is itself near the center, its normalized value is zero, so the second check
            // falls back to right.
            if (direction.sqrMagnitude <= 0.0001f)
                direction = Random.insideUnitCircle.normalized;
            if (direction.sqrMagnitude <= 0.0001f)
                direction = Vector2.right;

            target.TakeDamage(damage, direction.normalized, AttackType.Normal, knockback, attackInformation);
            hitCount++;
        }

        LogDebug($"Impact resolved. Damage={damage}, radius={impactRadius:0.##}, "
            + $"knockback={knockback:0.##}, candidates={impactTargets.Count}, damaged={hitCount}.");
    }

    /// <summary>
    /// Stretches only the x axis, then eases back with a cubic ease-out. Example: 20 percent makes
    /// x 1.2 times the base, returning to base over impactScaleRecoveryDuration; a zero duration
    /// snaps back at once.
    /// </summary>
    private IEnumerator AnimateImpactScale()
    {
        if (currentHand == null)
            yield break;

        Transform handTransform = currentHand.transform;
        Vector3 impactScale = handBaseScale;
        impactScale.x *= 1f + impactScalePercent / 100f;
        handTransform.localScale = impactScale;

        float duration = Mathf.Max(0f, impactScaleRecoveryDuration);
        float elapsed = 0f;
        // Stops early if the hand is destroyed, because handTransform would then refer to a
        // destroyed object.
        while (elapsed < duration && currentHand != null)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            handTransform.localScale = Vector3.LerpUnclamped(impactScale, handBaseScale, eased);
            yield return null;
        }

        if (currentHand != null)
            handTransform.localScale = handBaseScale;
        impactScaleRoutine = null;
    }

    /// <summary>
    /// Passes the absorbed hand damage to the king, capped at remaining health. Example: 15
    /// absorbed with 10 health left deals 10. completedHandPhases counts only calls that actually
    /// deal damage.
    /// </summary>
    private void ApplyCompletedHandDamage()
    {
        if (owner == null || !owner.IsAlive() || currentHandHits <= 0)
            return;

        int kingDamage = Mathf.Min(currentHandHits, owner.maxHits - owner.currentHits);
        if (kingDamage <= 0)
            return;

        // The flag surrounds the call, so if ApplyScriptedDamage routes back into
        // TryHandleHandDamage, that call returns false and the damage does not count against the
        // hand.
        applyingKingDamage = true;
        bool defeated = owner.ApplyScriptedDamage(kingDamage, lastHandHitDirection, lastHandAttackInformation);
        applyingKingDamage = false;
        completedHandPhases++;
        LogDebug($"Applied {kingDamage} damage to king after the hand absorbed "
            + $"{currentHandHits}/{currentHandRequiredDamage}. King damage={owner.currentHits}/{owner.maxHits}, "
            + $"completed hands={completedHandPhases}, defeated={defeated}.");
    }

    /// <summary>
    /// Example: maxHits 300 with 0.05 needs 15; maxHits 10 gives 0.5, rounded up to 1. The floor of
    /// 1 keeps every hand able to be defeated.
    /// </summary>
    private int GetRequiredHandDamage()
    {
        return Mathf.Max(1, Mathf.CeilToInt(owner.maxHits * kingHealthPerHand));
    }

    private Vector3 ChooseImpactPosition()
    {
        Vector2 center = GetEncounterCenter();
        Vector2 offset = Random.insideUnitCircle * placementRadius;
        // Keeps the king's current z, so the hand stays on the unit's depth plane.
        return new Vector3(center.x + offset.x, center.y + offset.y, owner.GetTransform().position.z);
    }

    private Vector2 GetEncounterCenter()
    {
        if (GameManager.Instance == null)
            return Vector2.zero;

        // In LevelMode.Both with a king-of-the-hill manager, hands fall around the capture point;
        // otherwise around the defender anchor, or the origin without a GameManager.
        if (GameManager.Instance.GetCurrentLevelMode() == LevelMode.Both
            && GameManager.Instance.kingOfTheHillManager != null)
        {
            return GameManager.Instance.kingOfTheHillManager.CaptureCenterPosition;
        }

        return GameManager.Instance.GetFactionAnchorPosition(UnitFaction.Defender);
    }

    /// <summary>
    /// Places the hand just above the visible screen at the reference x. Example: top edge at y 5,
    /// largest renderer half-height 2, padding 0.5 gives y 7.5. Without a main camera it uses
    /// reference y plus 10.
    /// </summary>
    private Vector3 GetOffscreenPosition(Vector3 referencePosition)
    {
        float topWorldY = referencePosition.y + 10f;
        Camera sceneCamera = Camera.main;
        if (sceneCamera != null)
        {
            // Depth from the camera to the hand's plane, so ViewportToWorldPoint gives the top
            // edge at that plane, which matters for perspective cameras.
            float cameraDistance = Mathf.Abs(sceneCamera.transform.position.z - referencePosition.z);
            topWorldY = sceneCamera.ViewportToWorldPoint(
                    new Vector3(0.5f, 1f, cameraDistance))
                .y;
        }

        float handExtentY = 0f;
        if (currentHand != null)
        {
            // Uses the largest half-height among all renderers, so even the tallest part starts
            // fully off screen.
            Renderer[] renderers = currentHand.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                    handExtentY = Mathf.Max(handExtentY, renderers[i].bounds.extents.y);
            }
        }

        return new Vector3(
            referencePosition.x,
            topWorldY + handExtentY + offscreenPadding,
            referencePosition.z);
    }

    private GameObject ChooseHandPrefab()
    {
        if (firstHandPrefab == null)
            return secondHandPrefab;
        if (secondHandPrefab == null)
            return firstHandPrefab;

        // With both prefabs assigned, each is picked with even odds.
        return Random.value < 0.5f ? firstHandPrefab : secondHandPrefab;
    }

    private void PrepareHandMaterials()
    {
        handMaterials.Clear();
        handSpriteRenderers.Clear();
        handSpriteBaseColors.Clear();
        if (currentHand == null)
            return;

        Renderer[] renderers = currentHand.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            // Sprite colors are recorded before the material check, so a sprite without a shared
            // material still fades.
            if (renderers[i] is SpriteRenderer spriteRenderer)
            {
                handSpriteRenderers.Add(spriteRenderer);
                handSpriteBaseColors.Add(spriteRenderer.color);
            }

            if (renderers[i] == null || renderers[i].sharedMaterial == null)
                continue;

            // A private copy per renderer keeps the damage overlay from changing the shared asset
            // used by other objects; each copy is destroyed in DestroyCurrentHand.
            Material material = new Material(renderers[i].sharedMaterial);
            renderers[i].material = material;
            handMaterials.Add(material);
        }
    }

    private void SetHandFade(float alpha)
    {
        float fade = Mathf.Clamp01(alpha);

        for (int i = 0; i < handSpriteRenderers.Count; i++)
        {
            SpriteRenderer spriteRenderer = handSpriteRenderers[i];
            if (spriteRenderer == null)
                continue;

            Color color = handSpriteBaseColors[i];
            // Scales the recorded base alpha rather than setting it outright. Example: base alpha
            // 0.8 at fade 0.5 gives 0.4.
            color.a *= fade;
            spriteRenderer.color = color;
        }
    }

    /// <summary>
    /// A new hit restarts the flash from full strength instead of letting two flash routines write
    /// the overlay at once.
    /// </summary>
    private void RestartDamageFlash()
    {
        if (damageFlashRoutine != null)
            StopCoroutine(damageFlashRoutine);
        damageFlashRoutine = StartCoroutine(FlashHandDamage());
    }

    /// <summary>
    /// Holds the overlay at 0.4 for 0.05 seconds, then fades it linearly to zero over 0.2 seconds,
    /// or sooner if the hand is destroyed.
    /// </summary>
    private IEnumerator FlashHandDamage()
    {
        SetDamageOverlayStrength(0.4f);
        yield return new WaitForSeconds(0.05f);

        const float duration = 0.2f;
        float elapsed = 0f;
        while (elapsed < duration && currentHand != null)
        {
            elapsed += Time.deltaTime;
            SetDamageOverlayStrength(Mathf.Lerp(0.4f, 0f, elapsed / duration));
            yield return null;
        }

        SetDamageOverlayStrength(0f);
        damageFlashRoutine = null;
    }

    private void SetDamageOverlayStrength(float strength)
    {
        for (int i = 0; i < handMaterials.Count; i++)
        {
            Material material = handMaterials[i];
            // Only materials whose shader exposes this property are changed; others are skipped
            // silently.
            if (material != null && material.HasProperty("_DamageOverlayStrength"))
                material.SetFloat("_DamageOverlayStrength", strength);
        }
    }

    private void ShowHandDamageNumber(int amount, AttackInformation attackInformation)
    {
        if (currentHand == null)
            return;

        // Shown as magical when either the main or the secondary damage type is magical, and as
        // normal when there is no attack information.
        DamageNumberHitType hitType = attackInformation?.MainDamageType == DamageType.Magical
            || attackInformation?.SecondaryDamageType == DamageType.Magical
            ? DamageNumberHitType.Magical
            : DamageNumberHitType.Normal;
        DamageNumberSpawner spawner = DamageNumberSpawner.Instance;
        if (spawner == null)
        {
            LogDebug("Could not show hand damage number: DamageNumberSpawner.Instance is missing.");
            return;
        }

        // Parenting the number to the hand makes it follow the hand while it is still on screen.
        Transform parent = currentHand.transform;
        bool shown = spawner.TrySpawnDamageNumber(
            currentImpactPosition,
            amount,
            parent,
            hitType,
            out DamageNumber damageNumber,
            attackInformation?.IsCritical ?? false);
        if (shown)
            PlaceDamageNumberAboveHand(damageNumber);

        LogDebug(shown
            ? $"Spawned hand damage number {amount} at {currentImpactPosition}."
            : $"Hand damage number {amount} was rejected by the global setting or damage-number pool.");
    }

    /// <summary>
    /// Copies the sorting layer of the renderer with the highest sorting order (ties go to the
    /// later one) and adds one, so the number draws in front of the hand. With no renderers it uses
    /// layer 0 and order 1.
    /// </summary>
    private void PlaceDamageNumberAboveHand(DamageNumber damageNumber)
    {
        if (damageNumber == null || currentHand == null)
            return;

        Renderer[] renderers = currentHand.GetComponentsInChildren<Renderer>(true);
        int sortingLayerId = 0;
        int sortingOrder = 0;
        bool foundRenderer = false;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null)
                continue;

            if (!foundRenderer || renderer.sortingOrder >= sortingOrder)
            {
                foundRenderer = true;
                sortingLayerId = renderer.sortingLayerID;
                sortingOrder = renderer.sortingOrder;
            }
        }

        damageNumber.SetSorting(sortingLayerId, sortingOrder + 1);
    }

    /// <summary>
    /// The encounter runs while initialized, the king is alive, a GameManager exists and the game
    /// is not over. A defender base that exists and is dead ends it; having no base at all does
    /// not.
    /// </summary>
    private bool IsEncounterActive()
    {
        if (!initialized
            || owner == null
            || !owner.IsAlive()
            || GameManager.Instance == null
            || GameManager.Instance.isGameOver)
        {
            return false;
        }

        return !GameManager.Instance.DoesFactionHaveBase(UnitFaction.Defender)
            || GameManager.Instance.IsBaseAlive(UnitFaction.Defender);
    }

    /// <summary>
    /// Checks in the same order as IsEncounterActive, so the first reason returned is the one that
    /// stopped it.
    /// </summary>
    private string GetEncounterInactiveReason()
    {
        if (!initialized)
            return "controller is not initialized";
        if (owner == null)
            return "Enemy owner is missing";
        if (!owner.IsAlive())
            return "king is defeated";
        if (GameManager.Instance == null)
            return "GameManager.Instance is missing";
        if (GameManager.Instance.isGameOver)
            return "game is over";
        if (GameManager.Instance.DoesFactionHaveBase(UnitFaction.Defender)
            && !GameManager.Instance.IsBaseAlive(UnitFaction.Defender))
        {
            return "defender tower is not alive";
        }

        return "no inactive condition detected";
    }

    private void LogDebug(string message)
    {
        if (debug)
            Debug.Log($"[CursedKingBoss] {name}: {message}", this);
    }

    private void DestroyCurrentHand()
    {
        // Both routines write to the hand or its materials, so they are stopped before those
        // objects are destroyed.
        if (impactScaleRoutine != null)
        {
            StopCoroutine(impactScaleRoutine);
            impactScaleRoutine = null;
        }
        if (damageFlashRoutine != null)
        {
            StopCoroutine(damageFlashRoutine);
            damageFlashRoutine = null;
        }

        for (int i = 0; i < handMaterials.Count; i++)
        {
            if (handMaterials[i] != null)
                Destroy(handMaterials[i]);
        }
        handMaterials.Clear();
        handSpriteRenderers.Clear();
        handSpriteBaseColors.Clear();

        if (currentHand != null)
            Destroy(currentHand);
        // Destroying the target object also removes the CursedKingHandTarget component on it.
        if (currentHandTarget != null)
            Destroy(currentHandTarget.gameObject);

        currentHand = null;
        currentHandTarget = null;
        currentHandDamageTarget = null;
    }

    /// <summary>
    /// Stopping the coroutine skips any cleanup after its current yield, so callers must reset the
    /// hand and state themselves.
    /// </summary>
    private void StopActiveCycle()
    {
        if (cycleRoutine == null)
            return;

        StopCoroutine(cycleRoutine);
        cycleRoutine = null;
    }

    private void ReleaseExternalMovementControl()
    {
        if (!ownsExternalMovementControl)
            return;

        if (owner != null)
            owner.EndExternalMovementControl();
        ownsExternalMovementControl = false;
    }

    private void SetOwnerRenderersVisible(bool visible)
    {
        for (int i = 0; i < ownerRenderers.Length; i++)
        {
            if (ownerRenderers[i] != null)
                ownerRenderers[i].enabled = visible && ownerRendererInitialStates[i];
        }
    }

    /// <summary>
    /// Undoes everything TryInitialize set up, including making the king visible again, and clears
    /// the failure flag so enabling the component again allows a fresh attempt.
    /// </summary>
    private void OnDisable()
    {
        LogDebug($"OnDisable cleanup. State={state}, initialized={initialized}.");
        StopActiveCycle();
        DestroyCurrentHand();
        EnemyManager.Instance?.SetAutomaticSpawningSuppressed(this, false);
        ReleaseExternalMovementControl();
        SetOwnerRenderersVisible(true);
        state = BossState.Inactive;
        initialized = false;
        initializationFailed = false;
    }

    private void OnValidate()
    {
        // Mirrors the serialized attribute limits so values typed in or set by script stay in the
        // ranges the coroutines assume.
        priority = Mathf.Max(priority, 1);
        placementRadius = Mathf.Max(0f, placementRadius);
        offscreenPadding = Mathf.Max(0f, offscreenPadding);
        descendDuration = Mathf.Max(0.01f, descendDuration);
        riseDuration = Mathf.Max(0.01f, riseDuration);
        cooldownDuration = Mathf.Max(0f, cooldownDuration);
        impactRadius = Mathf.Max(0f, impactRadius);
        damageMultiplier = Mathf.Max(0f, damageMultiplier);
        knockbackMultiplier = Mathf.Max(0f, knockbackMultiplier);
        impactScalePercent = Mathf.Max(1f, impactScalePercent);
        impactScaleRecoveryDuration = Mathf.Max(0f, impactScaleRecoveryDuration);
        kingHealthPerHand = Mathf.Clamp(kingHealthPerHand, 0.01f, 1f);
        handAttackDuration = Mathf.Max(0.01f, handAttackDuration);
        summonCreditBudget = Mathf.Max(0f, summonCreditBudget);
        impactPrefabLifetime = Mathf.Max(0f, impactPrefabLifetime);
    }

    /// <summary>
    /// A hand phase moves through Descending, Landed and Rising; Cooldown runs between phases in
    /// the automatic cycle, and Inactive covers setup, teardown and the end of a debug hand attack.
    /// </summary>
    private enum BossState
    {
        Inactive,
        Descending,
        Landed,
        Rising,
        Cooldown
    }
}
