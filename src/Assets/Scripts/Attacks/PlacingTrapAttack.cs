/*
 * Places a trap prefab at the attacking unit's position. The prefab is picked at random from the
 * configured prefabs whose research flag was set when Awake ran. Awake filters trapPrefabs through
 * IsTrapUnlocked into unlockedTrapPrefabs and clears the target and range requirements. CanExecute
 * and Execute then both compare the live trap count with MaxActiveTraps. Each placed trap is kept
 * in activeTraps, which ActiveTrapCount prunes of destroyed or disabled traps on every read, so a
 * trap that goes away frees its slot; the projectile-count API doubles as this cap.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unit attack that periodically places an unlocked trap at the attacking unit's current position.
/// </summary>
public sealed class PlacingTrapAttack : UnitAttackBehaviour
{
    /// <summary>
    /// Raised after a trap has been instantiated, configured and recorded, with the new instance as
    /// argument.
    /// </summary>
    public event System.Action<Trap> TrapPlaced;

    [Header("Trap")]
    [SerializeField] private Trap[] trapPrefabs = System.Array.Empty<Trap>();
    /// <summary>
    /// Cap on live traps, also written through SetProjectileCount; whenever it is read it is
    /// clamped to at least 1.
    /// </summary>
    [SerializeField, Min(1)] private int baseMaxActiveTraps = 3;
    [Tooltip("When enabled, the placed trap uses the placing unit's faction.")]
    [SerializeField] private bool inheritFaction = true;

    /// <summary>
    /// Filled only by CollectUnlockedTrapPrefabs, which runs in Awake, so it reflects research
    /// state at that moment and stays empty when no research data was available.
    /// </summary>
    private readonly List<Trap> unlockedTrapPrefabs = new(4);
    private readonly List<Trap> activeTraps = new(8);

    public bool HasUnlockedTrap => unlockedTrapPrefabs.Count > 0;
    public bool CanPlaceTrap => ActiveTrapCount < MaxActiveTraps && HasUnlockedTrap;

    public int ActiveTrapCount
    {
        get
        {
            // Reading the count has the side effect of dropping destroyed or disabled traps, so
            // the value covers only traps still in play.
            PruneInactiveTraps();
            return activeTraps.Count;
        }
    }

    public int MaxActiveTraps => GetProjectileCount(baseMaxActiveTraps);

    /// <summary>
    /// The result comes only from baseMaxActiveTraps clamped to 1; fallback plays no part, so a
    /// field value of 0 yields 1.
    /// </summary>
    public override int GetProjectileCount(int fallback)
    {
        return Mathf.Max(1, baseMaxActiveTraps);
    }

    public override void SetProjectileCount(int count)
    {
        baseMaxActiveTraps = Mathf.Max(1, count);
    }

    private void Awake()
    {
        CollectUnlockedTrapPrefabs();
        // With both ranges at 0 the base distance test always passes (maxRange 0 means no upper
        // limit), so trap placement never depends on a target point.
        requiresTarget = false;
        minRange = 0f;
        maxRange = 0f;
    }

    private void Reset()
    {
        // Editor defaults: the same no-target, no-range settings that Awake enforces, plus
        // priority 100.
        priority = 100;
        requiresTarget = false;
        minRange = 0f;
        maxRange = 0f;
    }

    public override bool CanExecute(Unit attacker, Vector3 targetPoint, bool hasTarget, float maxRangeBonus = 0f)
    {
        return CanPlaceTrap && base.CanExecute(attacker, targetPoint, hasTarget, maxRangeBonus);
    }

    public override IEnumerator Execute(UnitAttackContext context)
    {
        // Repeats the cap and unlock checks, so a call made while the cap is reached or with no
        // unlocked trap places nothing.
        if (context.attacker == null || ActiveTrapCount >= MaxActiveTraps || !TryGetRandomUnlockedTrap(out Trap trapPrefab))
        {
            yield break;
        }

        Transform attackerTransform = context.attacker.GetTransform();
        if (attackerTransform == null)
        {
            yield break;
        }

        Trap placedTrap = Object.Instantiate(trapPrefab, attackerTransform.position, Quaternion.identity);
        // Faction and credit are applied only when the trap has an AttackSource; credit is set
        // even when inheritFaction is off.
        if (placedTrap.TryGetComponent(out AttackSource spawnedSource))
        {
            if (inheritFaction && context.attacker is FactionUnit factionUnit)
            {
                spawnedSource.SetFaction(factionUnit.Faction);
            }

            spawnedSource.SetCreditedSource(context.attacker.gameObject);
        }

        // Recorded before TrapPlaced fires, so listeners already see the new trap counted.
        activeTraps.Add(placedTrap);
        TrapPlaced?.Invoke(placedTrap);
        yield break;
    }

    private void PruneInactiveTraps()
    {
        for (int i = activeTraps.Count - 1; i >= 0; i--)
        {
            Trap trap = activeTraps[i];
            if (trap == null || !trap.isActiveAndEnabled)
            {
                activeTraps.RemoveAt(i);
            }
        }
    }

    private bool TryGetRandomUnlockedTrap(out Trap trapPrefab)
    {
        int unlockedTrapCount = unlockedTrapPrefabs.Count;
        if (unlockedTrapCount == 0)
        {
            trapPrefab = null;
            return false;
        }

        // Random.Range with int arguments excludes the upper bound, so each unlocked prefab is
        // equally likely; a count of 3 gives index 0, 1 or 2.
        trapPrefab = unlockedTrapPrefabs[Random.Range(0, unlockedTrapCount)];
        return true;
    }

    private void CollectUnlockedTrapPrefabs()
    {
        unlockedTrapPrefabs.Clear();

        // Without a GameManager or research data the list stays empty, which leaves
        // HasUnlockedTrap false.
        ResearchData research = GameManager.Instance != null ? GameManager.Instance.research : null;
        if (research == null)
        {
            return;
        }

        for (int i = 0; i < trapPrefabs.Length; i++)
        {
            Trap trapPrefab = trapPrefabs[i];
            if (trapPrefab != null && IsTrapUnlocked(trapPrefab.trapType, research))
            {
                unlockedTrapPrefabs.Add(trapPrefab);
            }
        }
    }

    private static bool IsTrapUnlocked(TrapType trapType, ResearchData research)
    {
        // A TrapType with no case here throws, and the exception escapes
        // CollectUnlockedTrapPrefabs and Awake.
        Research researchKey = trapType switch
        {
            TrapType.Spike => Research.SpikeTrap,
            TrapType.Bomb => Research.BombTrap,
            TrapType.Dummy => Research.TargetDummy,
            TrapType.Tesla => Research.TeslaTrap,
            _ => throw new System.ArgumentOutOfRangeException(nameof(trapType), trapType, null)
        };

        return research.GetBool(researchKey);
    }
}
