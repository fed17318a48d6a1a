/*
 * Drives one defender unit each frame by choosing a target, steering and moving. UpdateUnitAttack
 * drops targets that are no longer valid and searches for new ones on a cooldown. Healers follow a
 * separate path that picks a friendly Defender instead. ComputeDesiredDirection blends several
 * pulls into one steering vector: toward the target, toward or away from the anchor, out of the
 * own-base centre, and away from crowding neighbours. It damps that vector to zero while the unit
 * settles idle. Both paths read and write the same targetEnemy, healingTarget, forceReturnToAnchor
 * and softReturnToAnchor fields, so a forced return set while steering also clears the targets
 * used for attacking. The anchor is the own base, or the world cursor position while
 * cursor-following is active.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Start layers research, knight upgrade, progression and biome onto the stats of the base
/// FactionUnit, in that order. Die may queue a necro corpse that respawns the same defenderType.
/// </summary>
public class Defender : FactionUnit
{
    /// <summary>
    /// Decides whether a Banner can be hidden from enemies, whether an Archer can split volleys,
    /// the Ranged or Melee target type, and which type a necro corpse respawns as.
    /// </summary>
    public DefenderType defenderType;
    /// <summary>
    /// Start applies the knight upgrade only when DefenderStatCalculator also reports the type as
    /// upgradable.
    /// </summary>
    public bool upgraded;
    /// <summary>
    /// Needed for cursor-following but not enough on its own, since the global knight logic must
    /// also be Cursor.
    /// </summary>
    public bool canFollowMouseCursor;

    /// <summary>
    /// Spawned once in Start, and only if SetClone(true) was called before then.
    /// </summary>
    public ParticleSystem cloneEffect;
    public ParticleSystem upgradeEffect;

    /// <summary>
    /// Radius of the ring kept around the anchor, with a dead band of 0.1 on each side (1.4 to 1.6
    /// by default). It is also the zone around the own base that pushes units outward, and the base
    /// of anchorReturnRadius.
    /// </summary>
    public float preferredBaseRadius = 1.5f;
    /// <summary>
    /// Outside cursor mode, a target farther than this from the defender is dropped. Rush-mode base
    /// targeting uses the larger of this and maxAttackDistance.
    /// </summary>
    public float maxTargetDistance = 8f;
    /// <summary>
    /// Beyond this distance from the own base no new enemy search runs, and in defend mode the unit
    /// is forced to return.
    /// </summary>
    public float maxDistanceFromBase = 8f;

    /// <summary>
    /// Scaled by the two idle multipliers below for crowding checks. With the defaults that gives
    /// 0.4 to settle and 0.325 to wake.
    /// </summary>
    public float separationRadius = 0.5f;
    /// <summary>
    /// Scales both the cached neighbour separation and the outward push away from the own-base
    /// centre.
    /// </summary>
    public float separationStrength = 3f;

    /// <summary>
    /// Compared against the squared length of the steering vector and against the plain magnitude
    /// in UpdateUnitMove. With 0.06, vectors shorter than 0.06 yield no movement.
    /// </summary>
    public float steeringStopThreshold = 0.06f;

    [Header("Idle Settling")]
    [Min(0f)] public float idleSettleDuration = 0.3f;
    /// <summary>
    /// The settle radius is larger than the wake radius, which gives hysteresis: a settled unit
    /// stays still until a neighbour comes closer than the distance it needed to be clear of to
    /// settle.
    /// </summary>
    [Range(0f, 1f)] public float idleSettleCrowdingRadiusMultiplier = 0.8f;
    [Range(0f, 1f)] public float idleWakeCrowdingRadiusMultiplier = 0.65f;

    /// <summary>
    /// Cursor-mode target range, accepted if met from either the cursor or the defender itself.
    /// </summary>
    public float maxCursorTargetDistance = 8f;
    /// <summary>
    /// Cursor-mode counterpart of maxDistanceFromBase, measured from the cursor anchor for forced
    /// return and from the own base for search gating.
    /// </summary>
    public float maxCursorDistanceFromBase = 12f;

    // Enemy targeting
    private readonly List<Enemy> rangeEnemies = new List<Enemy>(32);
    /// <summary>
    /// Drops duplicates from a single spatial query in GetEnemiesInArcherRange.
    /// </summary>
    private readonly HashSet<Enemy> distinctEnemies = new HashSet<Enemy>();
    /// <summary>
    /// This and the following lists are reused buffers and are cleared before each fill.
    /// </summary>
    private readonly List<Enemy> _multiTargets = new List<Enemy>(32);
    private readonly List<ProjectileAssignment> _assignments = new List<ProjectileAssignment>(16);
    private readonly List<Defender> _neighbors = new List<Defender>(32);
    /// <summary>
    /// In cursor mode the current target's distance to the cursor is checked once per second.
    /// </summary>
    private const float CursorTargetDistanceCheckInterval = 1f;
    /// <summary>
    /// Squared value, so 2 world units. A target 2.5 units from the cursor gives 6.25 &gt; 4 and is
    /// dropped at the next check.
    /// </summary>
    private const float CursorTargetResetDistanceSqr = 4f;
    private Enemy targetEnemy;
    private Defender healingTarget;

    /// <summary>
    /// Only kept true in defend mode or cursor mode. While it is set, no new targets are searched
    /// and steering heads to the anchor.
    /// </summary>
    private bool forceReturnToAnchor = false;
    private bool isDefendMode = false;
    /// <summary>
    /// Set when a target is acquired or the unit strays beyond anchorReturnRadius. Cleared once the
    /// unit reaches the ring's dead band or the friendly idle radius.
    /// </summary>
    private bool softReturnToAnchor = true;

    public float getClosestTargetCooldown = 0.5f;
    /// <summary>
    /// Counts down to the next allowed target search. Every search resets it to
    /// getClosestTargetCooldown, whether or not it found anything.
    /// </summary>
    private float getClosestTargetTimer = 0f;
    private float cursorTargetDistanceCheckTimer = 0f;

    bool clone = false;

    /// <summary>
    /// A Banner is untargetable only when InvisibleBanner has been researched. Any missing
    /// GameManager or research leaves it targetable.
    /// </summary>
    public override bool CanBeTargeted => defenderType != DefenderType.Banner
                                          || GameManager.Instance == null
                                          || GameManager.Instance.research == null
                                          || !GameManager.Instance.research.GetBool(Research.InvisibleBanner);

    protected override UnitFaction DefaultFaction => UnitFaction.Defender;

    /// <summary>
    /// Time spent uncrowded while idle. It only advances when no navigation goal is present.
    /// </summary>
    float idleSettleTimer;
    /// <summary>
    /// Once true, ComputeDesiredDirection returns zero until a goal appears or a neighbour crowds
    /// within the wake radius.
    /// </summary>
    bool idleSettled;

    /// <summary>
    /// One archer shot group: the enemy and how many projectiles are sent at it.
    /// </summary>
    private struct ProjectileAssignment
    {
        public Enemy enemy;
        public int projectiles;

        public ProjectileAssignment(Enemy enemy, int projectiles)
        {
            this.enemy = enemy;
            this.projectiles = projectiles;
        }
    }

    /// <summary>
    /// Registration with DefenderManager is skipped when no manager instance exists at enable time.
    /// </summary>
    private void OnEnable()
    {
        DefenderManager.Instance?.Register(this);
        EntityGameObjectMapper.RegisterGameObject(gameObject);
    }
    private void OnDisable()
    {
        DefenderManager.Instance.Unregister(this);
        EntityGameObjectMapper.UnregisterGameObject(gameObject);
    }
    /// <summary>
    /// The order matters because each step adjusts stats left by the one before. Defend mode is
    /// read once here, so later level-mode changes are not picked up.
    /// </summary>
    public override void Start()
    {
        base.Start();
        var research = GameManager.Instance.research;

        DefenderResearchApplicator.Apply(this, research);

        if (defenderType == DefenderType.Banner)
        {
            // Passing true includes inactive child auras, so they also get the current research.
            Aura[] auras = GetComponentsInChildren<Aura>(true);
            foreach (var aura in auras) aura.UpdateResearch(research);
        }
        if (upgraded && DefenderStatCalculator.IsUpgradableKnight(defenderType))
        {
            DefenderStatCalculator.ApplyKnightUpgrade(this);

            if (upgradeEffect != null)
                EffectPool.Spawn(upgradeEffect, upgradeEffect.transform.position, upgradeEffect.transform.rotation, "Defender.Upgrade");
        }

        // Defender progression bonuses (applied at spawn)
        DefenderProgressionApplicator.Apply(this, GameManager.Instance.defenderProgress);

        if (clone && cloneEffect != null)
            EffectPool.Spawn(cloneEffect, cloneEffect.transform.position, cloneEffect.transform.rotation, "Defender.Clone");

        UnitBiomeApplicator.ApplyCurrentBiome(this);

        softReturnToAnchor = true;
        // Cached for CanForceReturnToAnchor and for ComputeDesiredDirection.
        isDefendMode = GameManager.Instance.GetCurrentLevelMode() == LevelMode.Defend;
    }

    // === Angriff ===
    public override void UpdateUnitAttack()
    {
        // Keeps a forced return from lingering once neither defend mode nor cursor mode applies.
        if (!CanForceReturnToAnchor())
            forceReturnToAnchor = false;

        // Units that may not target enemies lose both targets but still tick their attack timer
        // and may attack untargeted.
        if (!AllowsEnemyTargeting())
        {
            targetEnemy = null;
            healingTarget = null;
            attackTimer -= Time.deltaTime;
            TryUntargetedAttack();
            return;
        }

        // Healers take the separate friendly-target path and skip enemy selection entirely.
        if (HasDamageType(DamageType.Healing))
        {
            UpdateHealingAttack();
            return;
        }

        // --- Timer ---
        if (getClosestTargetTimer > 0)
            getClosestTargetTimer -= Time.deltaTime;

        // --- Gültigkeit prüfen ---
        bool followingMouse = IsFollowingMouseCursor();
        // While following the cursor, a target left more than 2 units from the cursor is dropped.
        // The search timer is zeroed so a new search can run in this same frame.
        if (followingMouse && targetEnemy != null)
        {
            cursorTargetDistanceCheckTimer -= Time.deltaTime;
            if (cursorTargetDistanceCheckTimer <= 0f)
            {
                cursorTargetDistanceCheckTimer = CursorTargetDistanceCheckInterval;

                Transform targetTransform = targetEnemy.GetTargetTransform();
                if (targetTransform == null || ((Vector2)targetTransform.position - GetAnchorPosition()).sqrMagnitude > CursorTargetResetDistanceSqr)
                {
                    targetEnemy = null;
                    getClosestTargetTimer = 0f;
                }
            }
        }
        else
        {
            // Outside cursor mode the check timer stays zero. Acquiring a target in cursor mode
            // sets it to the full interval.
            cursorTargetDistanceCheckTimer = 0f;
        }

        if (targetEnemy != null)
        {
            // Any of these drops the target: dead, untargetable, without a transform, beyond
            // range, or rejected by CanAttackTarget.
            if (!targetEnemy.IsAlive() || !targetEnemy.CanBeTargeted || targetEnemy.GetTargetTransform() == null || IsTargetTooFar(targetEnemy) || !CanAttackTarget(targetEnemy.GetTargetTransform()))
            {
                targetEnemy = null;
            }
        }

        // --- Forced Return -> kein neues Ziel suchen ---
        if (forceReturnToAnchor)
        {
            // During a forced return the unit neither searches nor attacks. Steering has already
            // cleared the targets.
            return;
        }

        // --- Kein Ziel → neues suchen, limitiert durch Timer ---
        if (targetEnemy == null && getClosestTargetTimer <= 0)
        {
            Vector2 defenderPosition = GetTransform().position;
            if (GetDistanceToOwnBase(defenderPosition) > (IsFollowingMouseCursor() ? maxCursorDistanceFromBase : maxDistanceFromBase))
            {
                // Returns before the attack timer is ticked, so a unit beyond the allowed distance
                // from its own base does nothing attack-related this frame.
                return;
            }

            targetEnemy = GetClosestTarget(GetTransform().position, out bool targetWasTooFar);
            getClosestTargetTimer = getClosestTargetCooldown;

            if (followingMouse && targetEnemy != null)
            {
                cursorTargetDistanceCheckTimer = CursorTargetDistanceCheckInterval;
            }
            // A fresh target re-enables the soft return, so the unit heads back toward the anchor
            // once the target is gone.
            if (targetEnemy != null)
                softReturnToAnchor = true;
        }

        if (targetEnemy == null)
        {
            attackTimer -= Time.deltaTime;

            // Only in Rush mode, and only within range, can the enemy base stand in for a missing
            // enemy target.
            if (TryGetEnemyBaseTarget(out Damagable enemyBase))
            {
                TrySetSpriteFlip(enemyBase.GetTransform().position.x < GetTransform().position.x);
                TryAttack(enemyBase.GetTransform(), enemyBase);
                return;
            }

            TryUntargetedAttack();
            return;
        }

        attackTimer -= Time.deltaTime;

        TrySetSpriteFlip(targetEnemy.GetTargetTransform().position.x < GetTransform().position.x);

        // Split volleys apply to Archers only. All other types fire every projectile through the
        // single-target TryAttack.
        int projectileCount = GetProjectileCount();

        if (defenderType == DefenderType.Archer && projectileCount > 1)
        {
            // The archer path checks cooldown and attack state itself, because it calls TryAttack
            // several times and then sets the timer once.
            if (attackTimer > 0f || attackInProgress) return;

            BuildProjectileAssignments(_assignments, projectileCount);

            // With at most one assignment the normal single-target path is used instead.
            if (_assignments.Count <= 1)
            {
                TryAttack(targetEnemy.GetTargetTransform(), targetEnemy.GetTargetDamagable());
                return;
            }

            for (int i = 0; i < _assignments.Count; i++)
            {
                ProjectileAssignment a = _assignments[i];
                // Assignments whose enemy died or lost its transform since the list was built are
                // skipped. Their projectiles are not moved to another enemy.
                if (a.enemy == null || !a.enemy.IsAlive() || a.enemy.GetTargetTransform() == null)
                    continue;
                TryAttack(a.enemy.GetTargetTransform(), a.enemy.GetTargetDamagable(), a.projectiles);
            }
            // Set only after every assignment has fired, so all shots belong to one volley.
            attackTimer = attackCooldown;
            attackInProgress = true;
            return;
        }

        // Standard (ein oder mehrere Projektile auf dasselbe Ziel)
        TryAttack(targetEnemy.GetTargetTransform(), targetEnemy.GetTargetDamagable());
    }

    /// <summary>
    /// Gives one projectile to each of the nearest enemies in the archer band and adds any surplus
    /// to the nearest one. With 3 projectiles and 2 enemies, the nearest gets 2 and the other gets
    /// 1. With 2 projectiles and 5 enemies, the two nearest get 1 each.
    /// </summary>
    private void BuildProjectileAssignments(List<ProjectileAssignment> output, int projectileCount)
    {
        output.Clear();
        if (projectileCount <= 0) return;

        GetEnemiesInArcherRange(_multiTargets);
        if (_multiTargets.Count == 0) return;

        // The current target is added even if it lies outside the band. After sorting, it only
        // receives projectiles if it is among the nearest.
        if (targetEnemy != null && targetEnemy.IsAlive() && targetEnemy.GetTargetTransform() != null)
        {
            bool present = false;
            for (int i = 0; i < _multiTargets.Count; i++)
                if (_multiTargets[i] == targetEnemy) { present = true; break; }
            if (!present) _multiTargets.Add(targetEnemy);
        }

        Vector2 myPos = GetTransform().position;
        // Sorted by squared distance from this defender, not from the anchor.
        _multiTargets.Sort((a, b) =>
        {
            float da = ((Vector2)a.GetTargetTransform().position - myPos).sqrMagnitude;
            float db = ((Vector2)b.GetTargetTransform().position - myPos).sqrMagnitude;
            return da.CompareTo(db);
        });

        int uniqueCount = Mathf.Min(projectileCount, _multiTargets.Count);
        for (int i = 0; i < uniqueCount; i++)
            output.Add(new ProjectileAssignment(_multiTargets[i], 1));

        int overflow = projectileCount - uniqueCount;
        if (overflow > 0 && output.Count > 0)
        {
            // ProjectileAssignment is a struct, so the changed copy has to be written back into
            // the list.
            var first = output[0];
            first.projectiles += overflow;
            output[0] = first;
        }
    }

    /// <summary>
    /// Collects targetable, unmounted enemies whose distance lies between attackRange and
    /// maxAttackDistance. An enemy outside the perimeter still counts if its rider is alive,
    /// targetable and inside the perimeter.
    /// </summary>
    private void GetEnemiesInArcherRange(List<Enemy> results)
    {
        results.Clear();
        distinctEnemies.Clear();
        Vector2 my = UnitSpatialWorld.Position(this);

        // rangeEnemies is shared with GetUnitsInRange and GetClosestTarget, and each call
        // overwrites what the previous one left.
        UnitSpatialWorld.GetInRange(my, Mathf.Abs(maxAttackDistance), rangeEnemies);

        float innerSq = attackRange * attackRange;
        float outerSq = maxAttackDistance * maxAttackDistance;

        foreach (var enemy in rangeEnemies)
        {
            if (enemy.IsMounted || !enemy.CanBeTargeted) continue;
            bool inPerimeter = EnemyManager.Instance.IsInPerimeter(enemy);
            if (!inPerimeter && enemy.GetRider() is Enemy rider)
                inPerimeter = rider.IsAlive() && rider.CanBeTargeted && EnemyManager.Instance.IsInPerimeter(rider);
            if (!inPerimeter) continue;
            var t = enemy.GetTargetTransform();
            if (t == null) continue;
            float dSq = ((Vector2)t.position - my).sqrMagnitude;
            if (dSq < innerSq || dSq > outerSq) continue;
            if (!distinctEnemies.Add(enemy)) continue;
            results.Add(enemy);
        }
    }
    /// <summary>
    /// Returns a unit vector that keeps the unit at the midpoint of its attack band, or zero. With
    /// attackRange 1 and maxAttackDistance 3 the ideal distance is 2: at 3.5 the unit moves toward
    /// the target, at 1 it moves away, and within 0.05 of 2 it holds still.
    /// </summary>
    Vector2 getDesiredTowardsEnemyTarget()
    {
        Vector2 pos = GetTransform().position;
        Transform targetTransform = HasDamageType(DamageType.Healing)
            ? healingTarget?.GetTransform()
            : targetEnemy?.GetTargetTransform();

        if (targetTransform == null)
            return Vector2.zero;

        Vector2 toTarget = (Vector2)targetTransform.position - pos;
        Vector2 desired = Vector2.zero;

        float dist = toTarget.magnitude;
        float idealDistance = (attackRange + maxAttackDistance) * 0.5f;
        if (Mathf.Abs(dist - idealDistance) > 0.05f)
        {
            desired += toTarget.normalized * (dist < idealDistance ? -1f : 1f);
        }

        return desired;
    }

    /// <summary>
    /// Returns a unit vector toward the anchor when outside the ring, away from it when inside, or
    /// zero in the dead band. Reaching the dead band ends the soft return.
    /// </summary>
    Vector2 getDesiredTowardsAnchor()
    {
        Vector2 pos = GetTransform().position;
        Vector2 anchor = GetAnchorPosition();
        Vector2 desired = Vector2.zero;

        Vector2 toBase = anchor - pos;
        float baseDistSq = toBase.magnitude;
        if (baseDistSq > preferredBaseRadius + 0.1f)
        {
            desired += toBase.normalized;
        }
        else if (baseDistSq < preferredBaseRadius - 0.1f)
        {
            Vector2 awayDown;
            if (toBase.magnitude < 0.01f) 
            {
                // When standing almost on the anchor there is no direction to push along, so a
                // random one is picked.
                toBase = new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f));
            }
            awayDown = -toBase.normalized;
            desired += awayDown;
        }
        else
        {
            softReturnToAnchor = false;
        }

        return desired;
    }

    /// <summary>
    /// Uses the own base rather than the cursor anchor. Inside preferredBaseRadius it returns an
    /// outward push of length separationStrength, and zero outside. An exact overlap with the base
    /// gets a random outward direction.
    /// </summary>
    Vector2 GetDesiredAwayFromOrigin()
    {
        Vector2 pos = GetTransform().position;
        Vector2 originPos = GetOwnBasePosition();
        Vector2 desired = Vector2.zero;

        Vector2 offset = pos - originPos;
        float distanceToCenter = offset.magnitude;

        if (distanceToCenter < preferredBaseRadius)
        {
            if (offset.sqrMagnitude < 0.0001f)
            {
                offset = Random.insideUnitCircle.normalized;
            }

            Vector2 outward = offset.normalized;
            desired += outward * separationStrength;

            float outwardDot = Vector2.Dot(desired, outward);
            if (outwardDot < 0f)
            {
                desired -= outward * outwardDot;
            }
        }

        return desired;
    }

    /// <summary>
    /// Picks one main pull in priority order: friendly centre idle, then forced return, then a live
    /// target, then soft return. It then updates the return flags from the current distance and
    /// adds the outward push and separation. Idle settling may zero the result, and the final
    /// vector is cut to zero below the stop threshold or clamped to length 1.
    /// </summary>
    protected override Vector3 ComputeDesiredDirection()
    {
        Vector2 pos = GetTransform().position;
        Vector2 anchor = GetAnchorPosition();

        Vector2 desired = Vector2.zero;
        bool isFriendly;
        Vector2 targetRadiusRange;
        // When this reports true, the unit idles inside the returned radius band around the anchor
        // and skips the outward push from the base centre.
        isFriendly = TryGetCenterIdleRadiusRange(out targetRadiusRange);
        bool isFriendlyCenterIdle = targetEnemy == null && healingTarget == null && isFriendly;

        bool followMouse = IsFollowingMouseCursor();
        bool canForceReturn = followMouse || isDefendMode;

        if (!canForceReturn)
            forceReturnToAnchor = false;

        // In cursor mode this is just preferredBaseRadius. Otherwise it is 3 larger, 4.5 with the
        // defaults, so the own-base zone tolerates more wandering.
        float anchorReturnRadius = preferredBaseRadius + (followMouse ? 0f : 3f);
        float maxDistanceFromRelevantBase = followMouse ? maxCursorDistanceFromBase : maxDistanceFromBase;

        if (isFriendlyCenterIdle)
        {
            desired += GetDesiredTowardsRadiusRange(anchor, targetRadiusRange);
            float maxRadius = Mathf.Max(targetRadiusRange.x, targetRadiusRange.y);
            if (Vector2.Distance(pos, anchor) <= maxRadius)
            {
                forceReturnToAnchor = false;
                softReturnToAnchor = false;
            }
        }
        else if (forceReturnToAnchor)
        {
            // --- Wenn wir in der Nähe der Base sind → Stop ---
            if (Vector2.Distance(pos, anchor) < anchorReturnRadius)
            {
                // Arriving near the anchor also clears the targets, so the attack path does not
                // resume a chase toward a stale target.
                forceReturnToAnchor = false;
                targetEnemy = null;
                healingTarget = null;
            }

            // Immer Richtung Base wenn außerhalb der Grenze
            desired += getDesiredTowardsAnchor();
        }
        else if (targetEnemy != null || healingTarget != null)
        {
            // A live target overrides the soft return but not a forced one.
            desired += getDesiredTowardsEnemyTarget();
        }
        else if (softReturnToAnchor)
        {
            desired += getDesiredTowardsAnchor();
        }

        // Soft Return Check
        if (Vector2.Distance(pos, anchor) > anchorReturnRadius)
        {
            // Re-arms the soft return whenever the unit is outside the return radius, including
            // while it chases a target, so it heads home once the target is gone.
            softReturnToAnchor = true;
        }

        if (canForceReturn && Vector2.Distance(pos, anchor) > maxDistanceFromRelevantBase)
        {
            // Takes effect in the next frame's branch choice. Clearing the targets here also stops
            // UpdateUnitAttack from searching until the unit gets back.
            forceReturnToAnchor = true;
            targetEnemy = null;
            healingTarget = null;
        }

        if (!isFriendly)
        {
            // Units in the friendly idle band skip the outward push, which would fight the band
            // steering.
            desired += GetDesiredAwayFromOrigin();
        }

        Vector2 separation = GetCachedSeparation() * separationStrength;

        // Any goal, or any main pull of meaningful length, cancels idle settling. Settling only
        // applies when separation is the only remaining force.
        bool navigationGoalPresent =
            targetEnemy != null || healingTarget != null || forceReturnToAnchor || softReturnToAnchor
            || desired.sqrMagnitude >= steeringStopThreshold * steeringStopThreshold;

        if (navigationGoalPresent)
        {
            ResetIdleSettling();
        }
        else if (idleSettled)
        {
            float wakeRadius = separationRadius * idleWakeCrowdingRadiusMultiplier;
            // A settled unit ignores weak separation. Only a neighbour inside the smaller wake
            // radius restarts movement.
            if (!HasNeighborWithin(pos, wakeRadius))
            {
                return Vector2.zero;
            }

            ResetIdleSettling();
        }
        else
        {
            float settleRadius = separationRadius * idleSettleCrowdingRadiusMultiplier;
            // A neighbour inside the settle radius restarts the settle countdown.
            if (HasNeighborWithin(pos, settleRadius))
            {
                idleSettleTimer = 0f;
            }
            else
            {
                idleSettleTimer += Time.deltaTime;
                float progress = idleSettleDuration <= 0f
                    ? 1f
                    : Mathf.Clamp01(idleSettleTimer / idleSettleDuration);
                // With a duration of 0.3, after 0.15 s the progress is 0.5, SmoothStep gives 0.5
                // and separation is halved. At progress 1 the unit stops and counts as settled.
                float damping = 1f - Mathf.SmoothStep(0f, 1f, progress);
                separation *= damping;

                if (progress >= 1f)
                {
                    idleSettled = true;
                    return Vector2.zero;
                }
            }
        }

        desired += separation;

        if (desired.sqrMagnitude < steeringStopThreshold * steeringStopThreshold)
        {
            return Vector2.zero;
        }

        return Vector2.ClampMagnitude(desired, 1f);
    }

    private void ResetIdleSettling()
    {
        idleSettled = false;
        idleSettleTimer = 0f;
    }

    private bool HasNeighborWithin(Vector2 position, float radius)
    {
        return UnitSpatialWorld.HasGroundNeighbor(this, position, radius);
    }

    /// <summary>
    /// Falls back to the own base when cursor mode is off or there is no main camera.
    /// </summary>
    private Vector2 GetAnchorPosition()
    {
        if (!IsFollowingMouseCursor() || Camera.main == null)
        {
            return GetOwnBasePosition();
        }

        return GetCursorPosition();
    }

    private Vector2 GetCursorPosition()
    {
        if (Camera.main == null)
        {
            return Vector2.zero;
        }

        // The screen cursor position is converted to world space and z is dropped.
        Vector3 worldPos = Camera.main.ScreenToWorldPoint(CursorPositionManager.Instance.GetCursorPosition());
        return new Vector2(worldPos.x, worldPos.y);
    }

    /// <summary>
    /// In cursor mode an enemy stays in range if it is close enough to either the cursor or the
    /// defender. Otherwise only the distance to the defender counts. A null enemy or a missing
    /// transform counts as too far.
    /// </summary>
    private bool IsTargetTooFar(Enemy enemy)
    {
        if (enemy == null || enemy.GetTargetTransform() == null)
        {
            return true;
        }

        Vector2 enemyPos = enemy.GetTargetTransform().position;
        float maxTargetDistanceSq = maxTargetDistance * maxTargetDistance;

        Vector2 selfPos = GetTransform().position;

        if (IsFollowingMouseCursor())
        {
            float maxCursorTargetDistanceSq = maxCursorTargetDistance * maxCursorTargetDistance;

            float distToCursor = (enemyPos - GetAnchorPosition()).sqrMagnitude;
            float distToDefender = (enemyPos - selfPos).sqrMagnitude;

            return Mathf.Min(distToCursor, distToDefender) > maxCursorTargetDistanceSq;
        }

        return (enemyPos - selfPos).sqrMagnitude > maxTargetDistanceSq;
    }

    /// <summary>
    /// Same rule for a bare transform, used for healing targets.
    /// </summary>
    private bool IsTargetTooFar(Transform targetTransform)
    {
        if (targetTransform == null)
        {
            return true;
        }

        float maxTargetDistance = IsFollowingMouseCursor() ? maxCursorTargetDistance : this.maxTargetDistance;
        Vector2 targetPos = targetTransform.position;
        Vector2 selfPos = GetTransform().position;

        if (!IsFollowingMouseCursor())
        {
            return (targetPos - selfPos).sqrMagnitude > maxTargetDistance * maxTargetDistance;
        }

        float distToCursor = (targetPos - GetAnchorPosition()).sqrMagnitude;
        float distToDefender = (targetPos - selfPos).sqrMagnitude;
        return Mathf.Min(distToCursor, distToDefender) > maxTargetDistance * maxTargetDistance;
    }

    // === Bewegung ===
    public override void UpdateUnitMove(Vector3 desired)
    {
        // Steering longer than 1 is treated as full speed, and shorter steering scales speed down.
        // A vector of length 0.5 moves at half speed, and below the stop threshold the unit stands
        // still and lastDesired is zeroed.
        float magnitude = Mathf.Clamp01(desired.magnitude);
        if (magnitude < steeringStopThreshold)
        {
            lastDesired = Vector3.zero;
            return;
        }

        Vector3 moveDirection = magnitude > 0.0001f
            ? desired / desired.magnitude
            : Vector3.zero;

        float speed = MovementSpeed * magnitude * GetAuraSpeedMultiplier();
        lastDesired = moveDirection * speed;

        SetPosition(GetTransform().position + lastDesired * GetMovementDeltaTime(), false);
    }

    /// <summary>
    /// Batch counterpart of UpdateUnitMove. It passes full speed and the stop threshold so the
    /// steering length can be applied to speed elsewhere.
    /// </summary>
    public override UnitMovementCommand CreateMovementCommand(int unitIndex, Vector3 desired)
    {
        return new UnitMovementCommand
        {
            unitIndex = unitIndex,
            position = (Vector2)GetTransform().position,
            desired = new Unity.Mathematics.float2(desired.x, desired.y),
            speed = MovementSpeed * GetAuraSpeedMultiplier(),
            deltaTime = GetMovementDeltaTime(),
            stopThreshold = steeringStopThreshold,
            currentSpeedMultiplier = 1f
        };
    }

    /// <summary>
    /// Combines Strength and Banner aura effects with player research. Research may be null when
    /// there is no GameManager.
    /// </summary>
    private float GetAuraSpeedMultiplier()
    {
        ResearchData research = GameManager.Instance != null ? GameManager.Instance.research : null;
        return AuraResearchApplicator.GetMovementSpeedMultiplier(
            IsAffectedByAuraType(AuraType.Strength),
            IsAffectedByAuraType(AuraType.Banner),
            applyPlayerResearch: true,
            research);
    }

    public override void ApplyMovementResult(UnitMovementResult result)
    {
        base.ApplyMovementResult(result);
    }

    public override void UpdateRiderFlip(Vector3 desired)
    {
        // --- Sprite flip
        TrySetSpriteFlip(desired.x < 0);
    }

    protected override void GetNeighbors(List<Unit> neighbors)
    {
        neighbors.Clear();
        // Only other defenders count as neighbours for separation.
        DefenderManager.Instance.GetNeighbors(GetTransform().position, _neighbors);
        foreach (var d in _neighbors)
            neighbors.Add(d);
    }

    /// <summary>
    /// Healers collect friendly healing targets. Other units collect living, targetable enemies
    /// within range and, in Rush mode, the enemy base when it is reachable.
    /// </summary>
    protected override void GetUnitsInRange(float range, List<Damagable> unitsInRange)
    {
        if (HasDamageType(DamageType.Healing))
        {
            GetHealingTargetsInRange(GetTransform().position, range, unitsInRange);
            return;
        }

        unitsInRange.Clear();

        if (EnemyManager.Instance == null)
            return;

        Vector2 myPos = GetTransform().position;
        float rangeSq = range * range;

        UnitSpatialWorld.GetInRange(myPos, Mathf.Abs(range), rangeEnemies);
        var enemiesInRange = rangeEnemies;
        for (int i = 0; i < enemiesInRange.Count; i++)
        {
            Enemy enemy = enemiesInRange[i];
            if (enemy == null || !enemy.IsAlive() || !enemy.CanBeTargeted || enemy.GetTransform() == null)
                continue;

            // Uses the position from UnitSpatialWorld for the exact distance test after the coarse
            // range query.
            if ((UnitSpatialWorld.Position(enemy) - myPos).sqrMagnitude <= rangeSq)
                unitsInRange.Add(enemy);
        }
        if (TryGetEnemyBaseTarget(out Damagable enemyBase))
        {
            unitsInRange.Add(enemyBase);
        }
    }

    protected override float GetSeparationRadius() => separationRadius;
    protected override float GetSeparationStrength() => separationStrength;

    /// <summary>
    /// Searches around the cursor in cursor mode and around the defender otherwise. If the closest
    /// enemy cannot be attacked, it scans a circle covering both points for the attackable enemy
    /// closest to that search point. With the defender at (0,0), the cursor at (6,0) and a range of
    /// 8, the scan is centred at (3,0) with radius 11.
    /// </summary>
    Enemy GetClosestTarget(Vector2 pos, out bool targetWasTooFar)
    {
        float maxTargetDistance = IsFollowingMouseCursor() ? maxCursorTargetDistance : this.maxTargetDistance;
        targetWasTooFar = false;
        Vector2? anchorPosition = IsFollowingMouseCursor() ? GetAnchorPosition() : (Vector2?)null;
        Enemy enemy = EnemyManager.Instance.GetClosestEnemyOptimized(
            anchorPosition ?? pos,
            maxTargetDistance,
            false,
            IsFollowingMouseCursor(),
            null,
            !canTargetFlying);
        if (IsTargetTooFar(enemy))
        {
            // The out value is only true when an enemy was found but lay out of range.
            targetWasTooFar = enemy != null;
            return null;
        }

        if (enemy != null && !CanAttackTarget(enemy.GetTargetTransform()))
        {
            enemy = null;
            float closestDistanceSq = float.PositiveInfinity;

            Vector2 relevantBaseCenter = anchorPosition ?? pos;
            Vector2 center = (pos + relevantBaseCenter) * 0.5f;
            float searchRadius = maxTargetDistance + Vector2.Distance(pos, relevantBaseCenter) * 0.5f;

            UnitSpatialWorld.GetInRange(center, searchRadius, rangeEnemies);

            var currentLevelEnemies = rangeEnemies;
            for (int i = 0; i < currentLevelEnemies.Count; i++)
            {
                Enemy candidate = currentLevelEnemies[i];
                if (candidate == null || !candidate.IsAlive() || !candidate.CanBeTargeted || candidate.GetTargetTransform() == null)
                    continue;
                // Ground-only units skip flying enemies unless the enemy ignores that restriction.
                if (!canTargetFlying && candidate.flying && !candidate.IgnoresFlyingTargetRestriction)
                    continue;
                if (IsTargetTooFar(candidate) || !CanAttackTarget(candidate.GetTargetTransform()))
                    continue;

                Vector2 candidateCenter = candidate.GetTargetTransform().position;
                float distanceSq = (candidateCenter - relevantBaseCenter).sqrMagnitude;
                if (distanceSq >= closestDistanceSq)
                    continue;

                closestDistanceSq = distanceSq;
                enemy = candidate;
            }
        }

        return enemy;
    }

    /// <summary>
    /// Mirrors the enemy path with a friendly target. A target at zero hits or out of range is
    /// dropped. Search results that are not Defenders become null through the cast. The attack
    /// timer ticks even when there is no target.
    /// </summary>
    void UpdateHealingAttack()
    {
        if (getClosestTargetTimer > 0)
            getClosestTargetTimer -= Time.deltaTime;

        if (healingTarget != null)
        {
            if (!healingTarget.IsAlive() || healingTarget.currentHits <= 0 || healingTarget.GetTransform() == null || IsTargetTooFar(healingTarget.GetTransform()) || !CanAttackTarget(healingTarget.GetTransform()))
            {
                healingTarget = null;
            }
        }

        if (forceReturnToAnchor)
        {
            return;
        }

        if (healingTarget == null && getClosestTargetTimer <= 0)
        {
            float defenderTargetDistance = IsFollowingMouseCursor()
                ? maxCursorTargetDistance
                : maxTargetDistance;

            healingTarget = GetClosestHealingTarget(GetTransform().position, defenderTargetDistance) as Defender;
            getClosestTargetTimer = getClosestTargetCooldown;

            if (healingTarget != null)
                softReturnToAnchor = true;
        }

        attackTimer -= Time.deltaTime;
        if (healingTarget == null)
            return;

        Transform target = healingTarget.GetTransform();
        TrySetSpriteFlip(target.position.x < GetTransform().position.x);

        TryAttack(target, healingTarget);
    }

    /// <summary>
    /// Only in Rush mode, and only when the living base lies within the larger of maxTargetDistance
    /// and maxAttackDistance. enemyBase is already set when CanAttackTarget then rejects it, yet
    /// the method returns false.
    /// </summary>
    bool TryGetEnemyBaseTarget(out Damagable enemyBase)
    {
        enemyBase = null;

        if (GameManager.Instance == null || GameManager.Instance.GetCurrentLevelMode() != LevelMode.Rush)
            return false;

        if (!GameManager.Instance.TryGetBaseTarget(Faction, out Damagable baseTarget)
            || baseTarget == null
            || !baseTarget.IsAlive()
            || baseTarget.GetTransform() == null)
        {
            return false;
        }

        float maxBaseTargetDistance = Mathf.Max(maxTargetDistance, maxAttackDistance);
        if (((Vector2)baseTarget.GetTransform().position - (Vector2)GetTransform().position).sqrMagnitude
            > maxBaseTargetDistance * maxBaseTargetDistance)
        {
            return false;
        }

        enemyBase = baseTarget;
        return CanAttackTarget(baseTarget.GetTransform());
    }

    /// <summary>
    /// Zeroing both timers lets the next update search at once, with no cooldown.
    /// </summary>
    public override void ResetTarget()
    {
        targetEnemy = null;
        healingTarget = null;
        getClosestTargetTimer = 0f;
        cursorTargetDistanceCheckTimer = 0f;
        base.ResetTarget();
    }

    /// <summary>
    /// Position, research and heal-aura state are read before base.Die runs. No corpse is rolled
    /// once the game is over.
    /// </summary>
    public override void Die(Vector2 hitDir)
    {
        Vector3 deathPos = GetTransform().position;
        ResearchData research = GameManager.Instance != null ? GameManager.Instance.research : null;

        bool healingAura = IsAffectedByAuraType(AuraType.Heal);

        DefenderManager.Instance.Unregister(this);

        base.Die(hitDir);

        if (GameManager.Instance.isGameOver)
            return;

        int necroLevel = research.GetLevel(Research.Necromance);
        // Each Necromance level adds 0.2 to the chance, capped at 1. A base chance of 0.1 at level
        // 2 gives 0.5 before the heal aura and research adjust it.
        float respawnChanceAfterDeath = Mathf.Clamp01(respawnChance + necroLevel * 0.2f);
        respawnChanceAfterDeath = AuraResearchApplicator.ResolveRespawnChance(
            respawnChanceAfterDeath,
            healingAura,
            research);

        if (Random.value < respawnChanceAfterDeath)
            DefenderManager.Instance.SpawnNecroCorpse(defenderType, deathPos, respawnSpeed);
    }

    public override UnitTargetType GetUnitTargetType()
    {
        // Archers and Mages count as ranged, and every other type as melee.
        if (defenderType == DefenderType.Archer ||
            defenderType == DefenderType.Mage)
            return UnitTargetType.Ranged;

        return UnitTargetType.Melee;
    }

    /// <summary>
    /// False when no UnitLogicManager exists, and otherwise only when both the unit flag and the
    /// global Cursor logic allow it.
    /// </summary>
    public bool IsFollowingMouseCursor()
    {
        if (UnitLogicManager.Instance == null)
            return false;
        return canFollowMouseCursor && UnitLogicManager.Instance.GetCurrentKnightLogic() == KnightLogic.Cursor;
    }

    private bool CanForceReturnToAnchor()
    {
        return isDefendMode || IsFollowingMouseCursor();
    }

    /// <summary>
    /// Has a visible effect only if called before Start, which reads the flag to spawn cloneEffect.
    /// </summary>
    public void SetClone(bool isClone)
    {
        clone = isClone;
    }
}
