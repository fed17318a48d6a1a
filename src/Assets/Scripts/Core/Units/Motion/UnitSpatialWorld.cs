/*
 * Keeps one snapshot per frame of every registered faction unit in native arrays. Each unit is
 * indexed in a fine hash grid of 1-unit cells and a coarse bucket grid of 3-unit cells, and traps
 * sit in a separate coarse grid. Each query and job first calls EnsureSnapshot, which rebuilds all
 * unit data when a registration change marked it dirty or the frame advanced; PositionChanged
 * keeps cells current for moves in between. UpdateSeparation and ResolveGroundContacts run
 * parallel jobs over the snapshot and write results back to units; CompleteMovement starts contact
 * resolution once every active manager has moved. Range, nearest and bounds queries choose fine
 * cells, coarse cells or all buckets by radius, and list results come back in registration order.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;

/// <summary>
/// Unified spatial database for defenders, enemies, hierarchical queries, and ground separation.
/// </summary>
public static class UnitSpatialWorld
{
    /// <summary>
    /// Cell size of the hash grid shared with both jobs, used by queries with radius up to 1.
    /// </summary>
    public const float FineCellSize = 1f;
    /// <summary>
    /// Cell size of the unit and trap bucket grids used by larger queries and the nearest search.
    /// </summary>
    public const float CoarseCellSize = 3f;

    /// <summary>
    /// Registration order; after each rebuild a unit's position in this list is its snapshot index,
    /// so any removal shifts later units and must be followed by a rebuild.
    /// </summary>
    private static readonly List<FactionUnit> registered = new();
    /// <summary>
    /// Mirrors registered so duplicate and removal checks are constant time.
    /// </summary>
    private static readonly HashSet<FactionUnit> membership = new();
    private static readonly HashSet<TargetableTrap> trapMembership = new();
    /// <summary>
    /// Increases by one per trap registration and goes back to zero only in Reset, so each live
    /// trap has a distinct order value.
    /// </summary>
    private static int nextTrapRegistrationOrder;
    /// <summary>
    /// Snapshot index of each unit that was valid at the last rebuild; units skipped as invalid
    /// have no entry.
    /// </summary>
    private static readonly Dictionary<FactionUnit, int> indices = new();
    /// <summary>
    /// Coarse cell to snapshot indices; its lists come from and return to the buckets pool, so
    /// rebuilds reuse storage.
    /// </summary>
    private static readonly Dictionary<int2, List<int>> coarse = new();
    private static readonly Stack<List<int>> buckets = new();

    /// <summary>
    /// Capacity is a power of two at least registered.Count; only the first Count entries hold
    /// current data.
    /// </summary>
    private static NativeArray<UnitSnapshot> snapshots;
    /// <summary>
    /// Per-index output of the separation job.
    /// </summary>
    private static NativeArray<float2> separations;
    /// <summary>
    /// Per-index output of the contact job, overwritten on each of its passes.
    /// </summary>
    private static NativeArray<float2> corrections;
    /// <summary>
    /// Fine cell to snapshot indices, read by both jobs and by the small-radius queries.
    /// </summary>
    private static NativeParallelMultiHashMap<int2, int> fine;
    /// <summary>
    /// Frame of the last rebuild; -1 forces the next EnsureSnapshot to rebuild.
    /// </summary>
    private static int snapshotFrame = -1;
    /// <summary>
    /// Lets UpdateSeparation run its job at most once per frame.
    /// </summary>
    private static int separationFrame = -1;
    /// <summary>
    /// Frame that completedMovement belongs to.
    /// </summary>
    private static int movementFrame = -1;
    /// <summary>
    /// Cell each trap was bucketed under at registration, kept so Unregister can find the bucket
    /// without recomputing it from the trap's current position.
    /// </summary>
    private static readonly Dictionary<TargetableTrap, int2> trapCells = new();
    private static readonly Dictionary<int2, List<TargetableTrap>> trapCoarse = new();
    /// <summary>
    /// Registration counter value per trap, used to break distance ties and to sort trap results.
    /// </summary>
    private static readonly Dictionary<TargetableTrap, int> trapRegistrationOrder = new();
    private static readonly Stack<List<TargetableTrap>> trapBuckets = new();
    /// <summary>
    /// Set by every registration change, Invalidate and Dispose; cleared only when EnsureSnapshot
    /// finishes a rebuild.
    /// </summary>
    private static bool dirty = true;
    /// <summary>
    /// Bit 1 is the defender manager and bit 2 the enemy manager, counted only for movementFrame.
    /// </summary>
    private static int completedMovement;

    private static readonly ProfilerMarker SnapshotMarker =
        new("Units.SharedSnapshot");
    private static readonly ProfilerMarker SeparationMarker =
        new("Units.SharedGroundSeparation");
    private static readonly ProfilerMarker QueryMarker =
        new("Units.SpatialQuery");
    private static readonly ProfilerMarker ContactMarker =
        new("Units.GroundContacts");

    /// <summary>
    /// Runs at Unity's SubsystemRegistration stage, before the first scene loads, so static state
    /// from an earlier play session does not carry over when the domain is not reloaded; the list
    /// pools are left as they are.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        Dispose();
        registered.Clear();
        membership.Clear();
        trapMembership.Clear();
        trapCells.Clear();
        trapRegistrationOrder.Clear();
        // Going through the recycler returns the trap bucket lists to trapBuckets instead of
        // dropping them.
        RecycleTrapCoarse();
        nextTrapRegistrationOrder = 0;
    }

    public static void Register(FactionUnit unit)
    {
        // Unity's overloaded == also rejects destroyed objects, and HashSet.Add returning false
        // rejects a second registration.
        if (unit == null || !membership.Add(unit))
        {
            return;
        }

        registered.Add(unit);
        // Only marks the snapshot stale; the unit enters the grids at the next EnsureSnapshot.
        dirty = true;
    }

    public static void Register(TargetableTrap trap)
    {
        if (trap == null || !trapMembership.Add(trap))
        {
            return;
        }

        // The cell is taken from the position at registration and is not updated later if the trap
        // moves.
        int2 cell = Cell((Vector2)trap.transform.position, CoarseCellSize);
        trapCells.Add(trap, cell);
        trapRegistrationOrder.Add(trap, nextTrapRegistrationOrder++);
        if (!trapCoarse.TryGetValue(cell, out var bucket))
        {
            // Reuses an emptied list from the pool before allocating a new one.
            bucket = trapBuckets.Count > 0 ? trapBuckets.Pop() : new List<TargetableTrap>(4);
            trapCoarse.Add(cell, bucket);
        }

        bucket.Add(trap);
    }

    /// <summary>
    /// Forces the next query to rebuild the snapshot even if one was already built this frame.
    /// </summary>
    public static void Invalidate()
    {
        dirty = true;
    }

    /// <summary>
    /// Frees the native buffers and marks the snapshot dirty; registrations stay, so the next query
    /// allocates fresh buffers.
    /// </summary>
    public static void ReleaseBuffers()
    {
        Dispose();
    }

    public static void Unregister(FactionUnit unit)
    {
        // `is null` avoids Unity's overloaded ==, so a unit that was destroyed while still
        // registered can still be removed.
        if (unit is null || !membership.Remove(unit))
        {
            return;
        }

        // List.Remove shifts every later unit down one slot, which leaves snapshot indices stale
        // until the dirty rebuild.
        registered.Remove(unit);
        dirty = true;
        // When the last unit leaves, the native memory is released rather than held.
        if (registered.Count == 0)
        {
            Dispose();
        }
    }

    public static void Unregister(TargetableTrap trap)
    {
        if (trap is null || !trapMembership.Remove(trap))
        {
            return;
        }

        // Only traps that were registered have a stored cell; a bucket that becomes empty is
        // removed and returned to the pool.
        if (trapCells.Remove(trap, out var cell) &&
            trapCoarse.TryGetValue(cell, out var bucket))
        {
            bucket.Remove(trap);
            if (bucket.Count == 0)
            {
                trapCoarse.Remove(cell);
                trapBuckets.Push(bucket);
            }
        }

        trapRegistrationOrder.Remove(trap);
    }

    /// <summary>
    /// Setting the containers to default makes IsCreated false, and the -1 frames plus dirty make
    /// the next EnsureSnapshot allocate and rebuild from scratch.
    /// </summary>
    private static void Dispose()
    {
        if (snapshots.IsCreated) snapshots.Dispose();
        if (separations.IsCreated) separations.Dispose();
        if (corrections.IsCreated) corrections.Dispose();
        if (fine.IsCreated) fine.Dispose();
        snapshots = default;
        separations = default;
        corrections = default;
        fine = default;
        indices.Clear();
        RecycleCoarse();
        snapshotFrame = separationFrame = -1;
        movementFrame = -1;
        dirty = true;
    }

    /// <summary>
    /// Flooring rounds negatives down: (-0.5, 2.9) gives (-1, 0) with size 3 and (-1, 2) with size
    /// 1.
    /// </summary>
    private static int2 Cell(float2 position, float size)
    {
        return (int2)math.floor(position / size);
    }

    /// <summary>
    /// Clears every coarse list and pushes it onto the pool; runs on each rebuild and on Dispose.
    /// </summary>
    private static void RecycleCoarse()
    {
        foreach (var bucket in coarse.Values)
        {
            bucket.Clear();
            buckets.Push(bucket);
        }
        coarse.Clear();
    }

    private static void RecycleTrapCoarse()
    {
        foreach (var bucket in trapCoarse.Values)
        {
            bucket.Clear();
            trapBuckets.Push(bucket);
        }
        trapCoarse.Clear();
    }

    /// <summary>
    /// Creates the bucket on first use from the pool, or as a new list of capacity 8.
    /// </summary>
    private static void AddCoarse(int2 cell, int index)
    {
        if (!coarse.TryGetValue(cell, out var bucket))
        {
            bucket = buckets.Count > 0 ? buckets.Pop() : new List<int>(8);
            coarse.Add(cell, bucket);
        }
        bucket.Add(index);
    }

    private static void EnsureSnapshot()
    {
        // Rebuilds when a registration change made it dirty or the last build was on an earlier
        // frame; otherwise the current arrays and grids are reused.
        if (!dirty && snapshotFrame == Time.frameCount)
        {
            return;
        }
        using var scope = SnapshotMarker.Auto();
        int count = registered.Count;
        // Buffers only grow, and all four containers are replaced together so they share one
        // capacity: 100 units gives NextPowerOfTwo(100) = 128, and 10 units gives the minimum of
        // 64.
        if (!snapshots.IsCreated || snapshots.Length < count)
        {
            if (snapshots.IsCreated) snapshots.Dispose();
            if (separations.IsCreated) separations.Dispose();
            if (corrections.IsCreated) corrections.Dispose();
            if (fine.IsCreated) fine.Dispose();
            int capacity = Mathf.NextPowerOfTwo(Mathf.Max(64, count));
            snapshots = new NativeArray<UnitSnapshot>(
                capacity, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            separations = new NativeArray<float2>(
                capacity, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            corrections = new NativeArray<float2>(
                capacity, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            fine = new NativeParallelMultiHashMap<int2, int>(capacity, Allocator.Persistent);
        }
        // Grids and indices are rebuilt from nothing because snapshot indices may have shifted
        // since the last build.
        fine.Clear();
        RecycleCoarse();
        indices.Clear();
        for (int index = 0; index < count; index++)
        {
            var unit = registered[index];
            // Unity's == treats destroyed units and transforms as null.
            bool valid = unit != null && unit.GetTransform() != null;
            // Invalid entries still take their slot, with zero position, alive false and radius 0,
            // so snapshot index keeps matching registered index; mounted units also get radius 0.
            snapshots[index] = new UnitSnapshot
            {
                index = index,
                position = valid
                    ? (float2)(Vector2)unit.GetTransform().position
                    : float2.zero,
                alive = valid && unit.IsAlive(),
                flying = valid && unit.flying,
                faction = valid ? unit.Faction : UnitFaction.Defender,
                separationRadius = valid && !unit.IsMounted
                    ? unit.GetSeparationRadiusForManager()
                    : 0f
            };
            // Invalid units go into neither indices nor either grid, so no cell scan or job
            // reaches them.
            if (!valid) continue;
            indices[unit] = index;
            fine.Add(Cell(snapshots[index].position, FineCellSize), index);
            AddCoarse(Cell(snapshots[index].position, CoarseCellSize), index);
        }
        snapshotFrame = Time.frameCount;
        dirty = false;
    }

    /// <summary>
    /// Gives the snapshot position as of the last rebuild or PositionChanged update; units with no
    /// snapshot index fall back to their live transform.
    /// </summary>
    public static Vector2 Position(FactionUnit unit)
    {
        EnsureSnapshot();
        return indices.TryGetValue(unit, out int index)
            ? (Vector2)snapshots[index].position
            : (Vector2)unit.GetTransform().position;
    }

    public static void PositionChanged(Unit unit, Vector3 position)
    {
        // Patches only a snapshot that is current for this frame; a dirty or older snapshot will
        // reread every transform at its next rebuild anyway.
        if (dirty || snapshotFrame != Time.frameCount ||
            unit is not FactionUnit faction || !indices.TryGetValue(faction, out int index))
        {
            return;
        }
        var snapshot = snapshots[index];
        float2 next = new float2(position.x, position.y);
        int2 oldFine = Cell(snapshot.position, FineCellSize);
        int2 newFine = Cell(next, FineCellSize);
        if (!oldFine.Equals(newFine))
        {
            // Example: a move from (2.9, 0) to (3.1, 0) moves the index from fine cell (2,0) to
            // (3,0) and from coarse cell (0,0) to (1,0).
            fine.Remove(oldFine, index);
            fine.Add(newFine, index);
        }
        int2 oldCoarse = Cell(snapshot.position, CoarseCellSize);
        int2 newCoarse = Cell(next, CoarseCellSize);
        if (!oldCoarse.Equals(newCoarse))
        {
            // The old bucket exists because this index was added under the cell derived from the
            // same stored position.
            var bucket = coarse[oldCoarse];
            bucket.Remove(index);
            if (bucket.Count == 0)
            {
                coarse.Remove(oldCoarse);
                buckets.Push(bucket);
            }
            AddCoarse(newCoarse, index);
        }
        // Only the position is patched; alive, flying, faction and radius stay as they were
        // captured at the rebuild.
        snapshot.position = next;
        snapshots[index] = snapshot;
    }

    public static void UpdateSeparation()
    {
        // The frame check comes first, so repeated calls in one frame cost nothing; the stamp is
        // set only after results are delivered.
        if (separationFrame == Time.frameCount) return;
        EnsureSnapshot();
        using var scope = SeparationMarker.Auto();
        int count = registered.Count;
        // With no units the frame is not stamped, so a later call in the same frame tries again.
        if (count == 0) return;
        // Runs over Count indices in batches of 64, and Complete blocks until every result is
        // written, so separations can be read right away.
        new SharedGroundSeparationJob
        {
            Units = snapshots,
            Grid = fine,
            CellSize = FineCellSize,
            Results = separations
        }.Schedule(count, 64).Complete();
        // Null or destroyed entries are skipped and keep whatever cached separation they already
        // had.
        for (int index = 0; index < count; index++)
        {
            var unit = registered[index];
            if (unit != null)
            {
                unit.SetCachedSeparationFromManager(
                    new Vector3(separations[index].x, separations[index].y, 0f));
            }
        }
        separationFrame = Time.frameCount;
    }

    public static bool HasGroundNeighbor(
        FactionUnit unit, Vector2 position, float radius)
    {
        // Flying or mounted callers and radii of zero or less report no neighbour.
        if (unit.flying || unit.IsMounted || radius <= 0f)
        {
            return false;
        }
        EnsureSnapshot();
        float2 origin = position;
        // Covers every fine cell that overlaps the square around position; (0.5, 0.5) with radius
        // 0.6 spans cells -1 to 1 on both axes, nine cells.
        int2 min = Cell(origin - radius, FineCellSize);
        int2 max = Cell(origin + radius, FineCellSize);
        for (int x = min.x; x <= max.x; x++)
        {
            for (int y = min.y; y <= max.y; y++)
            {
                if (!fine.TryGetFirstValue(new int2(x, y), out int other,
                        out var iterator)) continue;
                do
                {
                    var neighbor = registered[other];
                    // Uses the given position against neighbours' snapshot positions with a strict
                    // <, so a neighbour exactly at radius does not count.
                    if (neighbor != null && neighbor != unit && neighbor.IsAlive() &&
                        !neighbor.flying && !neighbor.IsMounted &&
                        math.distancesq(origin, snapshots[other].position) <
                            radius * radius)
                    {
                        return true;
                    }
                } while (fine.TryGetNextValue(out other, ref iterator));
            }
        }
        return false;
    }

    public static void CompleteMovement(MonoBehaviour manager)
    {
        // Only the two manager singletons add a bit; any other caller is ignored.
        int bit = ReferenceEquals(manager, DefenderManager.Instance) ? 1 :
            ReferenceEquals(manager, EnemyManager.Instance) ? 2 : 0;
        if (bit == 0)
        {
            return;
        }
        // The first call of a new frame clears the bits left from the previous frame.
        if (movementFrame != Time.frameCount)
        {
            movementFrame = Time.frameCount;
            completedMovement = 0;
        }
        completedMovement |= bit;
        // Compares against managers active right now: with only defenders active, active is 1 and
        // the defender's call alone triggers resolution, while with both active both calls are
        // needed in this frame.
        int active =
            (DefenderManager.Instance != null &&
             DefenderManager.Instance.isActiveAndEnabled ? 1 : 0) |
            (EnemyManager.Instance != null &&
             EnemyManager.Instance.isActiveAndEnabled ? 2 : 0);
        bool isFinalActiveManager = completedMovement == active;
        // Skipped when game time does not advance, as when Time.timeScale is zero.
        if (isFinalActiveManager && Time.deltaTime > 0f)
        {
            ResolveGroundContacts();
        }
    }

    public static void ResolveGroundContacts()
    {
        using var scope = ContactMarker.Auto();
        EnsureSnapshot();
        int count = registered.Count;
        float maxRadius = 0f;
        // Fills contact inputs into existing snapshot fields: alive means alive, grounded and
        // unmounted, and flying means the opposite; these values stay in the snapshot until the
        // next rebuild.
        for (int index = 0; index < count; index++)
        {
            var unit = registered[index];
            var snapshot = snapshots[index];
            bool groundSolid = unit != null && unit.IsAlive() &&
                !unit.flying && !unit.IsMounted;
            snapshot.alive = groundSolid;
            snapshot.flying = !groundSolid;
            snapshot.separationRadius =
                groundSolid
                    ? Mathf.Max(0f, unit.GetSeparationRadiusForManager())
                    : 0f;
            // Units under external movement control or knockback get inverse mass 0; weight is
            // clamped to 0.01, so weight 2 gives 0.5 and weight 0 gives 100.
            snapshot.inverseMass = groundSolid &&
                !unit.IsExternallyMovementControlled && !unit.IsKnockbackActive
                    ? 1f / Mathf.Max(0.01f, unit.weight)
                    : 0f;
            snapshots[index] = snapshot;
            // MaxRadius given to the job is the largest half separation radius; if it is zero, no
            // ground unit has extent and the job is skipped.
            maxRadius = Mathf.Max(maxRadius, snapshot.separationRadius * 0.5f);
        }
        if (count == 0 || maxRadius <= 0f) return;
        // Two passes; the second runs the job on the snapshot as it stands after the first pass's
        // SetPosition calls.
        for (int pass = 0; pass < 2; pass++)
        {
            new GroundContactJob
            {
                Units = snapshots,
                Grid = fine,
                CellSize = FineCellSize,
                MaxRadius = maxRadius,
                Results = corrections
            }.Schedule(count, 64).Complete();
            for (int index = 0; index < count; index++)
            {
                // Units with a zero correction are left alone; moved units keep their transform's
                // z.
                if (math.lengthsq(corrections[index]) <= 0f) continue;
                var unit = registered[index];
                float2 target = snapshots[index].position + corrections[index];
                unit.SetPosition(new Vector3(
                    target.x, target.y, unit.GetTransform().position.z),
                    false);
            }
        }
    }

    public static void GetInRange<T>(Vector2 position, float radius, List<T> result)
        where T : FactionUnit
    {
        // Clears first so callers can reuse one list; a negative or NaN radius leaves it empty.
        result.Clear();
        if (radius < 0f || float.IsNaN(radius)) return;
        EnsureSnapshot();
        using var query = QueryMarker.Auto();
        float2 origin = position;
        float radiusSqr = radius * radius;
        // Above 48 it walks every occupied coarse bucket, culled by CellDistanceSqr, instead of
        // the bounding square, which at radius 48 already spans 33 by 33 coarse cells.
        if (radius > 48f)
        {
            foreach (var bucket in coarse)
            {
                if (CellDistanceSqr(origin, bucket.Key) > radiusSqr) continue;
                foreach (int index in bucket.Value)
                {
                    AddInRange(index, origin, radiusSqr, result);
                }
            }
        }
        else if (radius <= FineCellSize)
        {
            // Radii up to 1 use the fine grid, at most three cells per axis; radius 1 at 0.5 spans
            // cells -1 to 1.
            int2 min = Cell(origin - radius, FineCellSize);
            int2 max = Cell(origin + radius, FineCellSize);
            for (int x = min.x; x <= max.x; x++)
            {
                for (int y = min.y; y <= max.y; y++)
                {
                    if (!fine.TryGetFirstValue(new int2(x, y), out int index, out var it))
                    {
                        continue;
                    }
                    do { AddInRange(index, origin, radiusSqr, result); }
                    while (fine.TryGetNextValue(out index, ref it));
                }
            }
        }
        else
        {
            // Middle radii scan coarse cells in the bounding square; radius 5 at the origin spans
            // cells -2 to 1, sixteen cells.
            int2 min = Cell(origin - radius, CoarseCellSize);
            int2 max = Cell(origin + radius, CoarseCellSize);
            for (int x = min.x; x <= max.x; x++)
            {
                for (int y = min.y; y <= max.y; y++)
                {
                    if (!coarse.TryGetValue(new int2(x, y), out var bucket)) continue;
                    foreach (int index in bucket)
                    {
                        AddInRange(index, origin, radiusSqr, result);
                    }
                }
            }
        }
        // Sorting by snapshot index gives registration order, whichever strategy or hash order
        // found the units.
        result.Sort(RegistrationComparer<T>.Instance);
    }

    public static T AnyInRange<T>(
        Vector2 position, float radius, T excluded = null,
        bool ignoreFlying = false) where T : FactionUnit
    {
        // Returns the first unit that passes in scan order, not the nearest; a negative or NaN
        // radius returns null.
        if (radius < 0f || float.IsNaN(radius)) return null;
        EnsureSnapshot();
        using var query = QueryMarker.Auto();
        float2 origin = position;
        float radiusSqr = radius * radius;
        if (radius > 48f)
        {
            foreach (var bucket in coarse)
            {
                if (CellDistanceSqr(origin, bucket.Key) > radiusSqr) continue;
                T result = AnyInRange(
                    bucket.Value, origin, radiusSqr, excluded, ignoreFlying);
                if (result != null) return result;
            }
        }
        else if (radius <= FineCellSize)
        {
            int2 min = Cell(origin - radius, FineCellSize);
            int2 max = Cell(origin + radius, FineCellSize);
            for (int x = min.x; x <= max.x; x++)
            {
                for (int y = min.y; y <= max.y; y++)
                {
                    if (!fine.TryGetFirstValue(new int2(x, y), out int index,
                            out var iterator)) continue;
                    do
                    {
                        T result = AnyInRange(
                            index, origin, radiusSqr, excluded, ignoreFlying);
                        if (result != null) return result;
                    } while (fine.TryGetNextValue(out index, ref iterator));
                }
            }
        }
        else
        {
            int2 min = Cell(origin - radius, CoarseCellSize);
            int2 max = Cell(origin + radius, CoarseCellSize);
            for (int x = min.x; x <= max.x; x++)
            {
                for (int y = min.y; y <= max.y; y++)
                {
                    if (!coarse.TryGetValue(new int2(x, y), out var bucket)) continue;
                    T result = AnyInRange(
                        bucket, origin, radiusSqr, excluded, ignoreFlying);
                    if (result != null) return result;
                }
            }
        }
        return null;
    }

    private static T AnyInRange<T>(
        List<int> bucket, float2 origin, float radiusSqr, T excluded,
        bool ignoreFlying) where T : FactionUnit
    {
        for (int index = 0; index < bucket.Count; index++)
        {
            T result = AnyInRange(
                bucket[index], origin, radiusSqr, excluded, ignoreFlying);
            if (result != null) return result;
        }
        return null;
    }

    private static T AnyInRange<T>(
        int index, float2 origin, float radiusSqr, T excluded,
        bool ignoreFlying) where T : FactionUnit
    {
        // `is null` catches a failed type cast, and `== null` catches a destroyed unit; flying
        // units are skipped under ignoreFlying unless they ignore that restriction.
        T unit = registered[index] as T;
        return unit is null || unit == null || unit == excluded ||
            math.distancesq(origin, snapshots[index].position) > radiusSqr ||
            !unit.IsAlive() || !unit.CanBeTargeted ||
            (ignoreFlying && unit.flying && !unit.IgnoresFlyingTargetRestriction)
                ? null
                : unit;
    }

    public static void GetInBounds<T>(Vector2 min, Vector2 max, List<T> result)
        where T : FactionUnit
    {
        // Queries the circle around the rectangle, then keeps only the half-open box [min, max);
        // min (0,0) and max (4,2) give centre (2,1) and radius √20/2 ≈ 2.24.
        GetInRange((min + max) * 0.5f, Vector2.Distance(min, max) * 0.5f, result);
        // Iterating backwards keeps the sorted order and keeps earlier indices valid across
        // RemoveAt.
        for (int index = result.Count - 1; index >= 0; index--)
        {
            Vector2 position = Position(result[index]);
            if (position.x < min.x || position.y < min.y ||
                position.x >= max.x || position.y >= max.y)
            {
                result.RemoveAt(index);
            }
        }
    }

    private static void AddInRange<T>(
        int index, float2 origin, float radiusSqr, List<T> result) where T : FactionUnit
    {
        // Filters only on type, liveness and an inclusive distance check against the snapshot
        // position.
        var unit = registered[index] as T;
        if (!(unit is null) && unit != null && unit.IsAlive() &&
            math.distancesq(origin, snapshots[index].position) <= radiusSqr)
        {
            result.Add(unit);
        }
    }

    // Squared distance from a point to the nearest point on a coarse cell.
    private static float CellDistanceSqr(float2 origin, int2 cell)
    {
        // Example: origin (4,1) and cell (0,0) give box [0,3]², clamped point (3,1) and squared
        // distance 1; an origin inside the cell gives 0.
        float2 min = (float2)cell * CoarseCellSize;
        float2 max = min + CoarseCellSize;
        return math.distancesq(origin, math.clamp(origin, min, max));
    }

    public static TargetableTrap ClosestOpposingTrap(
        UnitFaction attackingFaction, Vector2 position, float range)
    {
        // NaN returns null; a negative range is clamped to 0 below.
        if (float.IsNaN(range))
        {
            return null;
        }

        float effectiveRange = Mathf.Max(0f, range);
        // These start values make the range inclusive: a trap exactly at range matches the bound
        // and wins the tie because closestOrder starts at int.MaxValue, and ties between traps go
        // to the lower registration order.
        float closestDistanceSqr = effectiveRange * effectiveRange;
        TargetableTrap closest = null;
        int closestOrder = int.MaxValue;
        // Above 48 it walks every occupied trap bucket, culled against the best distance found so
        // far.
        if (effectiveRange > 48f)
        {
            foreach (var candidateCell in trapCoarse)
            {
                if (CellDistanceSqr(position, candidateCell.Key) >
                    closestDistanceSqr)
                {
                    continue;
                }
                EvaluateTrapBucket(
                    candidateCell.Value,
                    attackingFaction,
                    position,
                    ref closest,
                    ref closestDistanceSqr,
                    ref closestOrder);
            }
            return closest;
        }

        // Otherwise it scans coarse cells in the bounding square of the range.
        int2 min = Cell(
            position - Vector2.one * effectiveRange, CoarseCellSize);
        int2 max = Cell(
            position + Vector2.one * effectiveRange, CoarseCellSize);
        for (int x = min.x; x <= max.x; x++)
        {
            for (int y = min.y; y <= max.y; y++)
            {
                if (!trapCoarse.TryGetValue(new int2(x, y), out var bucket))
                {
                    continue;
                }

                EvaluateTrapBucket(
                    bucket,
                    attackingFaction,
                    position,
                    ref closest,
                    ref closestDistanceSqr,
                    ref closestOrder);
            }
        }
        return closest;
    }


    public static void GetOpposingTrapsInRange(
        UnitFaction attackingFaction, Vector2 position, float range,
        List<Damagable> result)
    {
        if (float.IsNaN(range))
        {
            return;
        }

        // Appends without clearing; only the entries added by this call are sorted, so the
        // caller's earlier entries keep their place.
        int originalCount = result.Count;
        float effectiveRange = Mathf.Max(0f, range);
        float rangeSqr = effectiveRange * effectiveRange;
        if (effectiveRange > 48f)
        {
            foreach (var candidateCell in trapCoarse)
            {
                if (CellDistanceSqr(position, candidateCell.Key) > rangeSqr)
                {
                    continue;
                }
                AddTrapsInRange(
                    candidateCell.Value,
                    attackingFaction,
                    position,
                    rangeSqr,
                    result);
            }
            SortAddedTraps(result, originalCount);
            return;
        }

        int2 min = Cell(position - Vector2.one * effectiveRange, CoarseCellSize);
        int2 max = Cell(position + Vector2.one * effectiveRange, CoarseCellSize);
        for (int x = min.x; x <= max.x; x++)
        {
            for (int y = min.y; y <= max.y; y++)
            {
                if (trapCoarse.TryGetValue(new int2(x, y), out var bucket))
                {
                    AddTrapsInRange(
                        bucket, attackingFaction, position, rangeSqr, result);
                }
            }
        }
        SortAddedTraps(result, originalCount);
    }

    private static void EvaluateTrapBucket(
        List<TargetableTrap> bucket,
        UnitFaction attackingFaction,
        Vector2 position,
        ref TargetableTrap closest,
        ref float closestDistanceSqr,
        ref int closestOrder)
    {
        for (int index = 0; index < bucket.Count; index++)
        {
            var trap = bucket[index];
            if (trap == null || !trap.IsAlive() || trap.Faction == attackingFaction)
            {
                continue;
            }

            // Uses the trap's current transform position, while the bucket was chosen from its
            // position at registration.
            float distanceSqr =
                ((Vector2)trap.transform.position - position).sqrMagnitude;
            int order = trapRegistrationOrder[trap];
            if (distanceSqr < closestDistanceSqr ||
                (distanceSqr == closestDistanceSqr && order < closestOrder))
            {
                closest = trap;
                closestDistanceSqr = distanceSqr;
                closestOrder = order;
            }
        }
    }

    private static void AddTrapsInRange(
        List<TargetableTrap> bucket,
        UnitFaction attackingFaction,
        Vector2 position,
        float radiusSqr,
        List<Damagable> result)
    {
        for (int index = 0; index < bucket.Count; index++)
        {
            var trap = bucket[index];
            if (trap != null && trap.IsAlive() && trap.Faction != attackingFaction &&
                ((Vector2)trap.transform.position - position).sqrMagnitude <= radiusSqr)
            {
                result.Add(trap);
            }
        }
    }

    private static void SortAddedTraps(List<Damagable> result, int startIndex)
    {
        int added = result.Count - startIndex;
        // Zero or one added entry needs no sort.
        if (added > 1)
        {
            result.Sort(startIndex, added, TrapRegistrationComparer.Instance);
        }
    }

    public static T Closest<T>(
        Vector2 position,
        float range = Mathf.Infinity,
        bool ignoreFlying = false,
        bool perimeterOnly = false,
        Vector2? secondary = null,
        UnitTargetType preferred = UnitTargetType.None)
        where T : FactionUnit
    {
        EnsureSnapshot();
        using var query = QueryMarker.Auto();
        if (range < 0f || float.IsNaN(range)) return null;
        float2 origin = position;
        // A unit's distance is the smaller of its distances to position and to secondary, so rings
        // grow around both points' coarse cells; with no secondary, both centres are the same
        // cell.
        float2 second = secondary.HasValue ? (float2)secondary.Value : origin;
        int best = -1, preferredBest = -1;
        // Both bounds start at range²; an infinite range never allows an early exit and falls
        // through to the full sweep.
        float bestSqr = range * range, preferredSqr = bestSqr;
        // A preference is active for any target type except None and Base; preferred matches are
        // tracked apart and win over any nearer non-preferred unit.
        bool usesPreference = preferred != UnitTargetType.None &&
            preferred != UnitTargetType.Base;
        int2 originCell = Cell(origin, CoarseCellSize),
            secondCell = Cell(second, CoarseCellSize);
        // Up to four square rings per centre; ring r visits only the cells on its border.
        for (int ring = 0; ring <= 4; ring++)
        {
            for (int x = -ring; x <= ring; x++)
            {
                for (int y = -ring; y <= ring; y++)
                {
                    if (ring > 0 && math.abs(x) != ring && math.abs(y) != ring)
                    {
                        continue;
                    }
                    int2 offset = new int2(x, y);
                    int2 cell = originCell + offset;
                    float eligible = usesPreference ? preferredSqr : bestSqr;
                    // A cell around originCell is taken only if it lies outside earlier rings of
                    // secondCell, and one around secondCell only if strictly outside this ring of
                    // originCell, so no cell is evaluated twice; each is also culled by its
                    // nearest distance to either point.
                    if (CellRing(cell, secondCell) >= ring &&
                        math.min(CellDistanceSqr(origin, cell),
                                 CellDistanceSqr(second, cell)) <= eligible &&
                        coarse.TryGetValue(cell, out var bucket))
                    {
                        EvaluateBucket<T>(bucket, origin, second, ignoreFlying,
                            perimeterOnly, preferred, usesPreference, ref best,
                            ref preferredBest, ref bestSqr, ref preferredSqr);
                    }
                    cell = secondCell + offset;
                    eligible = usesPreference ? preferredSqr : bestSqr;
                    if (CellRing(cell, originCell) > ring &&
                        math.min(CellDistanceSqr(origin, cell),
                                 CellDistanceSqr(second, cell)) <= eligible &&
                        coarse.TryGetValue(cell, out bucket))
                    {
                        EvaluateBucket<T>(bucket, origin, second, ignoreFlying,
                            perimeterOnly, preferred, usesPreference, ref best,
                            ref preferredBest, ref bestSqr, ref preferredSqr);
                    }
                }
            }
            // Smallest gap from either point to the edge of its searched block; origin (4,1) in
            // cell (1,0) gives 1 after ring 0 (block [3,6]×[0,3]) and 4 after ring 1 (block
            // [0,9]×[-3,6]).
            float outside = math.min(OutsideDistance(origin, originCell, ring),
                OutsideDistance(second, secondCell, ring));
            // With a preference the bound stays at range² until a preferred unit is found, so the
            // search keeps going past nearer non-preferred units.
            float searchSqr = usesPreference ? preferredSqr : bestSqr;
            if (outside * outside > searchSqr)
            {
                int searched = preferredBest >= 0 ? preferredBest : best;
                return searched < 0 ? null : registered[searched] as T;
            }
        }
        // Cells beyond ring 4 of both centres are swept once from the whole coarse map, each
        // culled by distance.
        foreach (var entry in coarse)
        {
            if (CellRing(entry.Key, originCell) <= 4 ||
                CellRing(entry.Key, secondCell) <= 4) continue;
            float cellSqr = math.min(CellDistanceSqr(origin, entry.Key),
                CellDistanceSqr(second, entry.Key));
            float searchSqr = usesPreference ? preferredSqr : bestSqr;
            if (cellSqr > searchSqr) continue;
            EvaluateBucket<T>(entry.Value, origin, second, ignoreFlying,
                perimeterOnly, preferred, usesPreference, ref best,
                ref preferredBest, ref bestSqr, ref preferredSqr);
        }
        // A preferred match is returned over the nearest fallback.
        int selected = preferredBest >= 0 ? preferredBest : best;
        return selected < 0 ? null : registered[selected] as T;
    }

    private static float OutsideDistance(float2 origin, int2 cell, int ring)
    {
        // The block covers ring cells on each side of the centre cell, 2·ring+1 cells per axis.
        float2 min = (float2)(cell - ring) * CoarseCellSize;
        float2 max = (float2)(cell + ring + 1) * CoarseCellSize;
        return math.cmin(math.min(origin - min, max - origin));
    }

    private static int CellRing(int2 cell, int2 center)
    {
        // Chebyshev ring number: cell (3,-1) around (1,1) is ring max(2,2) = 2.
        return math.cmax(math.abs(cell - center));
    }

    private static void EvaluateBucket<T>(
        List<int> bucket, float2 origin, float2 second,
        bool ignoreFlying, bool perimeterOnly,
        UnitTargetType preferred, bool usePreference,
        ref int best, ref int preferredBest,
        ref float bestSqr, ref float preferredSqr) where T : FactionUnit
    {
        // Skips the second distance when both points coincide.
        bool hasSecond = !origin.Equals(second);
        for (int entry = 0; entry < bucket.Count; entry++)
        {
            int index = bucket[entry];
            float2 point = snapshots[index].position;
            float distance = math.distancesq(origin, point);
            if (hasSecond)
            {
                distance = math.min(distance, math.distancesq(second, point));
            }
            // Before a preferred unit is found, anything within the larger bound (range² at that
            // point) passes, so the fallback keeps updating; afterwards only preferred units
            // nearer than the current one pass.
            float eligible = usePreference
                ? (preferredBest >= 0 ? preferredSqr : math.max(bestSqr, preferredSqr))
                : bestSqr;
            if (distance > eligible) continue;
            T unit = registered[index] as T;
            if (unit is null || unit == null) continue;
            bool desired = usePreference && unit.GetUnitTargetType() == preferred;
            // Once a preferred unit exists, non-preferred candidates no longer matter.
            if (!desired && preferredBest >= 0) continue;
            float currentSqr = desired ? preferredSqr : bestSqr;
            int currentBest = desired ? preferredBest : best;
            // Distance and tie-break are checked before the costlier liveness, targeting and
            // perimeter checks; equal distances go to the lower snapshot index.
            if (!(distance < currentSqr ||
                  (distance == currentSqr && (currentBest < 0 || index < currentBest))))
            {
                continue;
            }
            // With perimeterOnly, only an Enemy that EnemyManager reports inside its perimeter
            // passes; any other type is rejected.
            if (!unit.IsAlive() || !unit.CanBeTargeted ||
                (ignoreFlying && unit.flying && !unit.IgnoresFlyingTargetRestriction) ||
                (perimeterOnly &&
                 !(unit is Enemy enemy && EnemyManager.Instance != null &&
                   EnemyManager.Instance.IsInPerimeter(enemy))))
            {
                continue;
            }
            if (desired)
            {
                preferredBest = index;
                preferredSqr = distance;
            }
            else
            {
                best = index;
                bestSqr = distance;
            }
        }
    }

    /// <summary>
    /// Orders by snapshot index from indices, so every sorted unit must be indexed; units gathered
    /// from the current grids always are.
    /// </summary>
    private sealed class RegistrationComparer<T> : IComparer<T> where T : FactionUnit
    {
        public static readonly RegistrationComparer<T> Instance = new RegistrationComparer<T>();

        public int Compare(T first, T second)
        {
            return indices[first].CompareTo(indices[second]);
        }
    }

    /// <summary>
    /// Compares the second trap's order with the first's, so traps sort newest registration first:
    /// orders 3, 7, 5 become 7, 5, 3; every sorted element must be a TargetableTrap.
    /// </summary>
    private sealed class TrapRegistrationComparer : IComparer<Damagable>
    {
        public static readonly TrapRegistrationComparer Instance = new TrapRegistrationComparer();

        public int Compare(Damagable first, Damagable second)
        {
            int firstOrder = trapRegistrationOrder[(TargetableTrap)first];
            return trapRegistrationOrder[(TargetableTrap)second].CompareTo(firstOrder);
        }
    }
}
