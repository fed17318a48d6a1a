/*
 * Casts a spell by instantiating a randomly chosen non-null entry of spellPrefabs and calling
 * CastOnceAt on it. The cast lands either at the current target or at a random point within
 * randomPositionRange of world origin. CanTarget keeps the attack off Base targets unless
 * canTargetTower is set. CanExecute refuses when no prefab is set, or when casting at a target
 * with none present, and an instance whose cast is refused is destroyed at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Unit attack that instantiates and immediately casts one of its configured spell prefabs.
/// </summary>
public sealed class SpellAttack : UnitAttackBehaviour
{
    [Header("Spell")]
    [SerializeField] private List<Spell> spellPrefabs = new();
    [Tooltip("Cast at the current target. When disabled, casts around world origin instead.")]
    [SerializeField] private bool castAtTarget = true;
    [Tooltip("Radius around world position (0, 0) used when Cast At Target is disabled.")]
    [SerializeField, Min(0f)] private float randomPositionRange = 5f;

    [Tooltip("Allow this spell attack to be cast at the opposing tower.")]
    public bool canTargetTower;

    public override bool CanTarget(Damagable target)
    {
        // A null target is accepted, so checks made without a target are not blocked.
        return canTargetTower || target.IsNull() || target.GetUnitTargetType() != UnitTargetType.Base;
    }

    public override bool CanExecute(Unit attacker, Vector3 targetPoint, bool hasTarget, float maxRangeBonus = 0f)
    {
        // Required even when requiresTarget is off, because the cast position comes from the
        // target.
        if (castAtTarget && !hasTarget)
        {
            return false;
        }

        if (!HasValidSpell())
        {
            return false;
        }

        return base.CanExecute(attacker, targetPoint, hasTarget, maxRangeBonus);
    }

    public override IEnumerator Execute(UnitAttackContext context)
    {
        Spell spellPrefab = GetRandomSpell();
        if (spellPrefab == null)
        {
            yield break;
        }

        // Uses the prefab's own z so the instance's depth matches the prefab's.
        Vector3 spawnPosition = ResolveCastPosition(context, spellPrefab.transform.position.z);
        Spell spellInstance = Instantiate(spellPrefab, spawnPosition, spellPrefab.transform.rotation);
        if (!spellInstance.CastOnceAt(spawnPosition))
        {
            // A refused instance is removed immediately rather than left in the scene.
            Destroy(spellInstance.gameObject);
        }
    }

    private Vector3 ResolveCastPosition(UnitAttackContext context, float z)
    {
        if (castAtTarget)
        {
            Vector3 targetPosition = context.target != null ? context.target.position : context.targetPoint;
            targetPosition.z = z;
            return targetPosition;
        }

        // Picks a uniform point in a disc around (0, 0), not around the caster; the base range
        // test still measures from the caster to the target point.
        Vector2 offset = Random.insideUnitCircle * randomPositionRange;
        return new Vector3(offset.x, offset.y, z);
    }

    private bool HasValidSpell()
    {
        for (int i = 0; i < spellPrefabs.Count; i++)
        {
            if (spellPrefabs[i] != null)
            {
                return true;
            }
        }

        return false;
    }

    private Spell GetRandomSpell()
    {
        // Counts the non-null entries first so the pick below is uniform over them.
        int validSpellCount = 0;
        for (int i = 0; i < spellPrefabs.Count; i++)
        {
            if (spellPrefabs[i] != null)
            {
                validSpellCount++;
            }
        }

        if (validSpellCount == 0)
        {
            return null;
        }

        int selectedSpell = Random.Range(0, validSpellCount);
        for (int i = 0; i < spellPrefabs.Count; i++)
        {
            Spell spellPrefab = spellPrefabs[i];
            if (spellPrefab == null)
            {
                continue;
            }

            // Post-decrement walks to the chosen non-null entry; for [A, null, B] with
            // selectedSpell 1 it passes A, skips null and returns B.
            if (selectedSpell-- == 0)
            {
                return spellPrefab;
            }
        }

        return null;
    }
}
