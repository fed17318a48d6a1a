/*
 * Keeps per-faction unit bookkeeping and batched movement on top of a shared spatial index. During
 * the frame, units queue a desired direction. In LateUpdate the manager turns the queue into
 * commands, integrates them in a Burst parallel job, waits for it, and hands each result back to
 * its unit before the spatial world completes movement. Registration keeps a list of units plus a
 * dictionary of their list positions, and neighbour, range and closest-target queries go to the
 * spatial world using a square grid of cellSize. The native command and result buffers are reused
 * across frames and freed on disable.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;

[BurstCompile]
public struct UnitMovementIntegrationJob : IJobParallelFor
{
    [ReadOnly] public NativeArray<UnitMovementCommand> Commands;
    public NativeArray<UnitMovementResult> Results;

    /// <summary>
    /// Each command belongs to one queued unit. Index -1 marks a skipped slot, which keeps its
    /// position and yields a -1 result.
    /// </summary>
    public void Execute(int index)
    {
        UnitMovementCommand command = Commands[index];
        if (command.unitIndex < 0)
        {
            Results[index] = new UnitMovementResult { unitIndex = -1, position = command.position, lastDesired = float2.zero };
            return;
        }

        // Input strength is the length of desired clamped to [0,1]; below the command's stop
        // threshold the unit holds its position and reports no velocity.
        float magnitude = math.saturate(math.length(command.desired));
        if (magnitude < command.stopThreshold)
        {
            Results[index] = new UnitMovementResult
            {
                unitIndex = command.unitIndex,
                position = command.position,
                lastDesired = float2.zero
            };
            return;
        }

        // Normalizes with a small floor so a near-zero vector cannot divide by zero. Example:
        // desired (0.6,0.8), speed 2, multiplier 1 and deltaTime 0.02 give displacement (1.2,1.6)
        // and move the unit by (0.024,0.032); lastDesired keeps the per-second displacement, not
        // the step.
        float2 direction = command.desired / math.max(math.length(command.desired), 0.0001f);
        float2 displacement = direction * command.speed * magnitude *
                              command.currentSpeedMultiplier;
        Results[index] = new UnitMovementResult
        {
            unitIndex = command.unitIndex,
            position = command.position + displacement * command.deltaTime,
            lastDesired = displacement
        };
    }
}

public abstract class UnitFactionManager<TUnit> : MonoBehaviour, IUnitMovementQueue
    where TUnit : FactionUnit
{
    [Header("Grid")]
    public float cellSize = 0.6f;
    /// <summary>
    /// Scratch list reused by GetClosestUnitInSameCell so a query does not allocate.
    /// </summary>
    private readonly List<TUnit> cellCandidates = new List<TUnit>(32);
    /// <summary>
    /// Parallel lists: entry i of each belongs to the same queued request, and i is also that
    /// request's command and result slot.
    /// </summary>
    private readonly List<TUnit> pendingMovementUnits = new List<TUnit>();
    private readonly List<Vector3> pendingMovementDesired = new List<Vector3>();
    private NativeArray<UnitMovementCommand> movementCommands;
    private NativeArray<UnitMovementResult> movementResults;

    [Header("Separation Calculation")]
    [Tooltip("Legacy serialized setting. Shared ground separation now runs once per frame.")]
    public float separationCalculationInterval = 0.1f;
    [Tooltip("Legacy serialized setting. The shared job processes all ground units together.")]
    public int separationBatchSize = 10;
    /// <summary>
    /// Maps each registered unit to its index in Units; Unregister rewrites the entries after a
    /// removal to keep them exact.
    /// </summary>
    private readonly Dictionary<TUnit, int> unitIndices = new Dictionary<TUnit, int>();

    private static readonly ProfilerMarker MovementMarker =
        new ProfilerMarker("Units.Movement");

    protected abstract List<TUnit> Units { get; }

    protected virtual void Update()
    {
        UnitSpatialWorld.UpdateSeparation();
    }

    /// <summary>
    /// Movement is applied after every Update has queued its requests, and then the spatial world
    /// finishes its own movement pass.
    /// </summary>
    protected virtual void LateUpdate()
    {
        ApplyQueuedMovementJobs();
        UnitSpatialWorld.CompleteMovement(this);
    }

    public void QueueMovement(FactionUnit unit, Vector3 desired)
    {
        // Units of another faction type move at once instead of joining this manager's batch.
        if (!(unit is TUnit typed))
        {
            unit.UpdateUnitMove(desired);
            return;
        }

        pendingMovementUnits.Add(typed);
        pendingMovementDesired.Add(desired);
    }

    private void ApplyQueuedMovementJobs()
    {
        using (MovementMarker.Auto())
        {
            int count = pendingMovementUnits.Count;
            if (count == 0)
                return;

            EnsureCapacity(ref movementCommands, count);
            EnsureCapacity(ref movementResults, count);
            NativeArray<UnitMovementCommand> commands = movementCommands;
            NativeArray<UnitMovementResult> results = movementResults;

            for (int i = 0; i < count; i++)
            {
                TUnit unit = pendingMovementUnits[i];
                // Invalid or unregistered units still take a slot, with index -1, so commands,
                // results and pending lists stay aligned.
                if (unit == null || !unitIndices.ContainsKey(unit) ||
                    !unit.IsAlive() || unit.GetTransform() == null)
                {
                    commands[i] = new UnitMovementCommand { unitIndex = -1 };
                    continue;
                }
                commands[i] = unit.CreateMovementCommand(i, pendingMovementDesired[i]);
            }

            // Scheduled in batches of 32 and completed at once, so the results are ready
            // synchronously this frame.
            JobHandle handle = new UnitMovementIntegrationJob
            {
                Commands = commands,
                Results = results
            }.Schedule(count, 32);
            handle.Complete();

            for (int i = 0; i < count; i++)
            {
                UnitMovementResult result = results[i];
                // The result index is the pending-list slot. Skipped slots are dropped, and each
                // unit is checked again before its result is applied.
                if (result.unitIndex < 0 || result.unitIndex >= count)
                    continue;
                TUnit unit = pendingMovementUnits[result.unitIndex];
                if (unit == null || !unitIndices.ContainsKey(unit) ||
                    !unit.IsAlive())
                    continue;
                unit.ApplyMovementResult(result);
            }

            // The queue is emptied only when there was work; with zero entries the early return
            // leaves it already empty.
            pendingMovementUnits.Clear();
            pendingMovementDesired.Clear();
        }
    }

    public virtual void Register(TUnit unit)
    {
        if (unit == null || unitIndices.ContainsKey(unit))
            return;

        // The new unit's index is the list count before appending, so the map and the list agree.
        unitIndices.Add(unit, Units.Count);
        Units.Add(unit);
        UnitSpatialWorld.Register(unit);
    }

    public virtual void Unregister(TUnit unit)
    {
        if ((object)unit == null || !unitIndices.TryGetValue(unit, out int index))
            return;

        unitIndices.Remove(unit);
        UnitSpatialWorld.Unregister(unit);
        // Removing shifts later units down by one, so their stored indices are rewritten: in
        // [A,B,C], removing A maps B to 0 and C to 1.
        Units.RemoveAt(index);

        for (int i = index; i < Units.Count; i++)
            unitIndices[Units[i]] = i;
    }

    public virtual void ClearRegisteredUnits()
    {
        for (int i = 0; i < Units.Count; i++)
            UnitSpatialWorld.Unregister(Units[i]);

        Units.Clear();
        unitIndices.Clear();
        pendingMovementUnits.Clear();
        pendingMovementDesired.Clear();
        cellCandidates.Clear();
    }

    private static void EnsureCapacity<T>(ref NativeArray<T> buffer, int required)
        where T : struct
    {
        if (buffer.IsCreated && buffer.Length >= required)
            return;

        // Grows to a power of two of at least 64, so needing 100 gives 128. The old contents are
        // discarded, which works because every used slot is rewritten before the job runs.
        int capacity = Mathf.NextPowerOfTwo(Mathf.Max(64, required));
        if (buffer.IsCreated)
            buffer.Dispose();
        // A persistent allocation lives across frames and is released only through DisposeBuffer.
        buffer = new NativeArray<T>(capacity, Allocator.Persistent);
    }

    private static void DisposeBuffer<T>(ref NativeArray<T> buffer) where T : struct
    {
        if (buffer.IsCreated)
            buffer.Dispose();
        // Resetting to default makes a later call on the same buffer do nothing, so OnDestroy can
        // run OnDisable again.
        buffer = default;
    }

    protected virtual void OnDisable()
    {
        UnitSpatialWorld.ReleaseBuffers();
        DisposeBuffer(ref movementCommands);
        DisposeBuffer(ref movementResults);
        pendingMovementUnits.Clear();
        pendingMovementDesired.Clear();
    }

    public void GetNeighbors(Vector3 pos, List<TUnit> result)
    {
        Vector2Int c = GetCell(pos);

        // 3x3 supports whole-scene interaction radii up to one grid cell.
        Vector2 boundsMin = new Vector2((c.x - 1) * cellSize, (c.y - 1) * cellSize);
        Vector2 boundsMax = boundsMin + (Vector2.one * cellSize * 3f);
        UnitSpatialWorld.GetInBounds(boundsMin, boundsMax, result);
    }

    public void GetUnitsInRange(Vector3 pos, float range, List<TUnit> result)
    {
        // A non-positive range returns an emptied result without any query.
        if (range <= 0f)
        {
            result.Clear();
            return;
        }

        UnitSpatialWorld.GetInRange(pos, range, result);
    }

    protected TUnit GetClosestUnitInSameCell(Vector3 position)
    {
        // Only the one cell that holds position is searched, so a closer unit just across a cell
        // edge is not considered.
        Vector2Int cell = GetCell(position);
        Vector2 cellMin = new Vector2(cell.x * cellSize, cell.y * cellSize);
        UnitSpatialWorld.GetInBounds(cellMin, cellMin + (Vector2.one * cellSize), cellCandidates);

        TUnit closest = default;
        float closestDistance = float.PositiveInfinity;
        foreach (TUnit unit in cellCandidates)
        {
            if (TryGetTargetDistanceSqr(unit, position, out float distance) && distance < closestDistance)
            {
                closest = unit;
                closestDistance = distance;
            }
        }

        return closest;
    }

    protected TUnit GetBestUnitTarget(Vector3 position, float targetRange, UnitTargetType preferredTargetType, bool ignoreFlying = false)
    {
        if (targetRange <= 0f)
            return default;

        // A non-positive range returns no target. Otherwise the spatial world picks the closest
        // unit in range, given the preferred target type and the flying filter.
        return UnitSpatialWorld.Closest<TUnit>(
            position, targetRange, ignoreFlying, preferred: preferredTargetType);
    }

    /// <summary>
    /// Compares squared distances to skip the square root. Units that are dead, untargetable or
    /// lack a transform are rejected, and their distance stays at float.MaxValue.
    /// </summary>
    private bool TryGetTargetDistanceSqr(TUnit unit, Vector3 origin, out float distance)
    {
        distance = float.MaxValue;

        if (unit == null || !unit.IsAlive() || !unit.CanBeTargeted || unit.GetTransform() == null)
            return false;

        Vector2 delta = UnitSpatialWorld.Position(unit) - (Vector2)origin;
        distance = delta.sqrMagnitude;
        return true;
    }

    protected virtual void OnDestroy()
    {
        ClearRegisteredUnits();
        OnDisable();
    }

    protected Vector2Int GetCell(Vector3 pos)
    {
        // FloorToInt keeps negative coordinates in negative cells: with cellSize 0.6, x = -0.1
        // falls in cell -1 and x = 1.0 in cell 1.
        int x = Mathf.FloorToInt(pos.x / cellSize);
        int y = Mathf.FloorToInt(pos.y / cellSize);
        return new Vector2Int(x, y);
    }
}
