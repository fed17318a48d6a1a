/*
 * Adds a faction to Unit and builds faction-aware behaviour on top of it. It finds same-faction
 * healing targets through the spatial index and routes movement through a per-faction batched
 * queue. It also steers relative to faction anchors and bases supplied by GameManager. Awake and
 * Reset overwrite the serialized faction with the subclass's DefaultFaction. Both healing queries
 * refill one shared candidate list. The position helpers fall back to the world origin when no
 * GameManager instance exists.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

public abstract class FactionUnit : Unit
{
    protected abstract UnitFaction DefaultFaction { get; }

    [Header("Faction")]
    [SerializeField] private UnitFaction faction;

    public UnitFaction Faction
    {
        get => faction;
        protected set => faction = value;
    }

    /// <summary>
    /// Any faction other than Defender opposes Defender, and only Defender opposes Enemy.
    /// </summary>
    public UnitFaction OpposingFaction =>
        faction != UnitFaction.Defender
            ? UnitFaction.Defender
            : UnitFaction.Enemy;

    /// <summary>
    /// A reused buffer that UnitSpatialWorld.GetInRange fills for both healing queries. Its
    /// contents hold only until the next query.
    /// </summary>
    private readonly List<FactionUnit> healingCandidates = new List<FactionUnit>(32);

    /// <summary>
    /// The spatial query is a coarse pass using the absolute range, and the squared-distance check
    /// then narrows it. Because bestDistanceSqr starts at range squared, a candidate exactly on the
    /// edge still counts. Null is returned when nothing qualifies.
    /// </summary>
    protected FactionUnit GetClosestHealingTarget(Vector2 position, float range)
    {
        FactionUnit closest = null;
        float bestDistanceSqr = range * range;
        UnitSpatialWorld.GetInRange(position, Mathf.Abs(range), healingCandidates);
        EvaluateHealingTargets(healingCandidates, position, ref closest, ref bestDistanceSqr);
        return closest;
    }

    protected void GetHealingTargetsInRange(
        Vector2 position,
        float range,
        List<Damagable> result)
    {
        result.Clear();
        float rangeSqr = range * range;
        UnitSpatialWorld.GetInRange(position, Mathf.Abs(range), healingCandidates);
        CollectHealingTargets(healingCandidates, position, rangeSqr, result);
    }

    private void EvaluateHealingTargets<T>(
        IReadOnlyList<T> candidates,
        Vector2 position,
        ref FactionUnit closest,
        ref float bestDistanceSqr)
        where T : FactionUnit
    {
        for (int i = 0; i < candidates.Count; i++)
        {
            T candidate = candidates[i];
            if (!IsValidHealingTarget(candidate)) continue;

            float distanceSqr = (UnitSpatialWorld.Position(candidate) - position).sqrMagnitude;
            // Because the test is > rather than >=, a later candidate at equal distance replaces
            // the earlier one.
            if (distanceSqr > bestDistanceSqr) continue;

            bestDistanceSqr = distanceSqr;
            closest = candidate;
        }
    }

    private void CollectHealingTargets<T>(
        IReadOnlyList<T> candidates,
        Vector2 position,
        float rangeSqr,
        List<Damagable> result)
        where T : FactionUnit
    {
        for (int i = 0; i < candidates.Count; i++)
        {
            T candidate = candidates[i];
            if (!IsValidHealingTarget(candidate)) continue;
            if ((UnitSpatialWorld.Position(candidate) - position).sqrMagnitude > rangeSqr) continue;
            result.Add(candidate);
        }
    }

    /// <summary>
    /// A valid target shares this unit's faction, is not this unit, and is alive with positive
    /// hits. It must also have a transform and pass CanAttackTarget on that transform.
    /// </summary>
    private bool IsValidHealingTarget(FactionUnit candidate)
    {
        return candidate != null
               && candidate != this
               && candidate.Faction == faction
               && candidate.IsAlive()
               && candidate.currentHits > 0
               && candidate.GetTransform() != null
               && CanAttackTarget(candidate.GetTransform());
    }

    protected virtual void Reset()
    {
        ApplyDefaultFaction();
    }

    /// <summary>
    /// The default faction is applied first, so it is already set while base initialization runs.
    /// </summary>
    protected override void Awake()
    {
        ApplyDefaultFaction();
        base.Awake();
    }

    protected override bool UsesBatchedMovement => true;

    /// <summary>
    /// Defenders queue with DefenderManager and every other faction with EnemyManager. If that
    /// manager is missing, the unit moves itself at once instead of waiting for the batch.
    /// </summary>
    protected override void QueueBatchedMovement(Vector3 desired)
    {
        IUnitMovementQueue queue = faction != UnitFaction.Defender
            ? EnemyManager.Instance
            : DefenderManager.Instance;

        if (queue != null)
            queue.QueueMovement(this, desired);
        else
            UpdateUnitMove(desired);
    }

    /// <summary>
    /// For a desired vector up to length 1, the command carries it unchanged, so length 0.5 keeps
    /// half speed. Anything under 0.0001 in length becomes zero. The command starts from the
    /// current x/y with a zero stop threshold and a speed multiplier of 1.
    /// </summary>
    public virtual UnitMovementCommand CreateMovementCommand(int unitIndex, Vector3 desired)
    {
        float desiredMagnitude = Mathf.Clamp01(desired.magnitude);
        Vector2 direction = desiredMagnitude > 0.0001f
            ? (Vector2)(desired / desiredMagnitude)
            : Vector2.zero;

        return new UnitMovementCommand
        {
            unitIndex = unitIndex,
            position = new float2(GetTransform().position.x, GetTransform().position.y),
            desired = new float2(direction.x, direction.y) * desiredMagnitude,
            speed = MovementSpeed,
            deltaTime = GetMovementDeltaTime(),
            stopThreshold = 0f,
            currentSpeedMultiplier = 1f
        };
    }

    /// <summary>
    /// Takes a batch result, storing its desired vector and moving to the computed x/y while
    /// keeping the current z.
    /// </summary>
    public virtual void ApplyMovementResult(UnitMovementResult result)
    {
        lastDesired = new Vector3(result.lastDesired.x, result.lastDesired.y, 0f);
        SetPosition(
            new Vector3(result.position.x, result.position.y, GetTransform().position.z));
    }

    private void ApplyDefaultFaction()
    {
        faction = DefaultFaction;
    }

    protected Vector2 GetOwnBasePosition()
    {
        if (GameManager.Instance == null)
            return Vector2.zero;

        return GameManager.Instance.GetFactionAnchorPosition(faction);
    }

    /// <summary>
    /// Returns a unit steering vector: toward the anchor beyond the outer radius, away from it
    /// inside the inner radius, and zero within the band. The range components may come in either
    /// order, so (5, 2) at distance 1 gives inner 2 and outer 5 and pushes away. On the anchor
    /// itself a random direction gives the push a defined heading.
    /// </summary>
    protected Vector2 GetDesiredTowardsRadiusRange(Vector2 anchor, Vector2 radiusRange)
    {
        Vector2 toAnchor = anchor - (Vector2)GetTransform().position;
        float distanceToAnchor = toAnchor.magnitude;
        float minRadius = Mathf.Max(0f, Mathf.Min(radiusRange.x, radiusRange.y));
        float maxRadius = Mathf.Max(minRadius, Mathf.Max(radiusRange.x, radiusRange.y));

        if (distanceToAnchor > maxRadius)
            return toAnchor.normalized;

        if (distanceToAnchor < minRadius)
        {
            if (toAnchor.sqrMagnitude < 0.0001f)
                toAnchor = UnityEngine.Random.insideUnitCircle.normalized;

            return -toAnchor.normalized;
        }

        return Vector2.zero;
    }

    protected bool TryGetCenterIdleRadiusRange(out Vector2 radiusRange)
    {
        GameManager gameManager = GameManager.Instance;

        if (gameManager != null)
            return gameManager.TryGetCenterIdleRadiusRange(out radiusRange);

        radiusRange = Vector2.zero;
        return false;
    }

    protected Vector2 GetOpposingBasePosition()
    {
        if (GameManager.Instance == null)
            return Vector2.zero;

        return GameManager.Instance.GetBasePosition(OpposingFaction);
    }

    /// <summary>
    /// Without a GameManager the distance is measured from the world origin, matching the position
    /// fallbacks.
    /// </summary>
    protected float GetDistanceToOwnBase(Vector2 position)
    {
        if (GameManager.Instance == null)
            return Vector2.Distance(position, Vector2.zero);

        return GameManager.Instance.GetDistanceToFactionAnchor(faction, position);
    }

    protected float GetDistanceToOpposingBase(Vector2 position)
    {
        if (GameManager.Instance == null)
            return Vector2.Distance(position, Vector2.zero);

        return GameManager.Instance.GetDistanceToBase(
            OpposingFaction,
            position);
    }
}
