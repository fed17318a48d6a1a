/*
 * Slows and poisons units of the target faction inside a research-scaled radius on every tick. It
 * tracks the units it has slowed, keyed on this spell instance, so units that leave the radius
 * lose the speed modifier, and so do all remaining units when the spell ends.
 */
using System.Collections.Generic;
using UnityEngine;

public class PoisonSpell : CursorPlacedSpell
{
    private float researchSpeedReduction;

    internal void ApplyResearch(float resolvedDamageMultiplier, float resolvedRangeMultiplier, float extraSpeedReduction)
    {
        damageMultiplier = resolvedDamageMultiplier;
        rangeMultiplier = resolvedRangeMultiplier;
        researchSpeedReduction = extraSpeedReduction;
        SetEffectRangeMultiplier(rangeMultiplier);
    }

    [Header("Poison")]
    [SerializeField, Min(0f)] private float radius = 4f;
    [SerializeField, Range(0f, 1f)] private float baseSpeedReduction = 0.2f;
    [SerializeField, Range(0f, 1f)] private float baseMaxHealthDamagePerTick = 0.05f;
    [SerializeField, Min(1f)] private int baseDamageCapPerTick = 2000;

    private readonly List<FactionUnit> targets = new List<FactionUnit>();
    /// <summary>
    /// Units currently carrying this spell's speed modifier.
    /// </summary>
    private readonly HashSet<FactionUnit> slowedTargets = new HashSet<FactionUnit>();
    /// <summary>
    /// Filled first because the set can't be changed while it is being enumerated.
    /// </summary>
    private readonly List<FactionUnit> targetsToRestore = new List<FactionUnit>();
    private float damageMultiplier = 1f;
    private float rangeMultiplier = 1f;

    protected override void ApplyTick()
    {
        GetTargetsInRange(radius * rangeMultiplier, targets);
        targetsToRestore.Clear();

        foreach (FactionUnit slowedTarget in slowedTargets)
        {
            // Destroyed units compare equal to null in Unity, so they are dropped from the set
            // here too.
            if (slowedTarget == null || !targets.Contains(slowedTarget))
            {
                targetsToRestore.Add(slowedTarget);
            }
        }

        for (int i = 0; i < targetsToRestore.Count; i++)
        {
            FactionUnit target = targetsToRestore[i];

            if (target != null)
            {
                target.RemoveMovementSpeedModifier(this);
            }

            slowedTargets.Remove(target);
        }

        // A base of 0.2 plus 0.15 from research gives a multiplier of 0.65; the clamp keeps it
        // between 0 and 1.
        float movementMultiplier = 1f - Mathf.Clamp01(baseSpeedReduction + researchSpeedReduction);
        float maxHealthDamagePerTick = baseMaxHealthDamagePerTick * damageMultiplier;
        // 2000 × 1.5 gives a cap of 3000, and the floor keeps the cap at least 1.
        int damageCapPerTick = Mathf.Max(1, Mathf.RoundToInt(baseDamageCapPerTick * damageMultiplier));
        AttackInformation attackInformation = new AttackInformation(
            gameObject,
            false,
            0,
            false,
            0,
            false,
            DamageType.Poison);

        for (int i = 0; i < targets.Count; i++)
        {
            FactionUnit target = targets[i];

            if (target == null || !target.IsAlive())
            {
                continue;
            }

            // Applied on every tick to every living unit in range; the set ignores duplicates.
            target.SetMovementSpeedModifier(this, movementMultiplier);
            slowedTargets.Add(target);
            target.TrySetPoison(attackInformation, maxHealthDamagePerTick, damageCapPerTick);
        }
    }

    /// <summary>
    /// Ticks stop with the spell, so every remaining slow is removed here.
    /// </summary>
    protected override void OnSpellFinished()
    {
        foreach (FactionUnit target in slowedTargets)
        {
            if (target != null)
            {
                target.RemoveMovementSpeedModifier(this);
            }
        }

        slowedTargets.Clear();
    }

}
