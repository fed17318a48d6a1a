/*
 * A Burst-compiled parallel job that sums, for each living ground unit, a separation push from the
 * ground neighbours in the grid cells its separation radius covers. Only the unit's own radius
 * sets the range. Each Execute writes only its own Results slot, and the pushes are summed without
 * normalising. Direction is shared with GroundContactJob.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

/// <summary>
/// Soft separation steering: a push away from each ground neighbour inside the unit's separation radius,
/// stronger the closer the neighbour is.
/// </summary>
[BurstCompile]
public struct SharedGroundSeparationJob : IJobParallelFor
{
    [ReadOnly] public NativeArray<UnitSnapshot> Units;
    [ReadOnly] public NativeParallelMultiHashMap<int2, int> Grid;
    public float CellSize;
    public NativeArray<float2> Results;

    public void Execute(int index)
    {
        UnitSnapshot unit = Units[index];
        float radius = unit.separationRadius;
        float2 push = float2.zero;
        if (!unit.alive || unit.flying || radius <= 0f)
        {
            Results[index] = push;
            return;
        }

        // The range covers the grid cells overlapped by a square of side twice the radius, centred
        // on the unit.
        int2 min = (int2)math.floor((unit.position - radius) / CellSize);
        int2 max = (int2)math.floor((unit.position + radius) / CellSize);
        for (int x = min.x; x <= max.x; x++)
        {
            for (int y = min.y; y <= max.y; y++)
            {
                if (!Grid.TryGetFirstValue(new int2(x, y), out int other, out var iterator))
                {
                    continue;
                }

                do
                {
                    UnitSnapshot neighbor = Units[other];
                    if (other == index || !neighbor.alive || neighbor.flying || neighbor.separationRadius <= 0f)
                    {
                        continue;
                    }

                    float2 offset = unit.position - neighbor.position;
                    float distanceSq = math.lengthsq(offset);
                    if (distanceSq >= radius * radius)
                    {
                        continue;
                    }

                    float distance = math.sqrt(distanceSq);
                    // The weight falls linearly from 1 at contact to 0 at the radius: radius 2 and
                    // distance 0.5 give 0.75.
                    push += Direction(offset, distance, index, other) * (1f - distance / radius);
                } while (Grid.TryGetNextValue(out other, ref iterator));
            }
        }

        Results[index] = push;
    }

    // Units on the same spot are pushed apart along x, in opposite directions.
    internal static float2 Direction(float2 offset, float distance, int index, int other)
    {
        if (distance > 0.0001f)
        {
            return offset / distance;
        }

        // Below 0.0001 the offset is too short to normalise, so the index order picks the side,
        // with the lower index going to -x.
        return new float2(index < other ? -1f : 1f, 0f);
    }
}
