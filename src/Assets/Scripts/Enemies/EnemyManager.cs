/*
 * Drives enemy spawning from a credit economy. Each frame Update returns early while a dialog is
 * open, spawning is disallowed or a live suppressor is registered; otherwise it adds credits
 * scaled by difficulty and, once per check interval, spends part of them on a mixed wave. Most
 * tuning values come from the current level when it sets overwriteEnemySpawningValues, otherwise
 * from this component's fields, and a non-empty level enemy pool replaces the local one. A level
 * with positive maxCredits caps automatic spending through spentCredits and bonusCreditBudget. It
 * also tracks live enemies, a deduplicated perimeter list and the spawn-position rules that
 * scripted waves share.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnemyManager : UnitFactionManager<Enemy>
{
    /// <summary>
    /// Assigned in Awake; if several instances exist, the last one to wake wins.
    /// </summary>
    public static EnemyManager Instance;

    public float creditGainPerSecond = 2f;
    public float difficultyCreditMultiplier = 1.0f; // scales credit gain together with difficulty scaling
    public float waveCostExponent = 0.25f;          // cost multiplier per unit already spawned in a wave
    public float baseRageChance;                    // Base chance for an enemy to be a rage enemy

    // Credits
    [Header("Credits")]
    public float credits = 0f;
    /// <summary>
    /// Seconds since the last spawn check. It is reset to zero rather than reduced by the interval,
    /// so leftover time is dropped.
    /// </summary>
    float spawnCheckTimer = 0f;
    [Header("Spawn Timing")]
    public float spawnCheckInterval = 1.2f;
    [Header("Wave Budget")]
    public float minWaveBudget = 6f;
    public float maxWaveBudgetMultiplier = 0.45f;
    public int maxDifferentEnemiesPerWave = 4;
    /// <summary>
    /// Inspector value of credits captured in Awake, restored by ResetCredits when the level
    /// doesn't override it.
    /// </summary>
    float startingCredits = 0f;
    /// <summary>
    /// Credits spent by automatic waves since the last ResetCredits; scripted waves don't add to
    /// it. It counts against the level's maxCredits.
    /// </summary>
    float spentCredits = 0f;
    /// <summary>
    /// Extra cap room granted by BeginAttackBaseDestroyedPhase, added to maxCredits in
    /// GetRemainingLevelCredits.
    /// </summary>
    float bonusCreditBudget = 0f;
    /// <summary>
    /// Turned off by BeginAttackBaseDestroyedPhase and turned back on only by ResetCredits.
    /// </summary>
    bool creditAccumulationEnabled = true;

    [Header("Enemy Pool")]
    public List<EnemyPoolEntry> enemyPool = new List<EnemyPoolEntry>();
    public float spawnDistance = 10.0f;

    // Logic lists (not serialized)
    public readonly List<Enemy> allEnemies = new List<Enemy>();
    /// <summary>
    /// Kept in step with perimeterMembership: the list gives ordered iteration and the set blocks
    /// duplicates.
    /// </summary>
    public readonly List<Enemy> enemiesInPerimeter = new List<Enemy>();
    private readonly HashSet<Enemy> perimeterMembership = new HashSet<Enemy>();
    /// <summary>
    /// Objects currently blocking automatic spawning and credit gain. Destroyed Unity objects
    /// compare equal to null and are pruned each Update, so a destroyed source can't block forever.
    /// </summary>
    private readonly HashSet<UnityEngine.Object> automaticSpawningSuppressors = new HashSet<UnityEngine.Object>();

    [Header("Targeting Grid - For Defender Target Selection")]
    [Tooltip("Legacy serialized setting. Shared targeting uses UnitSpatialWorld.CoarseCellSize.")]
    public float targetingCellSize = 3f;

    /// <summary>
    /// The base class works on the same list instance that allEnemies exposes.
    /// </summary>
    protected override List<Enemy> Units => allEnemies;

    private void Awake()
    {
        Instance = this;
        // Must run before any ResetCredits call so that the fallback start value is the inspector
        // value.
        startingCredits = credits;
    }

    protected override void Update()
    {
        base.Update();

        if (DialogMenu.IsDialogActive)
            return;

        if (!GameManager.Instance.AllowEnemySpawning())
        {
            return;
        }

        automaticSpawningSuppressors.RemoveWhere(source => source == null);
        // Returning here also skips AccumulateCredits, so no credits build up while spawning is
        // suppressed.
        if (automaticSpawningSuppressors.Count > 0)
        {
            return;
        }

        // Credits are added before TrySpawn so this frame's gain counts toward the check.
        AccumulateCredits();
        TrySpawn();
    }

    /// <summary>
    /// True only when a level cap exists and what remains can't buy one unit. For example, 3
    /// remaining against a cheapest positive cost of 5 gives true. With no cap, or no entry of
    /// positive cost, the result is false.
    /// </summary>
    public bool IsLevelCreditBudgetExhausted()
    {
        Level level = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;
        if (level == null || level.maxCredits <= 0f)
        {
            return false;
        }

        float remainingLevelCredits = GetRemainingLevelCredits();
        if (remainingLevelCredits <= 0.001f)
        {
            return true;
        }

        // Infinity marks that no positive-cost entry has been found.
        float minPositiveCost = float.PositiveInfinity;
        List<EnemyPoolEntry> pool = GetActiveEnemyPool();
        for (int i = 0; i < pool.Count; i++)
        {
            EnemyPoolEntry entry = pool[i];
            if (entry?.enemyType == null || entry.Cost <= 0f)
            {
                continue;
            }

            minPositiveCost = Mathf.Min(minPositiveCost, entry.Cost);
        }

        return !float.IsPositiveInfinity(minPositiveCost) && remainingLevelCredits + 0.001f < minPositiveCost;
    }

    #region Research
    /// <summary>
    /// Example: base 0.1, CollectRage owned and MoreRageEnemies at level 2 gives 0.1 + 0.05 + 0.10
    /// = 0.25. The sum is not clamped.
    /// </summary>
    public float GetRageChance()
    {
        Level levelOverrides = GetLevelSpawningOverrides();
        float bonus = levelOverrides != null ? levelOverrides.baseRageChance : baseRageChance;

        if (GameManager.Instance.research.GetBool(Research.CollectRage))
            bonus += 0.05f;

        if (GameManager.Instance.research.GetBool(Research.MoreRageEnemies))
        {
            int level = GameManager.Instance.research.GetLevel(Research.MoreRageEnemies);
            bonus += 0.05f * level;
        }

        return bonus;
    }
    #endregion

    #region Credits
    void AccumulateCredits()
    {
        if (!creditAccumulationEnabled)
        {
            return;
        }

        Level levelOverrides = GetLevelSpawningOverrides();
        float gainPerSecond = levelOverrides != null ? levelOverrides.creditGainPerSecond : creditGainPerSecond;
        float difficultyMultiplier = levelOverrides != null ? levelOverrides.difficultyCreditMultiplier : difficultyCreditMultiplier;
        float diff = GameManager.Instance.difficultyScale;
        // Example: 2 credits/s, difficultyScale 1.5, multiplier 1, EnemyCostMultiplier 1,
        // deltaTime 0.5 gives 1.5 credits. A larger enemy cost multiplier slows the gain.
        credits += gainPerSecond * diff * difficultyMultiplier * Time.deltaTime
            / GameManager.Instance.EnemyCostMultiplier();
    }

    /// <summary>
    /// Restores start-of-level state: credits, the spent and bonus tallies used by the level cap,
    /// passive gain and the spawn timer.
    /// </summary>
    public void ResetCredits() {
        Level levelOverrides = GetLevelSpawningOverrides();
        credits = levelOverrides != null ? levelOverrides.credits : startingCredits;
        spentCredits = 0f;
        bonusCreditBudget = 0f;
        creditAccumulationEnabled = true;
        spawnCheckTimer = 0f;
    }

    /// <summary>
    /// Switches to a one-off budget. Passive gain stops, and the added credits (negatives count as
    /// 0) go into credits and raise the level cap by the same amount, so the cap can't block
    /// spending them.
    /// </summary>
    public void BeginAttackBaseDestroyedPhase(float addedCredits)
    {
        creditAccumulationEnabled = false;
        float wave = Mathf.Max(0f, addedCredits);
        credits += wave;
        bonusCreditBudget += wave;
    }

    /// <summary>
    /// Repeats TrySpawn's budget math to tell whether an automatic wave could spawn now, ignoring
    /// the check timer and suppressors. Unlike SelectEnemyForBudget, zero-weight entries don't
    /// count here.
    /// </summary>
    public bool HasPendingAutomaticSpawns()
    {
        Level levelOverrides = GetLevelSpawningOverrides();
        float budget = levelOverrides != null ? levelOverrides.minWaveBudget : minWaveBudget;
        if (credits + 0.001f < budget)
        {
            return false;
        }

        float waveMultiplier = levelOverrides != null ? levelOverrides.maxWaveBudgetMultiplier : maxWaveBudgetMultiplier;
        // Example: credits 40, base 6, multiplier 0.45 gives max(6, 18) = 18, then min(40, 18) =
        // 18. With credits 8: max(6, 3.6) = 6. The outer Min never lets the budget exceed credits.
        float waveBudget = Mathf.Min(credits, Mathf.Max(budget, credits * waveMultiplier));
        waveBudget = Mathf.Min(waveBudget, GetRemainingLevelCredits());
        if (waveBudget <= 0.001f)
        {
            return false;
        }

        List<EnemyPoolEntry> pool = GetActiveEnemyPool();
        for (int i = 0; i < pool.Count; i++)
        {
            EnemyPoolEntry entry = pool[i];
            if (entry?.enemyType != null && entry.weight > 0f && entry.Cost > 0f && entry.Cost <= waveBudget + 0.001f)
            {
                return true;
            }
        }

        return false;
    }
    #endregion

    #region Spawning
    /// <summary>
    /// Runs every frame but only evaluates once per checkInterval; the budget is then capped by the
    /// level's remaining credits.
    /// </summary>
    void TrySpawn()
    {
        Level levelOverrides = GetLevelSpawningOverrides();
        float checkInterval = levelOverrides != null ? levelOverrides.spawnCheckInterval : spawnCheckInterval;
        float waveBudgetBase = levelOverrides != null ? levelOverrides.minWaveBudget : minWaveBudget;
        float waveBudgetMultiplier = levelOverrides != null ? levelOverrides.maxWaveBudgetMultiplier : maxWaveBudgetMultiplier;

        spawnCheckTimer += Time.deltaTime;
        if (spawnCheckTimer < checkInterval) return;
        spawnCheckTimer = 0f;

        // cheap checks first
        if (credits < waveBudgetBase) return;
        if (IsLevelCreditBudgetExhausted()) return;

        float remainingLevelCredits = GetRemainingLevelCredits();
        float waveBudget = Mathf.Min(credits, Mathf.Max(waveBudgetBase, credits * waveBudgetMultiplier));
        waveBudget = Mathf.Min(waveBudget, remainingLevelCredits);

        // Passing true makes the wave deduct from credits and add to spentCredits.
        if (SpawnMixedWave(waveBudget, levelOverrides, true))
        {
            Base enemyBase = GameManager.Instance.GetBase(UnitFaction.Enemy);
            enemyBase?.StartWiggleOnSpawn();
        }
    }

    /// <summary>
    /// Each source is held once, and spawning resumes only after every source is released or
    /// destroyed. A null source is ignored.
    /// </summary>
    public void SetAutomaticSpawningSuppressed(UnityEngine.Object source, bool suppressed)
    {
        if (source == null)
        {
            return;
        }

        if (suppressed)
        {
            automaticSpawningSuppressors.Add(source);
        }
        else
        {
            automaticSpawningSuppressors.Remove(source);
        }
    }

    /// <summary>
    /// Spends a caller-given budget without touching credits or spentCredits, so the level cap
    /// doesn't limit it, and excludedType is never picked. Returns false on a non-positive budget,
    /// a missing GameManager or game over.
    /// </summary>
    public bool SpawnScriptedWave(float creditBudget, EnemyType excludedType)
    {
        if (creditBudget <= 0f || GameManager.Instance == null || GameManager.Instance.isGameOver)
        {
            return false;
        }

        Level levelOverrides = GetLevelSpawningOverrides();
        bool spawned = SpawnMixedWave(creditBudget, levelOverrides, false, excludedType);
        if (!spawned)
        {
            return false;
        }

        Base enemyBase = GameManager.Instance.GetBase(UnitFaction.Enemy);
        enemyBase?.StartWiggleOnSpawn();

        return spawned;
    }

    /// <summary>
    /// Spends the budget on successive packs, at most 16, and each pick costs more as the wave
    /// grows. Example: budget 18, exponent 0.25, one cost-5 entry with packs 1–6. Pass 1 uses scale
    /// 1 and spawns 3 units for 15, leaving 3. Pass 2 uses scale e^3.75 ≈ 42.5, so the selection
    /// budget is about 0.07, nothing fits, and the loop ends.
    /// </summary>
    bool SpawnMixedWave(float waveBudget, Level levelOverrides, bool consumeAutomaticCredits, EnemyType excludedType = null)
    {
        float costExponent = levelOverrides != null ? levelOverrides.waveCostExponent : waveCostExponent;
        int maxUniqueTypes = levelOverrides != null ? levelOverrides.maxDifferentEnemiesPerWave : maxDifferentEnemiesPerWave;
        Vector3 center = GetSpawnPosition();

        float budgetRemaining = waveBudget;
        float actualWaveCost = 0f;
        int uniqueTypesSpawned = 0;
        int loopGuard = 16;
        bool spawnedAny = false;

        while (budgetRemaining > 0f && loopGuard-- > 0)
        {
            // pick a type based on remaining budget — weighted, cost-aware
            float scaleHint = Mathf.Exp(costExponent * actualWaveCost);
            // scaleHint grows with credits already spent in this wave. Dividing the budget by it
            // lets selection compare unscaled costs, since Cost <= budget/scale is the same test
            // as scaled cost <= budget.
            EnemyPoolEntry entry = SelectEnemyForBudget(budgetRemaining / scaleHint, excludedType);
            EnemyType type = entry?.enemyType;
            if (type == null) break;

            // scaled cost per unit — costs more the more units are already in the wave
            float entryCost = entry.Cost * scaleHint;

            // how many of this type fit in the remaining budget
            int affordable = entryCost > 0f
                ? Mathf.FloorToInt(budgetRemaining / entryCost)
                : type.maxPack;
            // A zero-cost entry gives maxPack units with used = 0, so the budget doesn't shrink
            // and only loopGuard ends the loop.
            if (affordable <= 0) break; // can't afford even one of this type, stop

            // Clamp, then Min with affordable: affordable 3 with packs 1–6 gives 3; affordable 8
            // gives 6; affordable 1 with minPack 2 clamps to 2, then Min gives 1.
            int count = Mathf.Clamp(affordable, type.minPack, type.maxPack);
            count = Mathf.Min(count, affordable);

            // mixing force: once we've hit unique type cap, lock in what we have
            if (uniqueTypesSpawned >= maxUniqueTypes)
            {
                // uniqueTypesSpawned rises once per pack, so a type picked twice counts twice
                // toward the cap.
                count = Mathf.Min(count, type.minPack);
            }

            SpawnPack(type, count, center);
            spawnedAny = true;

            float used = entryCost * count;
            budgetRemaining -= used;
            if (consumeAutomaticCredits)
            {
                credits -= used;
                spentCredits += used;
            }
            actualWaveCost += used;
            uniqueTypesSpawned++;
        }

        return spawnedAny;
    }

    /// <summary>
    /// Infinite with no level or no positive cap; otherwise max(0, maxCredits + bonus − spent). For
    /// example, 100 + 0 − 85 gives 15.
    /// </summary>
    float GetRemainingLevelCredits()
    {
        Level level = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;
        if (level == null || level.maxCredits <= 0f)
        {
            return float.PositiveInfinity;
        }

        return Mathf.Max(0f, level.maxCredits + bonusCreditBudget - spentCredits);
    }

    public Vector3 GetSpawnPosition()
    {
        return GetSpawnPosition(UnitFaction.Enemy);
    }

    /// <summary>
    /// Checked in order: a configured direction; then the origin when this faction is the defending
    /// side for the mode (enemies in Attack, defenders in Defend); otherwise a random edge point.
    /// Without a GameManager the mode counts as Protect.
    /// </summary>
    public Vector3 GetSpawnPosition(UnitFaction faction)
    {
        if (TryGetConfiguredSpawnPosition(faction, out Vector3 configuredPosition))
        {
            return configuredPosition;
        }

        LevelMode currentLevelMode = GameManager.Instance != null ? GameManager.Instance.GetCurrentLevelMode() : LevelMode.Protect;
        bool spawnedForDefense = faction == UnitFaction.Enemy
            ? currentLevelMode == LevelMode.Attack
            : currentLevelMode == LevelMode.Defend;

        if (spawnedForDefense)
            return Vector3.zero;

        return GetEdgeSpawnPosition();
    }

    /// <summary>
    /// x is ±spawnDistance and y is uniform in [-10, 10]; with spawnDistance 10 a result might be
    /// (-10, 3.2, 0).
    /// </summary>
    public Vector3 GetEdgeSpawnPosition()
    {
        float side = UnityEngine.Random.Range(-10f, 10f);
        return new Vector3(
            UnityEngine.Random.value > 0.5f ? -spawnDistance : spawnDistance,
            side, 0f
        );
    }

    /// <summary>
    /// Example: direction (0, 1) gives 90° ± 5°, and with spawnDistance 10 the point lands near (0,
    /// 10). A near-zero direction counts as not configured.
    /// </summary>
    bool TryGetConfiguredSpawnPosition(UnitFaction faction, out Vector3 position)
    {
        Vector2 direction = GetConfiguredSpawnDirection(faction);
        if (direction.sqrMagnitude < 0.0001f)
        {
            position = Vector3.zero;
            return false;
        }

        float angleRad = (Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + UnityEngine.Random.Range(-5f, 5f)) * Mathf.Deg2Rad;
        position = new Vector3(
            Mathf.Cos(angleRad) * spawnDistance,
            Mathf.Sin(angleRad) * spawnDistance,
            0f
        );
        return true;
    }

    public bool HasConfiguredSpawnDirection(UnitFaction faction)
    {
        return GetConfiguredSpawnDirection(faction).sqrMagnitude >= 0.0001f;
    }

    Vector2 GetConfiguredSpawnDirection(UnitFaction faction)
    {
        Level level = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;
        if (level == null)
        {
            return Vector2.zero;
        }

        return faction == UnitFaction.Enemy ? level.enemySpawnDirection : level.defenderSpawnDirection;
    }
    #endregion

    #region Spawning
    /// <summary>
    /// With a configured direction, each unit gets its own jittered point on the spawn circle and
    /// center is ignored. Otherwise units scatter within 1.4 units of center. damageOverride is
    /// clamped at 0.
    /// </summary>
    public void SpawnPack(EnemyType def, int count, Vector3 center, int? damageOverride = null)
    {
        bool hasConfiguredSpawnDirection = HasConfiguredSpawnDirection(UnitFaction.Enemy);

        for (int i = 0; i < count; i++)
        {
            Vector3 spawnPos;
            if (hasConfiguredSpawnDirection)
            {
                spawnPos = GetSpawnPosition(UnitFaction.Enemy);
            }
            else
            {
                Vector3 offset = (Vector3)UnityEngine.Random.insideUnitCircle * 1.4f;
                spawnPos = center + offset;
            }

            Enemy enemy = SpawnEnemy(def, spawnPos);
            if (enemy != null && damageOverride.HasValue)
            {
                enemy.damage = Mathf.Max(0, damageOverride.Value);
            }
        }
    }

    /// <summary>
    /// Instantiates the prefab and picks as its Enemy the first child with initMount set, else the
    /// first Enemy found; only that one is initialized. Returns null when the type or prefab is
    /// missing, or when the prefab has no Enemy (the object is still created).
    /// </summary>
    public Enemy SpawnEnemy(EnemyType enemyType, Vector3 position)
    {
        if (enemyType == null || enemyType.prefab == null)
        {
            return null;
        }

        GameObject obj = UnityEngine.Object.Instantiate(enemyType.prefab, position, Quaternion.identity);
        Enemy[] enemies = obj.GetComponentsInChildren<Enemy>();
        Enemy tempType = null;

        for (int i = 0; i < enemies.Length; i++)
        {
            if (enemies[i].initMount == null)
            {
                continue;
            }

            tempType = enemies[i];
            break;
        }

        if (tempType == null && enemies.Length > 0)
        {
            tempType = enemies[0];
        }

        if (tempType != null)
        {
            tempType.InitializeEnemyType(enemyType, true);
        }

        return tempType;
    }

    /// <summary>
    /// Weighted roulette over entries that are affordable at budget and not excludedType; negative
    /// weights count as 0. Example: weights 1 and 3 give a total of 4; a roll of 2.5 drops to 1.5,
    /// then −1.5, so the second entry wins, with a 75% chance overall. Both passes use the same
    /// filter so the roll stays within the total.
    /// </summary>
    EnemyPoolEntry SelectEnemyForBudget(float budget, EnemyType excludedType = null)
    {
        float weightTotal = 0f;
        List<EnemyPoolEntry> pool = GetActiveEnemyPool();

        foreach (var entry in pool)
        {
            if (entry?.enemyType == null || entry.enemyType == excludedType || budget < entry.Cost)
                continue;
            weightTotal += Mathf.Max(0f, entry.weight);
        }

        if (weightTotal <= 0f) return null;

        float roll = UnityEngine.Random.value * weightTotal;
        foreach (var entry in pool)
        {
            if (entry?.enemyType == null || entry.enemyType == excludedType || budget < entry.Cost)
                continue;

            roll -= Mathf.Max(0f, entry.weight);
            if (roll <= 0f) return entry;
        }

        return null; // shouldn't hit this unless floating point edge case
    }

    List<EnemyPoolEntry> GetActiveEnemyPool()
    {
        Level level = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;
        if (level != null && level.enemyPool != null && level.enemyPool.Count > 0)
        {
            return level.enemyPool;
        }

        return enemyPool;
    }

    /// <summary>
    /// A null result means this component's own fields apply.
    /// </summary>
    Level GetLevelSpawningOverrides()
    {
        Level level = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;
        return level != null && level.overwriteEnemySpawningValues ? level : null;
    }
    #endregion

    /// <summary>
    /// Also drops the enemy from perimeter tracking so no stale reference remains.
    /// </summary>
    public override void Unregister(Enemy e)
    {
        base.Unregister(e);
        enemiesInPerimeter.Remove(e);
        perimeterMembership.Remove(e);
    }

    public override void ClearRegisteredUnits()
    {
        base.ClearRegisteredUnits();
        enemiesInPerimeter.Clear();
        perimeterMembership.Clear();
    }

    /// <summary>
    /// Adds the enemy when it is within the Defender perimeter radius of the Defender base, or when
    /// forced; the set stops duplicates. Returns true even if it was already a member. An enemy
    /// outside the radius is not removed here, only by Unregister or ClearRegisteredUnits.
    /// </summary>
    public bool UpdateEnemyPerimeterState(Enemy e, bool forceAdd = false)
    {
        bool inPerimeter = GameManager.Instance.GetDistanceToBase(UnitFaction.Defender, e.GetTransform().position) <=
            GameManager.Instance.GetPerimeterRadius(UnitFaction.Defender);

        if (inPerimeter || forceAdd)
        {
            if (perimeterMembership.Add(e))
            {
                enemiesInPerimeter.Add(e);
            }
            return true;
        }

        return false;
    }

    #region Helpers
    public bool IsInPerimeter(Enemy enemy)
    {
        return perimeterMembership.Contains(enemy);
    }

    public void GetEnemiesInRange(Vector3 pos, float range, List<Enemy> result)
    {
        GetUnitsInRange(pos, range, result);
    }

    /// <summary>
    /// perimeterOnly is the inverse of the allEnemies parameter, which shadows the field; the
    /// search itself runs in UnitSpatialWorld.
    /// </summary>
    public Enemy GetClosestEnemyOptimized(Vector2 defenderPos, float optimalDistance = 5f, bool ignoreBase = false, bool allEnemies = false, Vector2? secondaryPos = null, bool ignoreFlying = true)
    {
        return UnitSpatialWorld.Closest<Enemy>(
            defenderPos,
            optimalDistance,
            ignoreFlying,
            perimeterOnly: !allEnemies,
            secondaryPos,
            UnitTargetType.None
        );
    }
    #endregion

}
