/*
 * Deals fire damage each tick to every living unit of the target faction within a research-scaled
 * radius of the placed spell, pushing each one away from the spell's center.
 */
using System.Collections.Generic;
using UnityEngine;

public class FireSpell : CursorPlacedSpell
{
    internal void ApplyResearch(float resolvedDamageMultiplier, float resolvedRangeMultiplier)
    {
        damageMultiplier = resolvedDamageMultiplier;
        rangeMultiplier = resolvedRangeMultiplier;
        // Also rescales the visual effect to match the new radius.
        SetEffectRangeMultiplier(rangeMultiplier);
    }

    [Header("Fire")]
    [SerializeField, Min(0f)] private int damagePerTick = 75;
    [SerializeField, Min(0f)] private float radius = 4f;

    private readonly List<FactionUnit> targets = new List<FactionUnit>();
    private float damageMultiplier = 1f;
    private float rangeMultiplier = 1f;

    protected override void ApplyTick()
    {
        // With radius 4 and a range multiplier of 1.5, units within 6 are hit.
        GetTargetsInRange(radius * rangeMultiplier, targets);

        // With damagePerTick 75 and a multiplier of 1.2 this is 90; a negative multiplier floors
        // the damage at zero.
        int resolvedDamage = Mathf.Max(0, Mathf.RoundToInt(damagePerTick * damageMultiplier));
        AttackInformation attackInformation = new AttackInformation(
            gameObject,
            false,
            resolvedDamage,
            false,
            0,
            true,
            DamageType.Fire);

        for (int i = 0; i < targets.Count; i++)
        {
            FactionUnit target = targets[i];

            if (target == null || !target.IsAlive())
            {
                continue;
            }

            // The Vector2 drops z, and a unit exactly at the center gets a zero direction.
            Vector2 knockback = target.transform.position - transform.position;
            target.TakeDamage(resolvedDamage, knockback.normalized, AttackType.FireExplosion, 0f, attackInformation);
        }
    }
}
