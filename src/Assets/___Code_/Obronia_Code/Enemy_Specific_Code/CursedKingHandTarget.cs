using UnityEngine;

/// <summary>
/// Forwards ordinary enemy targeting and damage to the owning AI unit.
/// It reports itself as not alive while its owner is not the active hand.
/// </summary>
public sealed class CursedKingHandTarget : MonoBehaviour, Damagable
{
    private Enemy owner;

    public void Initialize(Enemy handOwner)
    {
        owner = handOwner;
    }

    public bool TakeDamage(int amount, Vector2 hitDirection, AttackType attackType = AttackType.Normal, float knockbackMultiplier = 1f, AttackInformation attackInformation = null)
    {
        // Without an owner, damage is dropped and false is returned.
        return owner != null && owner.TakeDamage(amount, hitDirection, attackType, knockbackMultiplier, attackInformation);
    }

    public Vector3 GetLastDesiredDirection()
    {
        return Vector3.zero;
    }

    public Transform GetTransform()
    {
        return transform;
    }

    public UnitTargetType GetUnitTargetType()
    {
        return owner != null ? owner.GetUnitTargetType() : UnitTargetType.None;
    }

    public bool IsAlive()
    {
        // Reporting not-alive unless the owner is the active hand makes targeting skip the
        // inactive hand.
        return owner != null && owner.IsAlive() && owner.IsActiveCursedKingHand;
    }

    public bool TryGetFaction(out UnitFaction faction)
    {
        if (owner != null)
        {
            faction = owner.Faction;
            return true;
        }

        // An out value must be assigned. Defender here has no meaning because the method returns
        // false.
        faction = UnitFaction.Defender;
        return false;
    }
}
