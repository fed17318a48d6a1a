/*
 * Cursor-placed spell that, on each tick from its base class, damages every living target that
 * GetTargetsInRange returns within radius. ApplyResearch sets a damage multiplier, scales the
 * duration from BaseDuration, and turns fire arrows on or off. Fire arrows switch the attack type
 * to Fire and add Fire as the second damage type.
 */
using System.Collections.Generic;
using UnityEngine;

public class ArrowRainSpell : CursorPlacedSpell
{
    [Header("Arrow Rain")]
    [SerializeField, Min(0)] private int damagePerTick = 100;
    [SerializeField, Min(0f)] private float radius = 5f;
    
    private readonly List<FactionUnit> targets = new();

    private float damageMultiplier = 1f;
    private bool fireArrows;

    internal void ApplyResearch(float resolvedDamageMultiplier, float durationMultiplier, bool resolvedFireArrows)
    {
        damageMultiplier = resolvedDamageMultiplier;
        SetResolvedDuration(BaseDuration * durationMultiplier);
        fireArrows = resolvedFireArrows;
    }

    protected override void ApplyTick()
    {
        GetTargetsInRange(radius, targets);
        // Rounded and clamped at zero; for example 100 × 1.25 gives 125.
        int resolvedDamage = Mathf.Max(0, Mathf.RoundToInt(damagePerTick * damageMultiplier));
        AttackInformation attackInformation = new(
            gameObject,
            false,
            resolvedDamage,
            false,
            0,
            fireArrows,
            DamageType.Normal,
            fireArrows ? DamageType.Fire : null,
            false,
            null);

        for (int i = 0; i < targets.Count; i++)
        {
            FactionUnit target = targets[i];
            // The range result can hold destroyed or dead units, which are skipped.
            if (target == null || !target.IsAlive())
                continue;

            Vector2 attackDirection = target.transform.position - transform.position;
            target.TakeDamage(resolvedDamage, attackDirection.normalized, fireArrows ? AttackType.Fire : AttackType.Normal, 0f, attackInformation);
        }
    }
}
