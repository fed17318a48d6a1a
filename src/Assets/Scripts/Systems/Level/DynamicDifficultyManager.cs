/*
 * Keeps the player's adaptive difficulty in a ProgressData and picks the difficulty each level is
 * played at. Initialize must run before any member except CurrentDifficulty, because the rest
 * dereference progress. Each run records an attempt through BeginAttempt, and CancelAttempt takes
 * it back. RecordWin divides the win bonus by the attempt count, so a level cleared in fewer tries
 * raises the difficulty more.
 */
using System;
using UnityEngine;

// The player's adaptive difficulty (100 = scale 1), kept in ProgressData: each first win raises it.
[Serializable]
public class DynamicDifficultyManager
{
    [Tooltip("Dynamic difficulty of a new save.")]
    [SerializeField, Min(0f)] private float initialDifficulty = 100f;
    [Tooltip("Difficulty added by a first win, divided by the attempts it took.")]
    [SerializeField, Min(0f)] private float increasePerWin = 25f;

    private ProgressData progress;

    /// <summary>
    /// Before Initialize this reports initialDifficulty.
    /// </summary>
    public float CurrentDifficulty => progress != null ? progress.DynamicDifficulty : initialDifficulty;

    public void Initialize(ProgressData progressData)
    {
        progress = progressData;
        progress.InitializeDynamicDifficulty(initialDifficulty);
    }

    public void BeginAttempt(Level level)
    {
        if (level != null)
        {
            progress.RecordAttempt(level.levelId);
        }
    }

    public void CancelAttempt(Level level)
    {
        if (level != null)
        {
            progress.CancelLastAttempt(level.levelId);
        }
    }

    // Only a level's first win raises the difficulty; it also locks the level at the difficulty it was won at.
    public void RecordWin(Level level)
    {
        if (level == null)
        {
            return;
        }

        float clearedDifficulty = GetDifficultyStart(level);
        // Recorded on every win, including repeats, before the lock check returns early.
        progress.RecordClearedDifficulty(clearedDifficulty);
        if (progress.TryGetLockedDifficulty(level.levelId, out _))
        {
            return;
        }

        progress.LockDifficulty(level.levelId, clearedDifficulty);
        float previousDifficulty = CurrentDifficulty;
        // With increasePerWin 25 and 2 attempts the win adds 12.5. A count of 0 is treated as 1.
        float winIncrease = increasePerWin / Mathf.Max(1, progress.GetAttemptCount(level.levelId));
        // Builds on the higher value, e.g. current 110 and cleared 130 give 130 + 12.5 = 142.5.
        float resultingDifficulty = Mathf.Max(previousDifficulty, clearedDifficulty) + winIncrease;
        progress.SetDynamicDifficulty(resultingDifficulty);
        // The second value is the real rise, which can exceed winIncrease when the cleared
        // difficulty was above the current one.
        progress.RecordDifficultyIncrease(winIncrease, resultingDifficulty - previousDifficulty, resultingDifficulty);
    }

    // A level locked by its first win replays exactly at that difficulty.
    public float GetAppliedDifficulty(Level level)
    {
        return progress.TryGetLockedDifficulty(level.levelId, out float lockedDifficulty)
            ? lockedDifficulty
            : Mathf.Max(level.minDifficulty, CurrentDifficulty);
    }

    public float GetDifficultyStart(Level level)
    {
        // A fixed baseDifficulty above 0 wins over the dynamic value; 0 falls back to the applied
        // difficulty.
        return level.baseDifficulty > 0f ? level.baseDifficulty : GetAppliedDifficulty(level);
    }
}
