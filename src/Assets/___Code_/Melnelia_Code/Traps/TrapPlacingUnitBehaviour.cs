/*
 * Steers a trap-placing unit to random points in a ring around its faction's anchor position,
 * stops it there, and allows attacks only while it is stopped, so its PlacingTrapAttack components
 * fire from that spot. GetDesiredDirection picks a point when none is set and sets waitingToPlace
 * once the unit is within reach. A TrapPlaced event from any of those attacks then clears the flag
 * and picks the next point. Control is refused while no placing attack is active and able to
 * place, which lets the controller fall back to a lower-priority behaviour. Event subscriptions
 * are made in OnEnable and removed in OnDisable, which also clears all cached state.
 */
using System;
using UnityEngine;

/// <summary>
/// Sends a trap-placing unit to a point in its faction's base area, waits until
/// a trap has been placed from that point, then chooses a new point.
/// </summary>
public sealed class TrapPlacingUnitBehaviour : UnitBehaviour
{
    /// <summary>
    /// The two radii bound a ring around the base centre; SelectNextDestination treats a max below
    /// the min as equal to the min.
    /// </summary>
    [Header("Placement Area")]
    [Tooltip("Minimum distance from the faction's base for a trap destination.")]
    [Min(0f)]
    [SerializeField] private float minBaseRadius = 2f;
    [Tooltip("Maximum distance from the faction's base for a trap destination.")]
    [Min(0f)]
    [SerializeField] private float maxBaseRadius = 5f;
    [Tooltip("The unit stops and places a trap within this distance of its destination.")]
    [Min(0.01f)]
    [SerializeField] private float destinationReachedDistance = 0.2f;

    private Unit owner;
    /// <summary>
    /// Starts empty so the loops in OnDisable and HasEnabledPlacingAttack have nothing to walk
    /// before OnEnable fills it.
    /// </summary>
    private PlacingTrapAttack[] placingAttacks = Array.Empty<PlacingTrapAttack>();
    /// <summary>
    /// destination is meaningful only while hasDestination is true; waitingToPlace reflects whether
    /// the last GetDesiredDirection call found the unit within reach.
    /// </summary>
    private Vector3 destination;
    private bool hasDestination;
    private bool waitingToPlace;

    public override bool OverridesCurrentBehaviourDirection => true;

    // Base-area placements must not be overridden just because an enemy drifts.
    public override bool AllowsEnemyTargeting => false;

    private void Reset()
    {
        // Unity calls Reset when the component is added in the editor; 100 outranks a behaviour
        // left at the default priority of 0 in the controller's descending sort.
        priority = 100;
    }

    private void OnEnable()
    {
        // Collected once per enable, so PlacingTrapAttack components added later are not
        // subscribed until the next enable.
        placingAttacks = GetComponents<PlacingTrapAttack>();
        for (int i = 0; i < placingAttacks.Length; i++)
        {
            placingAttacks[i].TrapPlaced += HandleTrapPlaced;
        }
    }

    private void OnDisable()
    {
        for (int i = 0; i < placingAttacks.Length; i++)
        {
            // Sibling components may already be destroyed when this one is disabled, so Unity's
            // null check skips them.
            if (placingAttacks[i] != null)
            {
                placingAttacks[i].TrapPlaced -= HandleTrapPlaced;
            }
        }

        // With no destination, the next GetDesiredDirection after re-enabling picks a fresh point.
        owner = null;
        hasDestination = false;
        waitingToPlace = false;
    }

    public override bool CanControl(Unit candidate)
    {
        // The owner is cached even when control is refused.
        owner = candidate;
        return base.CanControl(candidate) && HasEnabledPlacingAttack();
    }

    public override bool CanAttack(Unit candidate)
    {
        // Attacks are held back until the unit has arrived and stopped.
        return waitingToPlace && HasEnabledPlacingAttack();
    }

    public override Vector3 GetDesiredDirection(Unit candidate, Vector3 currentBehaviourDirection)
    {
        owner = candidate;

        if (owner == null)
        {
            return currentBehaviourDirection;
        }

        if (!hasDestination)
        {
            SelectNextDestination();
        }

        Vector3 toDestination = destination - owner.GetTransform().position;
        // Depth is ignored, so a z difference cannot keep the unit from counting as arrived.
        toDestination.z = 0f;

        // Example: a reach of 0.2 compares against 0.04, so a unit 0.15 away (0.0225) has arrived.
        float reachedDistance = Mathf.Max(0.01f, destinationReachedDistance);
        if (toDestination.sqrMagnitude <= reachedDistance * reachedDistance)
        {
            waitingToPlace = true;
            return Vector3.zero;
        }

        waitingToPlace = false;
        return toDestination.sqrMagnitude > 0.0001f ? toDestination.normalized : Vector3.zero;
    }

    private bool HasEnabledPlacingAttack()
    {
        for (int i = 0; i < placingAttacks.Length; i++)
        {
            if (placingAttacks[i] != null && placingAttacks[i].isActiveAndEnabled && placingAttacks[i].CanPlaceTrap)
            {
                return true;
            }
        }

        return false;
    }

    private void HandleTrapPlaced(Trap placedTrap)
    {
        // A trap placed while the unit is still travelling does not move its destination.
        if (!waitingToPlace)
        {
            return;
        }

        waitingToPlace = false;
        hasDestination = false;
        // If the unit is dead or cannot place, hasDestination stays false and the next
        // GetDesiredDirection picks a point.
        if (owner != null && owner.IsAlive() && HasEnabledPlacingAttack())
        {
            SelectNextDestination();
        }
    }

    private void SelectNextDestination()
    {
        Vector2 baseCenter = GetBaseCenter();
        float minRadius = Mathf.Max(0f, minBaseRadius);
        float maxRadius = Mathf.Max(minRadius, maxBaseRadius);
        // Drawing the squared radius spreads points evenly over the ring's area instead of
        // crowding the inner edge. Example: min 2, max 5 gives a draw from 4 to 25; a draw of 16
        // yields radius 4.
        float radiusSquared = UnityEngine.Random.Range(minRadius * minRadius, maxRadius * maxRadius);
        float radius = Mathf.Sqrt(radiusSquared);
        float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);

        destination = new Vector3(
            baseCenter.x + Mathf.Cos(angle) * radius,
            baseCenter.y + Mathf.Sin(angle) * radius,
            owner != null ? owner.GetTransform().position.z : transform.position.z);

        hasDestination = true;
    }

    private Vector2 GetBaseCenter()
    {
        if (GameManager.Instance == null)
        {
            // Without a GameManager the ring is centred on the unit itself; non-faction owners get
            // the same fallback below.
            return owner != null ? (Vector2)owner.GetTransform().position : (Vector2)transform.position;
        }

        if (owner is FactionUnit factionUnit)
        {
            return GameManager.Instance.GetFactionAnchorPosition(factionUnit.Faction);
        }

        return owner != null ? (Vector2)owner.GetTransform().position : (Vector2)transform.position;
    }

    private void OnDrawGizmosSelected()
    {
        // Outside play mode the rings are drawn around this object, and in play mode around the
        // faction anchor.
        Vector2 baseCenter = transform.position;
        FactionUnit factionUnit = GetComponent<FactionUnit>();

        if (Application.isPlaying && GameManager.Instance != null && factionUnit != null)
        {
            baseCenter = GameManager.Instance.GetFactionAnchorPosition(factionUnit.Faction);
        }

        Gizmos.color = new Color(0.3f, 0.8f, 1f, 1f);
        Gizmos.DrawWireSphere(baseCenter, Mathf.Max(0f, minBaseRadius));
        Gizmos.DrawWireSphere(baseCenter, Mathf.Max(minBaseRadius, maxBaseRadius));

        if (Application.isPlaying && hasDestination)
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(destination, Mathf.Max(0.01f, destinationReachedDistance));
        }
    }
}
