/*
 * Spawns friendly units and answers queries about the living ones. Spawning by DefenderType looks
 * the prefab up in defenderPrefabs and may swap a Knight for a GoldenKnight. It then hands off to
 * the prefab overload, which adds DoubleScout extras and a possible clone based on GameManager
 * research levels. Dead units can become NecroCorpse objects, built from a prefab or from a bare
 * GameObject. allDefenders backs the Units list of the UnitFactionManager base, which serves the
 * range, closest and best-target queries, while the counts and the strip-shaped hit test scan the
 * list here.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;

[System.Serializable]
public class DefenderPrefabEntry
{
    public Defender prefab;
}

public class DefenderManager : UnitFactionManager<Defender>
{
    [Tooltip("One prefab mapping for each spawnable DefenderType.")]
    public List<DefenderPrefabEntry> defenderPrefabs = new List<DefenderPrefabEntry>();
    /// <summary>
    /// A reused buffer for the broad-phase results of GetDefendersBetweenPoints, so each call fills
    /// it instead of allocating a new list.
    /// </summary>
    private readonly List<Defender> attackCandidates = new List<Defender>(32);
    public readonly List<Defender> allDefenders = new List<Defender>();
    /// <summary>
    /// Set in Awake, so the last DefenderManager to wake wins.
    /// </summary>
    public static DefenderManager Instance;
    public NecroCorpse necroCorpsePrefab;
    public AudioResource cloningSound;
    protected override List<Defender> Units => allDefenders;

    void Awake()
    {
        Instance = this;
        ClearRegisteredUnits();
    }

    /// <summary>
    /// Instantiates the given prefab and overwrites the new Defender's defenderType with the one
    /// passed in. Any extra scouts and any clone appear at the same position.
    /// </summary>
    public void SpawnDefender(
        Defender prefab,
        DefenderType defenderType,
        Vector3 position = default,
        bool allowCloning = true)
    {
        GameObject obj = Instantiate(prefab.gameObject, position, Quaternion.identity);
        Defender spawned = obj.GetComponent<Defender>();
        spawned.defenderType = defenderType;
        if (defenderType == DefenderType.Scout && GameManager.Instance.research.GetBool(Research.DoubleScout))
        {
            // Each DoubleScout level adds one more scout, so level 2 yields three in total. The
            // extras aren't flagged as clones and roll no cloning chance.
            int DoubleScoutLevel = GameManager.Instance.research.GetLevel(Research.DoubleScout);
            for (int i = 0; i < DoubleScoutLevel; i++)
            {
                GameObject clone = Instantiate(prefab.gameObject, position, Quaternion.identity);
                Defender clonedDefender = clone.GetComponent<Defender>();
                clonedDefender.defenderType = defenderType;
            }
        }
        // Cloning chance: 15% per Cloning research level.
        float cloneChance = GameManager.Instance.research.GetLevel(Research.Cloning) * 0.15f;
        // A call makes at most one clone. At level 2 the chance is 0.30, and from level 7 (1.05)
        // Random.value can't beat it, so a clone always appears; allowCloning false skips the roll
        // entirely.
        if (allowCloning && Random.value < cloneChance)
        {
            GameObject cloned = Instantiate(prefab.gameObject, position, Quaternion.identity);
            Defender clonedDefender = cloned.GetComponent<Defender>();
            clonedDefender.defenderType = defenderType;
            // Only this copy is marked as a clone.
            clonedDefender.SetClone(true);
            AudioManager.Instance.PlayGameSound(cloningSound, true);
        }
    }

    /// <summary>
    /// Returns true when defenderPrefabs holds a prefab for the type; a Knight needs the plain
    /// Knight prefab even though it may spawn golden.
    /// </summary>
    public bool CanSpawnDefender(DefenderType type)
    {
        if (type == DefenderType.Knight)
        {
            return GetPrefab(DefenderType.Knight) != null;
        }

        return GetPrefab(type) != null;
    }

    /// <summary>
    /// Returns false only when no prefab maps to the type; otherwise something is always spawned
    /// and the method returns true.
    /// </summary>
    public bool SpawnDefender(
        DefenderType type,
        Vector3 position = default,
        bool allowCloning = true)
    {
        Defender spawnedDefender = GetPrefab(type);
        if (spawnedDefender == null)
        {
            // No matching prefab
            return false;
        }

        if (type == DefenderType.Knight)
        {
            // Golden Knight chance: 25% per Golden Knights research level.
            float goldenChance = GameManager.Instance.research.GetLevel(Research.GoldenKnight) * 0.25f;
            // At 25% per level, level 4 makes every Knight golden. A golden roll with no
            // GoldenKnight prefab falls back to a plain Knight.
            bool spawnGolden = Random.value < goldenChance;
            Defender goldenPrefab = GetPrefab(DefenderType.GoldenKnight);
            if (spawnGolden && goldenPrefab != null)
            {
                SpawnDefender(goldenPrefab, DefenderType.GoldenKnight, position, allowCloning);
            }
            else
            {
                SpawnDefender(spawnedDefender, DefenderType.Knight, position, allowCloning);
            }

            return true;
        }

        SpawnDefender(spawnedDefender, type, position, allowCloning);
        return true;
    }

    /// <summary>
    /// Matches on each prefab's own defenderType, not on its place in the list. Null entries and
    /// null prefabs are skipped, and with duplicates the first match wins.
    /// </summary>
    private Defender GetPrefab(DefenderType type)
    {
        for (int i = 0; i < defenderPrefabs.Count; i++)
        {
            DefenderPrefabEntry entry = defenderPrefabs[i];
            if (entry != null && entry.prefab != null && entry.prefab.defenderType == type)
            {
                return entry.prefab;
            }
        }

        return null;
    }

    public void SpawnNecroCorpse(DefenderType type, Vector3 position, float respawnSpeed = 0f)
    {
        NecroCorpse corpse;

        if (necroCorpsePrefab != null)
        {
            corpse = Instantiate(
                necroCorpsePrefab,
                position,
                Quaternion.identity);
        }
        else
        {
            // Without a prefab, a bare GameObject named after the type carries the NecroCorpse
            // component.
            GameObject corpseObject = new GameObject($"NecroCorpse_{type}");
            corpseObject.transform.position = position;
            corpse = corpseObject.AddComponent<NecroCorpse>();
        }

        // Initialize corpse with defender type
        corpse.Initialize(type, respawnSpeed);
    }

    public void SpawnNecroCorpse(EnemyType type, Vector3 position)
    {
        // A null enemy type produces no corpse.
        if (type == null) return;

        NecroCorpse corpse;

        if (necroCorpsePrefab != null)
        {
            corpse = Instantiate(
                necroCorpsePrefab,
                position,
                Quaternion.identity);
        }
        else
        {
            GameObject corpseObject = new GameObject("NecroCorpse_" + type.name);
            corpseObject.transform.position = position;
            corpse = corpseObject.AddComponent<NecroCorpse>();
        }

        // Initialize corpse with enemy type
        corpse.Initialize(type);
    }

    // ---------------------------
    // 🔢 COUNTERS
    // ---------------------------

    public int GetAliveCount(DefenderType type)
    {
        // Null entries and dead defenders are skipped, and only the exact type counts, so
        // GoldenKnights aren't counted as Knights.
        int count = 0;

        for (int i = 0; i < allDefenders.Count; i++)
        {
            Defender defender = allDefenders[i];

            if (defender == null)
                continue;

            if (defender.defenderType != type)
                continue;

            if (!defender.IsAlive())
                continue;

            count++;
        }

        return count;
    }

    /// <summary>
    /// Counts all living friendly units in one pass instead of four separate scans.
    /// </summary>
    public void GetAliveUnitCounts(
        out int knights,
        out int goldenKnights,
        out int archers,
        out int mages)
    {
        knights = 0;
        goldenKnights = 0;
        archers = 0;
        mages = 0;

        for (int i = 0; i < allDefenders.Count; i++)
        {
            Defender defender = allDefenders[i];
            if (defender == null || !defender.IsAlive())
            {
                continue;
            }

            // Types other than these four, such as Scout, are left out of every counter.
            switch (defender.defenderType)
            {
                case DefenderType.Knight:
                    knights++;
                    break;

                case DefenderType.GoldenKnight:
                    goldenKnights++;
                    break;

                case DefenderType.Archer:
                    archers++;
                    break;

                case DefenderType.Mage:
                    mages++;
                    break;
            }
        }
    }

    /// <summary>
    /// Returns all alive defenders whose 2D xy position is
    /// inside the circle defined by pos and range.
    /// Defender Z axis is ignored completely.
    /// </summary>
    public void GetDefendersInRange(Vector3 pos, float range, List<Defender> result)
    {
        GetUnitsInRange(pos, range, result);
    }

    public void GetDefendersBetweenPoints(
        Vector3 origin,
        Vector3 target,
        float attackLength,
        float attackWidth,
        List<Defender> result)
    {
        // The result is cleared first, so an empty list comes back when the width is zero or less,
        // no defenders are registered, or the length works out to zero.
        result.Clear();
        if (attackWidth <= 0f || allDefenders.Count == 0)
        {
            return;
        }

        // Converting to Vector2 drops Z, so the whole test runs on the XY plane.
        Vector2 originXY = origin;
        Vector2 direction = (Vector2)(target - origin);
        // A positive attackLength sets the reach; otherwise the strip runs from the origin to the
        // target.
        float length = attackLength > 0f ? attackLength : direction.magnitude;
        if (length <= 0f)
        {
            return;
        }

        // When origin and target share an XY point and attackLength is positive, the strip points
        // along +X.
        if (direction.sqrMagnitude <= 0.0001f)
        {
            direction = Vector2.right;
        }
        else
        {
            direction.Normalize();
        }

        float halfWidth = attackWidth * 0.5f;
        float halfLength = length * 0.5f;
        // This broad phase uses a circle centred on the strip's midpoint, with the half-diagonal
        // as its radius, which encloses the whole rectangle. For length 4 and width 2, the centre
        // lies 2 units along and the radius is √(4 + 1) ≈ 2.24.
        UnitSpatialWorld.GetInRange(
            originXY + direction * halfLength,
            Mathf.Sqrt((halfLength * halfLength) + (halfWidth * halfWidth)),
            attackCandidates);

        for (int i = 0; i < attackCandidates.Count; i++)
        {
            Defender defender = attackCandidates[i];
            if (defender == null || !defender.IsAlive() || defender.GetTransform() == null)
            {
                continue;
            }

            Vector2 offset = UnitSpatialWorld.Position(defender) - originXY;
            // Projecting onto the direction keeps only units between the origin and the far end.
            float along = Vector2.Dot(offset, direction);
            if (along < 0f || along > length)
            {
                continue;
            }

            // The magnitude of the 2D cross product with the unit direction is the perpendicular
            // distance from the centre line.
            float cross = Mathf.Abs(direction.x * offset.y - direction.y * offset.x);
            if (cross <= halfWidth)
            {
                result.Add(defender);
            }
        }
    }
    /// <summary>
    /// Returns the closest alive defender.
    /// </summary>
    public Defender GetClosestDefenderInSameCell(Vector3 enemyPosition)
    {
        return GetClosestUnitInSameCell(enemyPosition);
    }
    /// <summary>
    /// Returns the best defender target using weighted targeting scoring.
    /// Scores are calculated using the XY plane (flattened positions).
    /// </summary>
    public Defender GetBestDefenderTarget(
        Vector3 enemyPosition,
        float targetRange,
        float optimalDistance,
        UnitTargetType preferredTargetType = UnitTargetType.None)
    {
        return GetBestUnitTarget(enemyPosition, targetRange, preferredTargetType, false);
    }

    public List<Defender> GetDefendersInRange(Vector3 pos, float range)
    {
        // Allocates a fresh list on every call; the overload that takes a result list avoids this.
        List<Defender> result = new List<Defender>(16);
        GetDefendersInRange(pos, range, result);
        return result;
    }

    /// <summary>
    /// Places the corpse at once when the coroutine first runs, with respawn speed 0, and then ends
    /// without waiting.
    /// </summary>
    public IEnumerator RespawnAfterDelay(DefenderType type, Vector3 position)
    {
        SpawnNecroCorpse(type, position);
        yield break;
    }
}
