/*
 * Holds the facts about one attack as read-only values that are set once in the constructor. When
 * the caller leaves out the dealer or the source entity id, the constructor derives them from the
 * source object. It then registers the id with its dealer in DamageDealerRegistry, which happens
 * on every construction.
 */
using UnityEngine;

public class AttackInformation
{
    public Object SourceObject { get; }
    
    public bool WasStrengthBuffed{ get; }

    public bool IsCritical { get; }
    public int OriginalDamage { get; }

    public int RangerRicochetsRemaining { get; }

    public bool IsFireAttack { get; }
    public bool IsReflected { get; }

    public DamageType MainDamageType { get; }
    public DamageType? SecondaryDamageType { get; }
    public DamageDealer DamageDealer { get; }
    
    public EntityId SourceEntityId { get; }

    public AttackInformation(
        Object sourceObject,
        bool wasStrengthBuffed,
        int originalDamage,
        bool isCritical = false,
        int rangerRicochetsRemaining = 0,
        bool isFireAttack = false,
        DamageType mainDamageType = DamageType.Physical,
        DamageType? secondaryDamageType = null,
        bool isReflected = false,
        DamageDealer damageDealer = null,
        EntityId sourceEntityId = default)
    {
        SourceObject = sourceObject;
        WasStrengthBuffed = wasStrengthBuffed;
        OriginalDamage = originalDamage;
        IsCritical = isCritical;
        RangerRicochetsRemaining = rangerRicochetsRemaining;
        IsFireAttack = isFireAttack;
        IsReflected = isReflected;
        MainDamageType = mainDamageType;
        SecondaryDamageType = secondaryDamageType;

        // A dealer passed in explicitly wins; otherwise one is looked up from the source object,
        // and if that lookup fails DamageDealer stays null.
        if (damageDealer != null)
        {
            DamageDealer = damageDealer;
        }
        else if (DamageDealer.TryFromSource(sourceObject, out DamageDealer sourceDealer))
        {
            DamageDealer = sourceDealer;
        }

        // EntityId.None, the parameter's default, means no id was given, so the id is derived from
        // the source object.
        SourceEntityId = sourceEntityId != EntityId.None
            ? sourceEntityId
            : GetSourceEntityId(sourceObject);
        // This call is made even when the dealer is null or the id is None.
        DamageDealerRegistry.Register(SourceEntityId, DamageDealer);
    }

    /// <summary>
    /// A GameObject gives its own id and a Component gives its host GameObject's id; anything else,
    /// including null, yields EntityId.None.
    /// </summary>
    private static EntityId GetSourceEntityId(Object sourceObject)
    {
        if (sourceObject is GameObject sourceGameObject)
        {
            return sourceGameObject.GetEntityId();
        }

        if (sourceObject is Component sourceComponent)
        {
            return sourceComponent.gameObject.GetEntityId();
        }

        return EntityId.None;
    }
}
