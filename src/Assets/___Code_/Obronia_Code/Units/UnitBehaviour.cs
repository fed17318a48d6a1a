using UnityEngine;

/// <summary>
/// Contributes a desired movement direction to a distinct unit. Higher priority
/// behaviours are selected when more than one behaviour can control the unit.
/// </summary>
[RequireComponent(typeof(UnitTargetController))]
public abstract class UnitBehaviour : MonoBehaviour
{
    [Tooltip("Higher-priority valid behaviours are selected first.")]
    public int priority;

    /// <summary>
    /// Returning currentBehaviourDirection leaves movement unchanged, and returning zero holds the
    /// unit still.
    /// </summary>
    public abstract Vector3 GetDesiredDirection(Unit owner, Vector3 currentBehaviourDirection);

    // True when this behaviour may replace standard input movement.
    public virtual bool OverridesCurrentBehaviourDirection => false;

    // True when automatic target/target-line flipping may run. Standard units
    // keep this enabled, while behaviours with their own facing rules disable it.
    public virtual bool AllowsAutomaticFacing => true;

    // False lets this behaviour suppress enemy targeting while it is active,
    // even if another behaviour currently controls movement.
    public virtual bool AllowsEnemyTargeting => true;

    public virtual bool CanControl(Unit owner)
    {
        // A disabled behaviour or a null owner never controls the unit, so the controller falls
        // through to the next priority.
        return isActiveAndEnabled && owner != null;
    }

    // Lets a behaviour reserve attacks for special timing, placement, or casting.
    public virtual bool CanAttack(Unit owner)
    {
        return true;
    }

    // Lets a behaviour move to another stage after one controlled attack.
    public virtual void OnAttackCompleted(Unit owner)
    {
    }
}
