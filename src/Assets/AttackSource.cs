/*
 * Holds a unit's faction, damage amount and damage types, and applies that damage with knockback
 * to a Damagable target. Every hit carries an AttackInformation built from the current fields, so
 * setters called before TryDamage change what the next hit reports. SetCreditedSource can hand the
 * credit for hits to another object.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class AttackSource : MonoBehaviour
{
    [Header("Ownership")]
    [SerializeField] private UnitFaction faction;
    [SerializeField] private DamageType mainDamageType;
    [SerializeField] private bool hasSecondaryDamageType;
    [SerializeField] private DamageType secondaryDamageType;
    [Header("Damage")]
    [SerializeField, Min(0f)] private int damage = 100;
    /// <summary>
    /// Set only through SetCreditedSource; while it is null, hits are credited to this component's
    /// own GameObject.
    /// </summary>
    private Object creditedSourceObject;
    private DamageDealer creditedDamageDealer;
    [SerializeField] private AttackType attackType;
    [SerializeField, Min(0f)] private float knockbackStrength;

    public UnitFaction Faction => faction;
    /// <summary>
    /// Any faction other than Defender maps to Defender, so only Defender yields Enemy.
    /// </summary>
    public UnitFaction OpposingFaction => faction == UnitFaction.Defender ? UnitFaction.Enemy : UnitFaction.Defender;
    public int Damage => damage;
    public float KnockbackStrength => knockbackStrength;

    public void SetFaction(UnitFaction value)
    {
        faction = value;
    }

    public void SetCreditedSource(Object sourceObject)
    {
        creditedSourceObject = sourceObject;
        DamageDealer.TryFromSource(sourceObject, out creditedDamageDealer);
    }


    public void SetDamage(int value)
    {
        // Negative input clamps to zero, e.g. SetDamage(-5) stores 0.
        damage = Mathf.Max(0, value);
    }

    public bool TryDamage(Damagable target, bool isFireAttack = false)
    {
        if (!target.TryGetAliveTransform(out Transform targetTransform))
        {
            return false;
        }

        // Knockback points from attacker to target in the XY plane. A separation under 0.01 units
        // (0.0001 squared) falls back to right, so normalizing never sees a zero vector.
        Vector2 knockbackDirection = (Vector2)targetTransform.position - (Vector2)transform.position;
        if (knockbackDirection.sqrMagnitude <= 0.0001f)
        {
            knockbackDirection = Vector2.right;
        }

        AttackInformation attackInformation = CreateAttackInformation(isFireAttack);
        target.TakeDamage(damage, knockbackDirection.normalized, attackType, knockbackStrength, attackInformation);
        return true;
    }

    public AttackInformation CreateAttackInformation(bool isFireAttack = false)
    {
        // Buff and critical flags are always false and originalDamage is the raw field. The
        // secondary type is passed only when its flag is set, otherwise null.
        return new AttackInformation(
            creditedSourceObject != null ? creditedSourceObject : gameObject,
            wasStrengthBuffed: false,
            originalDamage: damage,
            isCritical: false,
            isFireAttack: isFireAttack,
            mainDamageType: mainDamageType,
            secondaryDamageType: hasSecondaryDamageType ? secondaryDamageType : null,
            damageDealer: creditedDamageDealer);
    }
}
