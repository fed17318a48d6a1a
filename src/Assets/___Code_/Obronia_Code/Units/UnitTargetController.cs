using System;
using UnityEngine;

/// <summary>
/// Selects the highest-priority behaviour that can control a unit and forwards
/// movement, attack and facing queries to it.
/// </summary>
[DisallowMultipleComponent]
public class UnitTargetController : MonoBehaviour
{
    private Unit owner;
    private UnitBehaviour[] behaviours = Array.Empty<UnitBehaviour>();

    public void Initialize(Unit unit)
    {
        owner = unit;

        // Existing units do not need special-case behaviour components. Add
        // the standard behaviour to any unit that has not declared one.
        if (GetComponent<UnitBehaviour>() == null)
        {
            // This must come before GetComponents so the added behaviour is in the sorted list. At
            // priority 0 it acts as the fallback.
            gameObject.AddComponent<StandardUnitBehaviour>();
        }

        behaviours = GetComponents<UnitBehaviour>();
        // Sorted in descending order. Array.Sort is not stable, so behaviours with equal priority
        // end up in an unspecified order.
        Array.Sort(behaviours, (left, right) => right.priority.CompareTo(left.priority));
    }

    public Vector3 GetDesiredDirection(Vector3 currentBehaviourDirection)
    {
        // Selection runs on every query, so CanControl side effects such as caching the owner or
        // starting a cycle repeat each time.
        UnitBehaviour behaviour = SelectBehaviour();
        return behaviour != null
            ? behaviour.GetDesiredDirection(owner, currentBehaviourDirection)
            : currentBehaviourDirection;
    }

    public bool CanAttack()
    {
        UnitBehaviour behaviour = SelectBehaviour();
        // When no behaviour controls the unit, attacks are allowed.
        return behaviour == null || behaviour.CanAttack(owner);
    }

    public bool OverridesCurrentBehaviourDirection()
    {
        UnitBehaviour behaviour = SelectBehaviour();
        return behaviour != null && behaviour.OverridesCurrentBehaviourDirection;
    }

    public bool AllowsAutomaticFacing()
    {
        UnitBehaviour behaviour = SelectBehaviour();
        return behaviour == null || behaviour.AllowsAutomaticFacing;
    }

    // Any active behaviour may suppress enemy targeting, even one that does
    // not currently control this unit's movement/facing.
    public bool AllowsEnemyTargeting()
    {
        for (int i = 0; i < behaviours.Length; i++)
        {
            UnitBehaviour behaviour = behaviours[i];
            if (behaviour != null && behaviour.isActiveAndEnabled && !behaviour.AllowsEnemyTargeting)
            {
                return false;
            }
        }

        return true;
    }

    public int GetActiveBehaviourPriority()
    {
        UnitBehaviour behaviour = SelectBehaviour();
        return behaviour != null ? behaviour.priority : 0;
    }

    public void NotifyAttackCompleted()
    {
        for (int i = 0; i < behaviours.Length; i++)
        {
            UnitBehaviour behaviour = behaviours[i];
            if (behaviour != null && behaviour.isActiveAndEnabled)
            {
                // Every enabled behaviour is notified, not just the selected one, so each must
                // ignore notices outside its own attack state.
                behaviour.OnAttackCompleted(owner);
            }
        }
    }

    private UnitBehaviour SelectBehaviour()
    {
        if (owner == null)
        {
            // This covers a call made before Initialize. The behaviour list is still empty then,
            // so null is returned.
            owner = GetComponent<Unit>();
        }

        for (int i = 0; i < behaviours.Length; i++)
        {
            UnitBehaviour behaviour = behaviours[i];
            if (behaviour != null && behaviour.CanControl(owner))
            {
                return behaviour;
            }
        }

        return null;
    }
}
