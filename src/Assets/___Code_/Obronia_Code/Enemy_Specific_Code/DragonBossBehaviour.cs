/*
 * Drives a flying unit through a repeating cycle. In Entering it flies to an attack point beside
 * the defender base, and in Attacking it holds there for at least minimumAttackStay, allowing one
 * attack. In Exiting it flies to a farther point on the same side, and in Hidden its renderers
 * stay off for reappearDelay before it is moved to a new random side and height. Arrival-driven
 * transitions happen inside GetDesiredDirection, while time-driven ones happen in Update and
 * OnAttackCompleted, so the dragon leaves once the stay has elapsed whether or not it attacked.
 * The cycle starts on the first CanControl or GetDesiredDirection call, using the unit's current
 * position to pick the first side and height.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// A flying boss that flies in from the side, attacks while stationary, then
/// flies back out and reappears from a random side at a random height.
/// </summary>
public sealed class DragonBossBehaviour : UnitBehaviour
{
    private enum DragonState
    {
        Entering,
        Attacking,
        Exiting,
        Hidden
    }

    /// <summary>
    /// Distance in front of the dragon, toward the base, used as the cone attack aim point.
    /// </summary>
    private const float ConeAttackTargetDistance = 3f;

    [Header("Flight Path")]
    [Tooltip("Horizontal distance from the defending base at which the dragon waits to attack.")]
    [Min(0f), FormerlySerializedAs("attackRadius")]
    [SerializeField] private float attackHorizontalDistance = 5f;
    [Tooltip("Horizontal distance from the defending base at which the dragon disappears and changes position.")]
    [Min(0.01f), FormerlySerializedAs("outsideRadius")]
    [SerializeField] private float outsideHorizontalDistance = 11f;
    [Tooltip("Maximum vertical offset above or below the defending base for the dragon's flight path.")]
    [Min(0f)]
    [SerializeField] private float verticalRange = 4f;
    [Tooltip("How close the dragon must get to a flight destination before it is considered reached.")]
    [Min(0.01f)]
    [SerializeField] private float destinationReachedDistance = 0.25f;

    [Header("Reappearance")]
    [Tooltip("How long the dragon remains hidden before appearing at its next position.")]
    [Min(0f)]
    [SerializeField] private float reappearDelay = 1.5f;

    [Header("Attack")]
    [Tooltip("Minimum time the dragon remains at its attack position, whether or not it manages to attack.")]
    [Min(0.1f), FormerlySerializedAs("maximumAttackWait")]
    [SerializeField] private float minimumAttackStay = 6f;

    /// <summary>
    /// appearanceSide is -1 or +1 for the left or right of the base; appearanceVerticalOffset is
    /// added to the base's y for both flight points.
    /// </summary>
    private Unit owner;
    private Renderer[] visualRenderers = Array.Empty<Renderer>();
    /// <summary>
    /// Records which renderers were enabled at Awake, so showing the dragon again never turns on
    /// renderers that started disabled.
    /// </summary>
    private bool[] rendererInitialStates = Array.Empty<bool>();
    private DragonState state;
    private float appearanceSide;
    private float appearanceVerticalOffset;
    private Vector3 attackPosition;
    private Vector3 exitPosition;
    /// <summary>
    /// Shared deadline: the end of the attack stay while Attacking and the end of the hidden delay
    /// while Hidden.
    /// </summary>
    private float stateEndTime;
    private bool attackCompletedThisAppearance;
    private bool initialized;

    public override bool OverridesCurrentBehaviourDirection => true;

    // Preserve the flight direction used when it entered from a side position.
    public override bool AllowsAutomaticFacing => false;

    /// <summary>
    /// Before the cycle starts the dragon counts as targetable; afterwards it is targetable only
    /// while entering or attacking, never while exiting or hidden.
    /// </summary>
    public bool IsTargetable => !initialized || state == DragonState.Entering || state == DragonState.Attacking;

    public Vector3 GetConeAttackTargetPoint()
    {
        Vector3 reference = owner != null ? owner.GetTransform().position : transform.position;
        // Example: a dragon on the right side (+1) aims 3 units to its left, toward the base.
        return reference + Vector3.right * (-appearanceSide * ConeAttackTargetDistance);
    }

    private void Reset()
    {
        // Set when the component is added in the editor, so it outranks the trap placer's default
        // of 100.
        priority = 200;
    }

    private void Awake()
    {
        // Includes inactive children so their renderers are also hidden and restored.
        visualRenderers = GetComponentsInChildren<Renderer>(true);
        rendererInitialStates = new bool[visualRenderers.Length];
        for (int i = 0; i < visualRenderers.Length; i++)
        {
            rendererInitialStates[i] = visualRenderers[i] != null && visualRenderers[i].enabled;
        }
    }

    private void Update()
    {
        // Timers do not advance the cycle before it starts or after the unit dies.
        if (!initialized || owner == null || !owner.IsAlive())
        {
            return;
        }

        if (state == DragonState.Hidden && Time.time >= stateEndTime)
        {
            BeginNextAppearance();
            return;
        }

        if (state == DragonState.Attacking && Time.time >= stateEndTime)
        {
            BeginExit();
        }
    }

    public override bool CanControl(Unit candidate)
    {
        owner = candidate;

        // The cycle starts only when the base rules allow control, so a disabled component does
        // not start it.
        if (base.CanControl(candidate) && !initialized)
        {
            InitializeCycle();
        }

        return base.CanControl(candidate);
    }

    // The dragon spends almost all of its cycle approaching or leaving, so it
    // is always eligible to use one targeted attack at its attack position.
    public override bool CanAttack(Unit candidate)
    {
        // Only during the stay at the attack point, and only once per appearance.
        return initialized && state == DragonState.Attacking && !attackCompletedThisAppearance;
    }

    public override void OnAttackCompleted(Unit candidate)
    {
        if (state != DragonState.Attacking)
        {
            return;
        }

        attackCompletedThisAppearance = true;

        // Covers an attack that finishes after the stay has run out but before Update has started
        // the exit.
        if (Time.time >= stateEndTime)
        {
            BeginExit();
        }
    }

    public override Vector3 GetDesiredDirection(Unit candidate, Vector3 currentBehaviourDirection)
    {
        owner = candidate;

        if (owner == null)
        {
            return currentBehaviourDirection;
        }

        if (!initialized)
        {
            InitializeCycle();
        }

        switch (state)
        {
            case DragonState.Entering:
                // Entering and Exiting advance only here, so the dragon changes state only while
                // it is being asked for a direction.
                if (HasReached(attackPosition))
                {
                    // Snaps onto the exact point, since HasReached accepts anything within the
                    // reach distance.
                    owner.SetPosition(attackPosition);
                    state = DragonState.Attacking;
                    attackCompletedThisAppearance = false;
                    // The stay is never shorter than 0.1 seconds, even if the serialized value is
                    // lower.
                    stateEndTime = Time.time + Mathf.Max(0.1f, minimumAttackStay);
                    return Vector3.zero;
                }

                return DirectionTo(attackPosition);

            case DragonState.Exiting:
                if (HasReached(exitPosition))
                {
                    BeginHiddenDelay();
                    return Vector3.zero;
                }

                return DirectionTo(exitPosition);
        }

        // Attacking and Hidden return no movement, so the dragon hovers or stays put until a timer
        // moves it on.
        return Vector3.zero;
    }

    private void InitializeCycle()
    {
        if (owner == null)
        {
            return;
        }

        Vector2 center = GetArenaCenter();
        Vector2 currentOffset = (Vector2)owner.GetTransform().position - center;
        // Example: starting 8 units right of the centre gives side +1; exactly on the centre line,
        // the side is chosen at random.
        appearanceSide = Mathf.Abs(currentOffset.x) > 0.0001f
            ? Mathf.Sign(currentOffset.x)
            : UnityEngine.Random.value < 0.5f ? -1f : 1f;
        // Example: with verticalRange 4, a starting height 6 above the centre is clamped to 4.
        appearanceVerticalOffset = Mathf.Clamp(currentOffset.y, -Mathf.Max(0f, verticalRange), Mathf.Max(0f, verticalRange));

        ApplyAppearanceFacing();
        SetFlightDestinations(center);
        SetVisible(true);

        state = DragonState.Entering;
        initialized = true;

        if (owner is Enemy enemy)
        {
            // Reports this enemy to the enemy manager's perimeter state as soon as the cycle
            // starts.
            EnemyManager.Instance?.UpdateEnemyPerimeterState(enemy, true);
        }
    }

    private void BeginExit()
    {
        // Prevents restarting an exit that is already under way or already finished.
        if (owner == null || state == DragonState.Exiting || state == DragonState.Hidden)
        {
            return;
        }

        Vector2 center = GetArenaCenter();
        // Rebuilt from the current base position, keeping the same side and height.
        exitPosition = GetFlightPosition(center, GetOutsideHorizontalDistance());
        state = DragonState.Exiting;
    }

    private void BeginHiddenDelay()
    {
        state = DragonState.Hidden;
        stateEndTime = Time.time + Mathf.Max(0f, reappearDelay);
        SetVisible(false);
    }

    private void BeginNextAppearance()
    {
        appearanceSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
        appearanceVerticalOffset = UnityEngine.Random.Range(-Mathf.Max(0f, verticalRange), Mathf.Max(0f, verticalRange));

        Vector2 center = GetArenaCenter();
        ApplyAppearanceFacing();
        SetFlightDestinations(center);
        // The dragon is placed at the new side's exit point, so it flies in from outside;
        // ResetTarget drops whatever it was aiming at before hiding.
        owner.SetPosition(exitPosition);
        owner.ResetTarget();
        attackCompletedThisAppearance = false;
        SetVisible(true);
        state = DragonState.Entering;
    }

    private void ApplyAppearanceFacing()
    {
        if (owner == null)
        {
            return;
        }

        owner.SetSpriteFlipFromBehaviour(appearanceSide > 0f, priority);
    }

    private void SetFlightDestinations(Vector2 center)
    {
        float outsideDistance = GetOutsideHorizontalDistance();
        // Because the outside distance is always at least the attack distance plus the reach, this
        // clamp only affects negative values.
        float attackDistance = Mathf.Clamp(attackHorizontalDistance, 0f, outsideDistance);
        attackPosition = GetFlightPosition(center, attackDistance);
        exitPosition = GetFlightPosition(center, outsideDistance);
    }

    private float GetOutsideHorizontalDistance()
    {
        // Example: attack 5, reach 0.25 and outside 3 give 5.25, keeping the exit point beyond
        // reach of the attack point.
        return Mathf.Max(0.01f, outsideHorizontalDistance, attackHorizontalDistance + destinationReachedDistance);
    }

    private Vector3 GetFlightPosition(Vector2 center, float horizontalDistance)
    {
        return ToWorldPosition(new Vector2(
            center.x + appearanceSide * horizontalDistance,
            center.y + appearanceVerticalOffset));
    }

    private Vector2 GetArenaCenter()
    {
        return GameManager.Instance != null
            ? GameManager.Instance.GetBasePosition(UnitFaction.Defender)
            : Vector2.zero;
    }

    private Vector3 ToWorldPosition(Vector2 position)
    {
        float z = owner != null ? owner.GetTransform().position.z : transform.position.z;
        return new Vector3(position.x, position.y, z);
    }

    private bool HasReached(Vector3 destination)
    {
        // Converting to Vector2 drops the depth difference from the arrival check.
        Vector2 fromDestination = destination - owner.GetTransform().position;
        float reachedDistance = Mathf.Max(0.01f, destinationReachedDistance);

        return fromDestination.sqrMagnitude <= reachedDistance * reachedDistance;
    }

    private Vector3 DirectionTo(Vector3 destination)
    {
        Vector3 direction = destination - owner.GetTransform().position;
        direction.z = 0f;
        return direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero;
    }

    private void SetVisible(bool visible)
    {
        for (int i = 0; i < visualRenderers.Length; i++)
        {
            if (visualRenderers[i] != null)
            {
                // Hiding turns every renderer off; showing restores each one to its state at
                // Awake.
                visualRenderers[i].enabled = visible && rendererInitialStates[i];
            }
        }
    }

    private void OnDisable()
    {
        // Leaves the dragon visible and forces a new cycle, based on its position at that time,
        // the next time it is controlled.
        SetVisible(true);
        owner = null;
        initialized = false;
    }

    private void OnDrawGizmosSelected()
    {
        // Outside play mode the boxes are drawn around the world origin; their widths are twice
        // the attack and outside distances.
        Vector2 center = Application.isPlaying ? GetArenaCenter() : Vector2.zero;
        Gizmos.color = new Color(1f, 0.35f, 0.15f, 1f);
        Gizmos.DrawWireCube(center, new Vector3(Mathf.Max(0f, attackHorizontalDistance) * 2f, Mathf.Max(0f, verticalRange) * 2f, 0f));

        Gizmos.color = new Color(0.55f, 0.2f, 0.85f, 1f);
        Gizmos.DrawWireCube(center, new Vector3(GetOutsideHorizontalDistance() * 2f, Mathf.Max(0f, verticalRange) * 2f, 0f));

        if (!Application.isPlaying || !initialized)
        {
            return;
        }

        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(exitPosition, attackPosition);
        Gizmos.DrawWireSphere(attackPosition, Mathf.Max(0.01f, destinationReachedDistance));
    }
}
