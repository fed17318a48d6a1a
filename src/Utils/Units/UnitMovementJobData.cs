/*
 * Plain structs for a unit movement job: a command with position, desired vector, speed, frame
 * time, stop threshold and speed multiplier, and a result carrying a unit index, position and last
 * desired vector.
 */
using Unity.Mathematics;

    public struct UnitMovementCommand
    {
        public int                unitIndex;
        public float2             position;
        public float2             desired;
        public float              speed;
        public float              deltaTime;
        public float              stopThreshold;
        public float              currentSpeedMultiplier;
    }

    public struct UnitMovementResult
    {
        public int                unitIndex;
        public float2             position;
        public float2             lastDesired;
    }
