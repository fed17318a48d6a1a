/*
 * Contract through which a unit's desired position is handed to a movement queue.
 */
using UnityEngine;

public interface IUnitMovementQueue
{
    void QueueMovement(FactionUnit unit, Vector3 desired);
}
