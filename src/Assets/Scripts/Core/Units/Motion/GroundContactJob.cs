/*
 * A Burst-compiled parallel job that sums, for each living ground unit with positive inverse mass,
 * the push-out from every overlapping ground neighbour found through a grid of unit indices keyed
 * by cell. Each Execute writes only its own Results slot. The neighbour's half of an overlap comes
 * from that neighbour's own Execute, so both sides move apart.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

/// <summary>
/// Hard ground contacts: the position correction that moves a unit out of the neighbours it overlaps
/// (contact radius = half the separation radius), shared between the two by inverse mass.
/// </summary>
[BurstCompile]
public struct GroundContactJob : IJobParallelFor
{
    [ReadOnly] public NativeArray<UnitSnapshot> Units;
    [ReadOnly] public NativeParallelMultiHashMap<int2, int> Grid;
    public float CellSize;
    public float MaxRadius;
    public NativeArray<float2> Results;

    public void Execute(int index)
    {
        UnitSnapshot unit = Units[index];
        float radius = unit.separationRadius * 0.5f;
        float2 correction = float2.zero;
        if (!unit.alive || unit.flying || unit.inverseMass <= 0f || radius <= 0f)
        {
            Results[index] = correction;
            return;
        }

        // Widening the search by MaxRadius reaches neighbours whose contact radius is up to
        // MaxRadius, beyond the unit's own.
        float reach = radius + MaxRadius;
        int2 min = (int2)math.floor((unit.position - reach) / CellSize);
        int2 max = (int2)math.floor((unit.position + reach) / CellSize);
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
                    float contactDistance = radius + neighbor.separationRadius * 0.5f;
                    if (other == index || !neighbor.alive || neighbor.flying || neighbor.separationRadius <= 0f)
                    {
                        continue;
                    }

                    float2 offset = unit.position - neighbor.position;
                    float distanceSq = math.lengthsq(offset);
                    if (distanceSq >= contactDistance * contactDistance)
                    {
                        continue;
                    }

                    float distance = math.sqrt(distanceSq);
                    // Lighter units take more of the overlap: equal inverse masses give 0.5 each,
                    // and a neighbour with inverse mass 0 leaves the whole correction to this
                    // unit.
                    float share = unit.inverseMass / (unit.inverseMass + neighbor.inverseMass);
                    // For example, contact distance 1, distance 0.6 and share 0.5 give a 0.2 step
                    // in the direction away from the neighbour.
                    correction += SharedGroundSeparationJob.Direction(offset, distance, index, other) * (contactDistance - distance) * share;
                } while (Grid.TryGetNextValue(out other, ref iterator));
            }
        }

        Results[index] = correction;
    }
}
