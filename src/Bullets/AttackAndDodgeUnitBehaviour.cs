/*
 * Turns each completed attack into a timed dodge. OnAttackCompleted stores the owner's position,
 * the number of positions left and a deadline, then picks a first random target within dodgeRange
 * on the XY plane. While dodging, CanControl claims control, CanAttack refuses attacks, and
 * GetDesiredDirection steers toward the target, picking a new one each time one is reached. Every
 * query checks the deadline first, so a timeout ends the dodge lazily rather than from an update
 * loop.
 */
using UnityEngine;

// After an attack, moves the owner in order to N random positions within range of where it stood.
// The dodge ends when all N positions are reached or the duration runs out.
public class AttackAndDodgeUnitBehaviour : UnitBehaviour
{
    [Min(0)]
    public int randomPositionCount = 2;
    [Min(0f)]
    public float dodgeRange = 3f;
    [Min(0.01f)]
    public float positionReachedDistance = 0.2f;
    [Min(0f)]
    public float duration = 5f;

    Vector3 dodgeOrigin;
    Vector3 dodgeTarget;
    int remainingPositions;
    bool isDodging;
    float dodgeEndTime;

    public override bool OverridesCurrentBehaviourDirection => isDodging;

    void Reset()
    {
        priority = 100;
    }

    public override bool CanControl(Unit owner)
    {
        CompleteDodgeIfTimedOut();
        return base.CanControl(owner) && isDodging;
    }

    public override bool CanAttack(Unit owner)
    {
        CompleteDodgeIfTimedOut();
        return !isDodging;
    }

    public override void OnAttackCompleted(Unit owner)
    {
        // A missing owner or a zero count or range skips the dodge, so isDodging stays false.
        if (owner == null || randomPositionCount <= 0 || dodgeRange <= 0f)
        {
            return;
        }

        dodgeOrigin = owner.GetTransform().position;
        remainingPositions = randomPositionCount;
        isDodging = true;
        // A negative duration is clamped to zero, so the dodge ends at the very next query.
        dodgeEndTime = Time.time + Mathf.Max(0f, duration);
        SelectNextPosition();
    }

    public override Vector3 GetDesiredDirection(Unit owner, Vector3 currentBehaviourDirection)
    {
        CompleteDodgeIfTimedOut();
        if (!isDodging || owner == null)
        {
            return currentBehaviourDirection;
        }

        Vector3 toTarget = dodgeTarget - owner.GetTransform().position;
        // Depth is dropped so a z difference never keeps a position from counting as reached.
        toTarget.z = 0f;
        if (toTarget.sqrMagnitude <= positionReachedDistance * positionReachedDistance)
        {
            // With randomPositionCount 2, the first arrival drops the count to 1 and picks a
            // second target; the second drops it to 0 and hands direction back.
            remainingPositions--;
            if (remainingPositions <= 0)
            {
                isDodging = false;
                return currentBehaviourDirection;
            }

            SelectNextPosition();
            toTarget = dodgeTarget - owner.GetTransform().position;
            toTarget.z = 0f;
        }

        return toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : Vector3.zero;
    }

    void OnDisable()
    {
        // Clears state so re-enabling never resumes a stale dodge.
        isDodging = false;
        remainingPositions = 0;
        dodgeEndTime = 0f;
    }

    void CompleteDodgeIfTimedOut()
    {
        if (!isDodging || Time.time < dodgeEndTime)
        {
            return;
        }

        isDodging = false;
        remainingPositions = 0;
    }

    void SelectNextPosition()
    {
        Vector2 randomOffset = Random.insideUnitCircle * dodgeRange;
        dodgeTarget = dodgeOrigin + new Vector3(randomOffset.x, randomOffset.y, 0f);
    }
}
