using UnityEngine;

/// <summary>
/// A declared standard behaviour. It preserves the existing unit movement while
/// providing an explicit low-priority override point for future behaviours.
/// </summary>
public class StandardUnitBehaviour : UnitBehaviour
{
    /// <summary>
    /// Passing the incoming direction through unchanged keeps the unit's existing movement.
    /// </summary>
    public override Vector3 GetDesiredDirection(Unit owner, Vector3 currentBehaviourDirection)
    {
        return currentBehaviourDirection;
    }
}
