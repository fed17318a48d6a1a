/*
 * Plain job structs: a per-unit snapshot with 2D position, faction and separation data, and a
 * search result holding a candidate index and distance.
 */
using Unity.Mathematics;

    public struct UnitSnapshot
    {
        public int index;
        public UnitFaction faction;
        public float2 position;
        public bool alive;
        public bool flying;
        public UnitTargetType targetType;
        public float separationRadius;
        public float inverseMass;
    }

    public struct UnitTargetSearchResult
    {
        public int candidateIndex;
        public float distance;
    }
