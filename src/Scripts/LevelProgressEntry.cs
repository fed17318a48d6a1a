/*
 * Serializable per-level save record: unlock and completion flags, attempt count, and an
 * optionally locked difficulty value.
 */
using System;

[Serializable]
public class LevelProgressEntry
{
    public string levelId;
    public bool unlocked;
    public bool completed;
    public int attemptCount;
    public float lockedDifficulty;
    public bool dynamicDifficultyLocked;
}
