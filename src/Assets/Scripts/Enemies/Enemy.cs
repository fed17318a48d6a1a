/*
 * Runs an enemy-faction unit: at start it scales its stats by game difficulty and an optional
 * random rage roll, then each frame it picks targets, steers around a base anchor and reports its
 * death once. UpdateUnitAttack ticks the attack timer and calls UpdateTargeting, and the target it
 * keeps is read by ComputeDesiredDirection and by the sprite-facing code in the movement methods.
 * Optional dragon and cursed-king boss behaviours on the same GameObject are cached in Awake and
 * change targetability, the transform and damagable others aim at, camera focus and incoming
 * damage. While no valid target exists, target searches are rate-limited and staggered across
 * enemies through a shared static phase. Registration with EnemyManager and the entity mapper
 * follows OnEnable and OnDisable, and Die also unregisters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Enemy : FactionUnit
{
    /// <summary>
    /// The tooltip's range is used when defending the own base, unless TryGetCenterIdleRadiusRange
    /// supplies another band.
    /// </summary>
    [Tooltip("Minimum and maximum distance enemies idle from their base while defending.")]
    public Vector2 preferredBaseRadiusRange = new(1.5f, 4.5f);
    public float separationRadius = 0.5f;
    /// <summary>
    /// Scales the cached separation vector in steering and also the outward push near the base
    /// center.
    /// </summary>
    public float separationStrength = 3.5f;

    public int baseValue = 5;

    /// <summary>
    /// Crowns multiplies maxHits by 3 after difficulty scaling, e.g. 10 hits at scale 1.2 become
    /// 12, then 36.
    /// </summary>
    public CurrencyType dropCurrency = CurrencyType.Locked;

    /// <summary>
    /// When set, Start rolls Random.value against EnemyManager's rage chance.
    /// </summary>
    public bool canRage = false;

    /// <summary>
    /// Inside the perimeter, a valid target of another type is dropped at most once per
    /// preferredRetargetInterval; Base also forces the base fallback at the end of UpdateTargeting.
    /// </summary>
    public UnitTargetType preferredTargetType = UnitTargetType.None;
    public float preferredRetargetInterval = 2f;

    [SerializeField]
    private EnemyDescription description;

    /// <summary>
    /// Chance that Die spawns a necro corpse; 0 never spawns one.
    /// </summary>
    [Range(0, 1)]
    public float necroCorpseChance;

    public EnemyType EnemyType { get; private set; }
    public EnemyDescription Description => description;
    public EnemyId Id => description != null ? description.enemyId : EnemyId.None;
    public float appliedDifficulty { get; private set; }

    /// <summary>
    /// Set by EnemyManager's perimeter check or by taking damage, and never cleared in this class.
    /// </summary>
    private bool insidePerimeter = false;
    private Damagable target;
    private Defender targetDefender;
    private float nextPreferredRetargetTime;
    private DragonBossBehaviour dragonBossBehaviour;
    private CursedKingBossBehaviour cursedKingBossBehaviour;
    /// <summary>
    /// Makes Die run its reporting only once per enemy.
    /// </summary>
    private bool deathReported;
    [Min(0.05f)]
    [Tooltip("Seconds between target searches while no valid target exists. Searches are staggered across enemies.")]
    public float outsideTargetSearchInterval = 0.5f;
    private float nextOutsideTargetSearchTime;
    /// <summary>
    /// Shared by all enemies; each OnEnable advances it by 0.618034 modulo 1, so consecutive
    /// enemies get spread-out first search offsets.
    /// </summary>
    private static float outsideTargetSearchPhase;
    public bool raged { get; private set; }
    public GameObject rageDither;

    protected override UnitFaction DefaultFaction => UnitFaction.Enemy;
    /// <summary>
    /// False while a dragon is not targetable, or while a cursed king is controlling and not
    /// targetable.
    /// </summary>
    public override bool CanBeTargeted => (dragonBossBehaviour == null || dragonBossBehaviour.IsTargetable) &&
                                         (cursedKingBossBehaviour == null || !cursedKingBossBehaviour.IsControlling || cursedKingBossBehaviour.IsTargetable);
    public bool IsActiveCursedKingHand => cursedKingBossBehaviour != null && cursedKingBossBehaviour.IsTargetable;

    /// <summary>
    /// Prefers the cursed king's target transform and falls back to this enemy's own transform.
    /// </summary>
    public Transform GetTargetTransform()
    {
        Transform cursedKingTarget = cursedKingBossBehaviour != null ? cursedKingBossBehaviour.TargetTransform : null;
        return cursedKingTarget != null ? cursedKingTarget : GetTransform();
    }

    public Damagable GetTargetDamagable()
    {
        Damagable cursedKingTarget = cursedKingBossBehaviour != null ? cursedKingBossBehaviour.TargetDamagable : null;
        return cursedKingTarget.IsNull() ? this : cursedKingTarget;
    }

    public Transform GetCameraFocusTransform()
    {
        if (cursedKingBossBehaviour != null && cursedKingBossBehaviour.IsControlling)
        {
            return cursedKingBossBehaviour.CameraFocusTransform;
        }

        return GetTransform();
    }

    public override bool IgnoresFlyingTargetRestriction
        => dragonBossBehaviour != null || IsActiveCursedKingHand;

    /// <summary>
    /// Boss behaviours are cached before base.Awake, and enemies start with no critical chance.
    /// </summary>
    protected override void Awake()
    {
        dragonBossBehaviour = GetComponent<DragonBossBehaviour>();
        cursedKingBossBehaviour = GetComponent<CursedKingBossBehaviour>();
        critChance = 0f;
        base.Awake();
    }

    /// <summary>
    /// A description already assigned, for example serialized on the prefab, is kept; pass false to
    /// leave a null description unset.
    /// </summary>
    public void InitializeEnemyType(EnemyType enemyType, bool initializeDescription = true)
    {
        EnemyType = enemyType;

        if (initializeDescription && description == null)
        {
            description = enemyType != null ? enemyType.description : null;
        }
    }

    /// <summary>
    /// A null argument is ignored, so this cannot clear a description.
    /// </summary>
    public void InitializeDescription(EnemyDescription enemyDescription)
    {
        if (enemyDescription != null)
        {
            description = enemyDescription;
        }
    }

    private void OnEnable()
    {
        // Starting from phase 0, three enables get phases 0.618, 0.236 and 0.854, so with a 0.5 s
        // interval their first searches fall 0.309, 0.118 and 0.427 s after enabling.
        outsideTargetSearchPhase = Mathf.Repeat(outsideTargetSearchPhase + 0.618034f, 1f);
        nextOutsideTargetSearchTime = Time.time + Mathf.Max(0.05f, outsideTargetSearchInterval) * outsideTargetSearchPhase;
        EnemyManager.Instance?.Register(this);
        EntityGameObjectMapper.RegisterGameObject(gameObject);
    }

    private void OnDisable()
    {
        if (EnemyManager.Instance != null)
        {
            EnemyManager.Instance.Unregister(this);
        }

        EntityGameObjectMapper.UnregisterGameObject(gameObject);
    }

    public override void Start()
    {
        // Difficulty runs before rage so rage multiplies the scaled values: damage 3 at scale 1.5
        // becomes ceil(4.5)=5, then rage gives ceil(7.5)=8.
        ApplyDifficultyScaling();
        ApplyRage();

        base.Start();

        UnitBiomeApplicator.ApplyCurrentBiome(this);
    }

    private void ApplyDifficultyScaling()
    {
        float difficultyScale = GameManager.Instance.difficultyScale;
        damage = Mathf.CeilToInt(damage * difficultyScale);
        maxHits = Mathf.CeilToInt(maxHits * difficultyScale);

        if (dropCurrency == CurrencyType.Crowns)
        {
            maxHits = Mathf.CeilToInt(maxHits * 3f);
        }

        appliedDifficulty = difficultyScale;
    }

    private void ApplyRage()
    {
        // A raged enemy also gets 1.2x scale, +50 armor, the _Raged material flag, the dither
        // object and fire immunity.
        if (canRage && UnityEngine.Random.value < EnemyManager.Instance.GetRageChance())
        {
            damage = Mathf.CeilToInt(damage * 1.5f);
            maxHits = Mathf.CeilToInt(maxHits * 2f);
            speed *= 1.1f;
            armor += 50;
            copyMaterial.SetInt("_Raged", 1);

            transform.localScale *= 1.2f;

            if (rageDither != null)
            {
                rageDither.SetActive(true);
            }

            raged = true;

            immuneToFire = true;
        }
    }

    /// <summary>
    /// Healers retarget before attacking so they heal a current target; other enemies attack the
    /// target kept from the previous frame, use an untargeted attack when it has no transform, and
    /// retarget afterwards.
    /// </summary>
    public override void UpdateUnitAttack()
    {
        if (HasDamageType(DamageType.Healing))
        {
            UpdateTargeting();
            attackTimer -= Time.deltaTime;
            if (TryGetTargetTransform(target, out Transform healingTargetTransform))
            {
                TryAttack(healingTargetTransform, target);
            }
            return;
        }

        attackTimer -= Time.deltaTime;

        if (TryGetTargetTransform(target, out Transform targetTransform))
        {
            TryAttack(targetTransform, target);
        }
        else
        {
            TryUntargetedAttack();
        }

        UpdateTargeting();
    }

    private static bool TryGetTargetTransform(Damagable candidate, out Transform targetTransform)
    {
        return candidate.TryGetTransform(out targetTransform);
    }

    protected override Vector3 ComputeDesiredDirection()
    {
        Vector2 baseCenter = GetEnemyBaseAnchor(out bool defendingOwnBase);
        bool hasIdleRadiusRange = TryGetCenterIdleRadiusRange(out Vector2 idleRadiusRange);
        // With an own base or an idle band the enemy keeps within a distance band around the
        // anchor; otherwise it heads straight for the anchor.
        Vector3 desiredDirection = defendingOwnBase || hasIdleRadiusRange
            ? (Vector3)GetDesiredTowardsRadiusRange(baseCenter, hasIdleRadiusRange ? idleRadiusRange : preferredBaseRadiusRange)
            : ((Vector3)baseCenter - GetTransform().position).normalized;
        desiredDirection.z = 0f;

        // A live target overrides the base heading: the enemy stops once within attackRange,
        // otherwise it walks straight at the target.
        if (target.TryGetAliveTransform(out Transform targetTransform))
        {
            Vector3 directionToTarget = targetTransform.position - GetTransform().position;

            if (directionToTarget.magnitude <= attackRange)
            {
                desiredDirection = Vector3.zero;
            }
            else
            {
                desiredDirection = directionToTarget.normalized;
            }
        }

        Vector3 repulsion = (Vector3)(GetCachedSeparation() * separationStrength);

        Vector3 movementBias = (desiredDirection + repulsion).normalized;

        Vector3 awayFromCenter = GetTransform().position - (Vector3)baseCenter;
        float distFromCenter = awayFromCenter.magnitude;

        // Only when heading for another faction's base: within 1 unit of its center an outward
        // push is added, so enemies do not collect on the center point.
        if (!defendingOwnBase && !hasIdleRadiusRange && distFromCenter < 1f)
        {
            // Standing exactly on the center gives no direction, so a random one is used.
            if (awayFromCenter.sqrMagnitude < 0.0001f)
                awayFromCenter = UnityEngine.Random.insideUnitCircle.normalized;

            movementBias += awayFromCenter.normalized * separationStrength;

            float dot = Vector2.Dot(movementBias, awayFromCenter.normalized);

            // Removes any inward component: a dot of -0.5 adds 0.5 times the outward direction,
            // leaving the bias perpendicular or outward.
            if (dot < 0f)
                movementBias -= awayFromCenter.normalized * dot;
        }

        // The outward push can exceed length 1, so the result is clamped back to unit length.
        return Vector2.ClampMagnitude(movementBias, 1f);
    }

    /// <summary>
    /// Uses the base returned by TryGetBaseTarget when it has a transform; otherwise falls back to
    /// the own base position and reports defending only if the faction has a base.
    /// </summary>
    private Vector2 GetEnemyBaseAnchor(out bool defendingOwnBase)
    {
        if (GameManager.Instance != null && GameManager.Instance.TryGetBaseTarget(Faction, out Damagable ownBase))
        {
            Transform ownBaseTransform = ownBase.GetTransform();
            if (ownBaseTransform != null)
            {
                defendingOwnBase = false;
                return ownBaseTransform.position;
            }
        }

        defendingOwnBase = GameManager.Instance != null && GameManager.Instance.DoesFactionHaveBase(Faction);
        return GetOwnBasePosition();
    }

    public override void UpdateUnitMove(Vector3 desired)
    {
        // The velocity is stored in lastDesired before the position step is applied.
        lastDesired = desired.normalized * MovementSpeed * GetBannerSpeedMultiplier();
        SetPosition(GetTransform().position + lastDesired * GetMovementDeltaTime(), false);

        if (target.TryGetTransform(out Transform targetTransform) && AllowsAutomaticFacing())
        {
            TrySetSpriteFlip(targetTransform.position.x < GetTransform().position.x);
        }
    }

    /// <summary>
    /// The batched movement path uses the same speed as UpdateUnitMove, with no stop threshold.
    /// </summary>
    public override UnitMovementCommand CreateMovementCommand(int unitIndex, Vector3 desired)
    {
        return new UnitMovementCommand
        {
            unitIndex = unitIndex,
            position = (Unity.Mathematics.float2)(Vector2)GetTransform().position,
            desired = new Unity.Mathematics.float2(desired.x, desired.y),
            speed = MovementSpeed * GetBannerSpeedMultiplier(),
            deltaTime = GetMovementDeltaTime(),
            stopThreshold = 0f,
            currentSpeedMultiplier = 1f
        };
    }

    public override void ApplyMovementResult(UnitMovementResult result)
    {
        base.ApplyMovementResult(result);

        if (target.TryGetTransform(out Transform targetTransform) && AllowsAutomaticFacing())
        {
            TrySetSpriteFlip(targetTransform.position.x < GetTransform().position.x);
        }
    }

    /// <summary>
    /// Faces the movement direction first; a target with a transform then overrides it.
    /// </summary>
    public override void UpdateRiderFlip(Vector3 desired)
    {
        TrySetSpriteFlip(desired.x < 0);

        if (target.TryGetTransform(out Transform targetTransform))
        {
            TrySetSpriteFlip(targetTransform.position.x < GetTransform().position.x);
        }
    }

    protected override void GetNeighbors(List<Unit> neighbors)
    {
        neighbors.Clear();
        // Fills the shared _neighbors buffer from EnemyManager and copies it, so only enemies
        // count as neighbors for separation.
        EnemyManager.Instance.GetNeighbors(GetTransform().position, _neighbors);

        foreach (Enemy n in _neighbors)
        {
            neighbors.Add(n);
        }

    }

    /// <summary>
    /// Healers collect healing targets instead; others collect live defenders, the base target and
    /// opposing traps within range.
    /// </summary>
    protected override void GetUnitsInRange(float range, List<Damagable> unitsInRange)
    {
        if (HasDamageType(DamageType.Healing))
        {
            GetHealingTargetsInRange(GetTransform().position, range, unitsInRange);
            return;
        }

        unitsInRange.Clear();

        Vector2 position = GetTransform().position;
        float sqrRange = range * range;

        if (DefenderManager.Instance != null)
        {
            // The spatial query is coarse, so each defender is checked again against the squared
            // range.
            UnitSpatialWorld.GetInRange(position, Mathf.Abs(range), rangeDefenders);
            foreach (Defender defender in rangeDefenders)
            {
                if (defender == null || !defender.IsAlive() || defender.GetTransform() == null)
                {
                    continue;
                }

                if ((UnitSpatialWorld.Position(defender) - position).sqrMagnitude <= sqrRange)
                {
                    unitsInRange.Add(defender);
                }
            }
        }

        if (GameManager.Instance != null && GameManager.Instance.TryGetBaseTarget(Faction, out Damagable targetBase))
        {
            Transform baseTransform = targetBase.GetTransform();
            if (baseTransform != null && ((Vector2)baseTransform.position - position).sqrMagnitude <= sqrRange)
            {
                unitsInRange.Add(targetBase);
            }
        }

        TargetableTrap.GetOpposingTrapsInRange(Faction, GetTransform().position, range, unitsInRange);
    }


    protected override float GetSeparationRadius()
    {
        return separationRadius;
    }

    protected override float GetSeparationStrength()
    {
        return separationStrength;
    }

    /// <summary>
    /// Keeps the target only while it has a transform, is alive, is targetable and can be attacked.
    /// Outside the perimeter it searches only for defenders in the same cell and nearby traps;
    /// inside it uses the best defender and the closest trap.
    /// </summary>
    private void UpdateTargeting()
    {
        bool hasValidTarget = TryGetTargetTransform(target, out Transform targetTransform) && target.IsAlive() &&
                              (target is not Unit targetUnit || targetUnit.CanBeTargeted) &&
                              CanUseAttackAgainst(target);

        if (!hasValidTarget)
        {
            target = null;
            targetDefender = null;
            targetTransform = null;
        }

        if (HasDamageType(DamageType.Healing))
        {
            targetDefender = null;

            // A healer retargets when its target is not a FactionUnit with hits left or is out of
            // attack reach.
            if (target is not FactionUnit injuredTarget || injuredTarget.currentHits <= 0 || !CanAttackTarget(targetTransform))
            {
                target = GetClosestHealingTarget(GetTransform().position, targetRange);
            }

            return;
        }

        if (!insidePerimeter)
        {
            // Outside the perimeter, targets are searched only when the manager moves the enemy
            // inside or when a search is due and no valid target is held.
            insidePerimeter = EnemyManager.Instance.UpdateEnemyPerimeterState(this);

            if (!insidePerimeter)
            {
                if (hasValidTarget || !IsTargetSearchDue())
                {
                    return;
                }

                targetDefender = DefenderManager.Instance.GetClosestDefenderInSameCell(GetTransform().position);
                TargetableTrap closestTrap = TargetableTrap.GetClosestOpposingTrap(Faction, GetTransform().position, targetRange);
                target = GetClosestTarget(targetDefender, closestTrap);

                if (!target.IsNull())
                {
                    if (target != (Damagable)targetDefender)
                    {
                        targetDefender = null;
                    }

                    // Finding a target outside the perimeter reports the enemy to the manager with
                    // the flag set, but insidePerimeter stays false here.
                    EnemyManager.Instance.UpdateEnemyPerimeterState(this, true);
                }

                return;
            }
        }
        else if (hasValidTarget && preferredTargetType != UnitTargetType.None)
        {
            // Dropping the target leaves the base check below for this frame and a full search for
            // the next one.
            if (target.GetUnitTargetType() != preferredTargetType && Time.time >= nextPreferredRetargetTime)
            {
                target = null;
                targetDefender = null;

                nextPreferredRetargetTime = Time.time + preferredRetargetInterval;
            }
        }
        else if (!hasValidTarget)
        {
            if (!IsTargetSearchDue())
            {
                return;
            }

            targetDefender = null;
            target = null; // let the preferred-fallback below decide (e.g. attempt the base even within max range)

            targetDefender = DefenderManager.Instance.GetBestDefenderTarget(GetTransform().position, targetRange, optimalDistance, preferredTargetType);

            if (targetDefender != null)
            {
                target = targetDefender;
            }

            TargetableTrap closestTrap = TargetableTrap.GetClosestOpposingTrap(Faction, GetTransform().position, targetRange);
            target = GetClosestTarget(target, closestTrap);

            if (target != (Damagable)targetDefender)
            {
                targetDefender = null;
            }
        }

        // Within 1 + attackRange of the opposing base, or when preferring Base, the base replaces
        // any non-defender target, such as a trap.
        if (preferredTargetType == UnitTargetType.Base || GetDistanceToOpposingBase(GetTransform().position) <= 1f + attackRange)
        {
            if (targetDefender == null && GameManager.Instance.TryGetBaseTarget(Faction, out Damagable baseTarget) && CanUseAttackAgainst(baseTarget))
            {
                target = baseTarget;
            }
        }
    }

    public override void Die(Vector2 hitDirection)
    {
        if (deathReported)
        {
            return;
        }

        deathReported = true;

        // The death position is read before base.Die so fire spread, flames, popcorn explosions,
        // the kill report and the corpse all use it.
        Vector3? deathPosition = GetTransform().position;
        TrySpreadFireOnDeath();
        if (IsOnFire)
        {
            FlameManager.Instance?.TrySpawnFromBurningEnemy(deathPosition.Value);
        }
        PopcornExplosionHandler.TryExplode(this, deathPosition.Value);
        EnemyManager.Instance.Unregister(this);
        GameManager.Instance.EnemyKilled(this, deathPosition.GetValueOrDefault(), KillingAttackInformation);
        base.Die(hitDirection);

        // A corpse spawns only if the game is not over, an EnemyType is set and Random.value is
        // below the chance: with 0.25, a roll of 0.1 spawns and 0.3 does not.
        if (GameManager.Instance.isGameOver || EnemyType == null || necroCorpseChance <= UnityEngine.Random.value)
        {
            return;
        }

        DefenderManager.Instance?.SpawnNecroCorpse(EnemyType, deathPosition.Value);
    }

    internal bool IsBurning => IsOnFire;
    internal int ActiveBurnDamage => ActiveFireDamage;
    internal AttackInformation ActiveBurnAttackInformation => ActiveFireAttackInformation;

    /// <summary>
    /// If first lacks a live transform, second is returned unchecked; if only second lacks one,
    /// first wins, and equal distances keep first.
    /// </summary>
    private Damagable GetClosestTarget(Damagable first, Damagable second)
    {
        if (!first.TryGetAliveTransform(out Transform firstTransform))
        {
            return second;
        }

        if (!second.TryGetAliveTransform(out Transform secondTransform))
        {
            return first;
        }

        Vector2 position = GetTransform().position;
        float firstDistance = ((Vector2)firstTransform.position - position).sqrMagnitude;
        float secondDistance = ((Vector2)secondTransform.position - position).sqrMagnitude;

        return secondDistance < firstDistance ? second : first;
    }

    /// <summary>
    /// Only burns caused by a defender attack can spread, and only when the spread chance roll
    /// succeeds.
    /// </summary>
    private void TrySpreadFireOnDeath()
    {
        float spreadChance = FireResearchApplicator.GetSpreadChance(GameManager.Instance.research);
        if (!IsOnFire || ActiveFireAttackInformation == null || !IsDefenderAttack(ActiveFireAttackInformation) || spreadChance <= 0f || UnityEngine.Random.value >= spreadChance || EnemyManager.Instance == null)
        {
            return;
        }

        EnemyManager.Instance.GetEnemiesInRange(GetTransform().position, fireSpreadRange, _neighbors);
        // Iterates backwards so RemoveAt does not skip entries.
        for (int index = _neighbors.Count - 1; index >= 0; index--)
        {
            Enemy enemy = _neighbors[index];
            if (enemy == null || enemy == this || !enemy.IsAlive() || enemy.immuneToFire)
            {
                _neighbors.RemoveAt(index);
            }
        }

        if (_neighbors.Count == 0)
        {
            return;
        }

        // A partial Fisher-Yates shuffle picks up to three distinct random neighbours, e.g. 3 of 5
        // candidates, or both of 2.
        int spreadCount = Mathf.Min(3, _neighbors.Count);
        for (int index = 0; index < spreadCount; index++)
        {
            int swapIndex = UnityEngine.Random.Range(index, _neighbors.Count);
            (_neighbors[index], _neighbors[swapIndex]) = (_neighbors[swapIndex], _neighbors[index]);
            _neighbors[index].TrySetOnFire(ActiveFireDamage, ActiveFireAttackInformation);
        }
    }


    /// <summary>
    /// A cursed-king hand can handle the hit itself; otherwise being hit places the enemy inside
    /// the perimeter.
    /// </summary>
    public override bool TakeDamage(int amount, Vector2 hitDirection, AttackType attackType = AttackType.Normal, float knockbackMultiplier = 0.2f, AttackInformation attackInformation = null)
    {
        if (cursedKingBossBehaviour != null &&
            cursedKingBossBehaviour.TryHandleHandDamage(amount, hitDirection, attackType, knockbackMultiplier, attackInformation, out bool handHandledDamage))
        {
            return handHandledDamage;
        }

        if (!insidePerimeter)
        {
            insidePerimeter = EnemyManager.Instance.UpdateEnemyPerimeterState(this, true);
        }

        if (!AttackHasDamageType(attackInformation, DamageType.Healing))
        {
            // After every boss or the crowned boss is defeated, non-healing hits deal twice
            // maxHits.
            if (GameManager.Instance.WasAllBossesDefeated() || GameManager.Instance.WasCrownedBossDefeated())
            {
                amount = maxHits * 2;
            }
        }

        return base.TakeDamage(amount, hitDirection, attackType, knockbackMultiplier, attackInformation);
    }

    /// <summary>
    /// Moves the schedule to the first slot after now on the same grid, keeping the phase: next
    /// 1.0, interval 0.5 and time 1.7 give floor(1.4)+1 = 2 steps, so next becomes 2.0.
    /// </summary>
    private bool IsTargetSearchDue()
    {
        if (Time.time < nextOutsideTargetSearchTime)
        {
            return false;
        }

        float interval = Mathf.Max(0.05f, outsideTargetSearchInterval);
        nextOutsideTargetSearchTime += (Mathf.Floor((Time.time - nextOutsideTargetSearchTime) / interval) + 1f) * interval;
        return true;
    }

    public override void ResetTarget()
    {
        target = null;
        targetDefender = null;
        base.ResetTarget();
    }

    /// <summary>
    /// Search radius for defenders, traps and healing targets; optimalDistance is passed to
    /// GetBestDefenderTarget.
    /// </summary>
    public float targetRange = 5f;
    public float optimalDistance = 3f;

    [Min(0f)]
    public float fireSpreadRange = 2f;

    /// <summary>
    /// Reused buffers; _neighbors serves both GetNeighbors and fire spreading, so each call
    /// overwrites it.
    /// </summary>
    private readonly List<Defender> rangeDefenders = new(32);
    private readonly List<Enemy> _neighbors = new(32);
}
