/*
 * Holds serializable progress state: a list of per-level entries, a dynamic difficulty, a short
 * history of cleared difficulties, loop and completed-level counters, and the last two difficulty
 * increases. A non-serialized dictionary indexes the level list by id. EnsureMap builds it lazily
 * on first use, and GetOrCreateEntry adds each new entry to both collections so they stay in step.
 * StartNextLoop adds the loop's completed count to the running total, then replaces the list and
 * drops the map so it gets rebuilt. Getters clamp negative stored values to zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ProgressData
{
    /// <summary>
    /// RecordClearedDifficulty trims the history to this many newest values, so
    /// HighestClearedDifficulty only considers the last three clears.
    /// </summary>
    private const int ClearedDifficultyHistorySize = 3;

    [SerializeField] private string selectedLevelId = "";
    [SerializeField] private List<LevelProgressEntry> levels = new();

    [SerializeField] private float dynamicDifficulty;
    [SerializeField] private bool hasDynamicDifficulty;
    [SerializeField] private List<float> clearedDifficulties = new();
    [SerializeField] private int loopsCount;
    [SerializeField] private int completedLevels;
    [SerializeField] private float lastWinIncrease;
    [SerializeField] private float lastDifficultyIncrease;
    [SerializeField] private float lastDifficultyAfterIncrease;
    [SerializeField] private float previousDifficultyIncrease;
    [SerializeField] private float previousDifficultyAfterIncrease;

    /// <summary>
    /// This dictionary is not saved. It is rebuilt from levels after loading, and it is set to null
    /// whenever levels is replaced.
    /// </summary>
    private Dictionary<string, LevelProgressEntry> levelMap;

    public string SelectedLevelId
    {
        get => selectedLevelId;
        set => selectedLevelId = value ?? "";
    }

    public bool HasAnyProgress => levels != null && levels.Count > 0;
    public float DynamicDifficulty => dynamicDifficulty;

    public float HighestClearedDifficulty
    {
        get
        {
            // Returns 0 when the history is null or empty. For example, a history of [1.2, 3.5,
            // 2.0] gives 3.5.
            var highest = 0f;
            if (clearedDifficulties == null) return highest;

            foreach (var difficulty in clearedDifficulties) highest = Mathf.Max(highest, difficulty);
            return highest;
        }
    }

    /// <summary>
    /// Values read from saved data are clamped at read time, so a negative stored count or increase
    /// reads as 0.
    /// </summary>
    public int LoopsCount => Mathf.Max(0, loopsCount);
    public int CompletedLevels => Mathf.Max(0, completedLevels);
    public float LastWinIncrease => Mathf.Max(0f, lastWinIncrease);
    public float LastDifficultyIncrease => Mathf.Max(0f, lastDifficultyIncrease);
    public float LastDifficultyAfterIncrease => Mathf.Max(0f, lastDifficultyAfterIncrease);
    public float PreviousDifficultyIncrease => Mathf.Max(0f, previousDifficultyIncrease);
    public float PreviousDifficultyAfterIncrease => Mathf.Max(0f, previousDifficultyAfterIncrease);

    public void InitializeDynamicDifficulty(float initialDifficulty)
    {
        // Only the first call has an effect. It is also skipped after any SetDynamicDifficulty
        // call.
        if (hasDynamicDifficulty) return;
        dynamicDifficulty = Mathf.Max(0f, initialDifficulty);
        hasDynamicDifficulty = true;
    }

    public void SetDynamicDifficulty(float difficulty)
    {
        dynamicDifficulty = Mathf.Max(0f, difficulty);
        hasDynamicDifficulty = true;
    }

    public void RecordClearedDifficulty(float difficulty)
    {
        clearedDifficulties ??= new List<float>();
        // Removal happens at the front, so the oldest value goes first. For example, [1, 2, 3]
        // plus 4 becomes [2, 3, 4].
        clearedDifficulties.Add(Mathf.Max(0f, difficulty));
        while (clearedDifficulties.Count > ClearedDifficultyHistorySize) clearedDifficulties.RemoveAt(0);
    }

    public void RecordDifficultyIncrease(float winIncrease, float difficultyIncrease, float resultingDifficulty)
    {
        // The current last pair moves into the previous slots before the new values overwrite it,
        // so exactly two generations are kept.
        previousDifficultyIncrease = lastDifficultyIncrease;
        previousDifficultyAfterIncrease = lastDifficultyAfterIncrease;
        lastWinIncrease = Mathf.Max(0f, winIncrease);
        lastDifficultyIncrease = Mathf.Max(0f, difficultyIncrease);
        lastDifficultyAfterIncrease = Mathf.Max(0f, resultingDifficulty);
    }

    private void EnsureMap()
    {
        // Runs only once. After that, entries added through GetOrCreateEntry keep the map current.
        if (levelMap != null)
            return;

        levelMap = new Dictionary<string, LevelProgressEntry>();
        levels ??= new List<LevelProgressEntry>();
        // Null entries and blank ids are left out of the map. If two entries share an id, the
        // later one wins.
        foreach (var entry in levels)
            if (entry != null && !string.IsNullOrWhiteSpace(entry.levelId))
                levelMap[entry.levelId] = entry;
    }

    public bool IsUnlocked(string levelId)
    {
        EnsureMap();
        // Unknown ids count as locked. IsCompleted below treats them the same way.
        return levelMap.TryGetValue(levelId, out var entry) && entry.unlocked;
    }

    public bool IsCompleted(string levelId)
    {
        EnsureMap();
        return levelMap.TryGetValue(levelId, out var entry) && entry.completed;
    }

    public int GetCompletedLevelCount()
    {
        EnsureMap();
        var count = 0;
        // EnsureMap has already replaced a null list. Counting uses the list rather than the map,
        // so every completed entry is counted, including ones with duplicate ids.
        foreach (var entry in levels) if (entry != null && entry.completed) count++;
        return count;
    }

    public void StartNextLoop(string initialLevelId)
    {
        // The count is taken before the list is cleared. The sum saturates at int.MaxValue instead
        // of overflowing.
        var completedThisLoop = GetCompletedLevelCount();
        completedLevels = completedLevels > int.MaxValue - completedThisLoop
            ? int.MaxValue
            : completedLevels + completedThisLoop;
        if (loopsCount < int.MaxValue) loopsCount++;

        selectedLevelId = initialLevelId ?? "";
        // This wipes every unlock, completion, attempt count and locked difficulty. Only the
        // starting level is unlocked again.
        levels = new List<LevelProgressEntry>();
        levelMap = null;
        // If the starting id is null or blank, SetUnlocked returns early and the new loop starts
        // with no unlocked level.
        SetUnlocked(selectedLevelId);
    }

    public void SetUnlocked(string levelId, bool unlocked = true)
    {
        if (string.IsNullOrWhiteSpace(levelId))
            return;
        GetOrCreateEntry(levelId).unlocked = unlocked;
    }

    public void SetCompleted(string levelId, bool completed = true)
    {
        if (string.IsNullOrWhiteSpace(levelId))
            return;

        var entry = GetOrCreateEntry(levelId);
        entry.completed = completed;
        // Completing a level also unlocks it. Passing false clears completion but leaves unlocked
        // untouched.
        if (completed)
            entry.unlocked = true;
    }

    public int GetAttemptCount(string levelId)
    {
        if (string.IsNullOrWhiteSpace(levelId))
            return 0;

        EnsureMap();
        return levelMap.TryGetValue(levelId, out var entry) ? Mathf.Max(0, entry.attemptCount) : 0;
    }

    public int RecordAttempt(string levelId)
    {
        if (string.IsNullOrWhiteSpace(levelId))
            return 0;

        var entry = GetOrCreateEntry(levelId);
        // The count stops at int.MaxValue rather than wrapping. A level with no entry gets one
        // created, so its first attempt returns 1.
        if (entry.attemptCount < int.MaxValue)
            entry.attemptCount++;
        return entry.attemptCount;
    }

    public void CancelLastAttempt(string levelId)
    {
        if (string.IsNullOrWhiteSpace(levelId))
            return;

        EnsureMap();
        // Unknown ids are ignored rather than created, and the count never goes below 0.
        if (levelMap.TryGetValue(levelId, out var entry))
            entry.attemptCount = Mathf.Max(0, entry.attemptCount - 1);
    }

    public bool TryGetLockedDifficulty(string levelId, out float difficulty)
    {
        difficulty = 0f;
        if (string.IsNullOrWhiteSpace(levelId))
            return false;

        EnsureMap();
        // Returns false with difficulty 0 for unknown levels and for levels without a lock.
        if (!levelMap.TryGetValue(levelId, out var entry) || !entry.dynamicDifficultyLocked)
            return false;

        difficulty = Mathf.Max(0f, entry.lockedDifficulty);
        return true;
    }

    public void LockDifficulty(string levelId, float difficulty)
    {
        if (string.IsNullOrWhiteSpace(levelId))
            return;

        var entry = GetOrCreateEntry(levelId);
        // An existing lock is kept here. SetLockedDifficulty(string, float) overwrites it instead.
        if (entry.dynamicDifficultyLocked)
            return;

        SetLockedDifficulty(entry, difficulty);
    }

    public void SetLockedDifficulty(string levelId, float difficulty)
    {
        if (string.IsNullOrWhiteSpace(levelId))
            return;

        SetLockedDifficulty(GetOrCreateEntry(levelId), difficulty);
    }

    public void ClearLockedDifficulty(string levelId)
    {
        if (string.IsNullOrWhiteSpace(levelId))
            return;

        EnsureMap();
        if (!levelMap.TryGetValue(levelId, out var entry))
            return;

        // The entry stays in place with its unlock, completion and attempt data.
        entry.lockedDifficulty = 0f;
        entry.dynamicDifficultyLocked = false;
    }

    private static void SetLockedDifficulty(LevelProgressEntry entry, float difficulty)
    {
        entry.lockedDifficulty = Mathf.Max(0f, difficulty);
        entry.dynamicDifficultyLocked = true;
    }

    private LevelProgressEntry GetOrCreateEntry(string levelId)
    {
        EnsureMap();

        if (levelMap.TryGetValue(levelId, out var existing))
            return existing;

        var entry = new LevelProgressEntry
        {
            levelId = levelId
        };

        // The entry is added to both the list and the map. This keeps the saved list and the
        // lookup consistent without a rebuild.
        levels.Add(entry);
        levelMap[levelId] = entry;

        return entry;
    }
}
