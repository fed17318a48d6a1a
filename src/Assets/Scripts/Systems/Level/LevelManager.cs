/*
 * Tracks the campaign's level list and forwards unlock, completion, attempt and selection state to
 * a shared ProgressData. Initialize must be called with that data before any progress-backed
 * member is used. On a save without progress it unlocks the first level, and it reselects a level
 * when the saved selection matches no listed level. Index-based calls check bounds and map to
 * level ids, while id-based calls go straight to ProgressData. Completing a level unlocks its
 * successors and records them for the map.
 */
using System.Collections.Generic;
using UnityEngine;

public class LevelManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake without a check, so a later instance replaces an earlier one.
    /// </summary>
    public static LevelManager Instance;

    [Header("Levels")]
    [Tooltip("Every level of the map; the first is unlocked on a new save.")]
    public List<Level> levels = new List<Level>();

    private ProgressData progress;
    private Level temporaryLevel;
    private readonly List<string> recentlyUnlockedLevelIds = new List<string>();

    public ProgressData Progress => progress;
    public int LevelCount => levels.Count;
    /// <summary>
    /// A temporary level takes precedence. Otherwise the saved id is looked up, giving null when no
    /// listed level has it.
    /// </summary>
    public Level CurrentLevel => temporaryLevel != null ? temporaryLevel : FindLevel(progress?.SelectedLevelId);
    /// <summary>
    /// -1 when there is no current level, and also for a temporary level that is not in levels.
    /// </summary>
    public int CurrentLevelIndex => CurrentLevel != null ? levels.IndexOf(CurrentLevel) : -1;
    public bool DidUnlockNewLevelsOnLastCompletion { get; private set; }

    // Unlocked since the map last revealed them.
    public IReadOnlyList<string> RecentlyUnlockedLevelIds => recentlyUnlockedLevelIds;

    private void Awake()
    {
        Instance = this;
    }

    public void Initialize(ProgressData progressData)
    {
        progress = progressData;
        if (!progress.HasAnyProgress && levels.Count > 0)
        {
            progress.SetUnlocked(GetLevelIdAt(0));
        }

        if (FindLevel(progress.SelectedLevelId) == null && levels.Count > 0)
        {
            // Max turns the -1 returned when nothing is unlocked into index 0, so the first
            // level's id is stored even if locked.
            progress.SelectedLevelId = GetLevelIdAt(Mathf.Max(0, GetHighestUnlockedIndex()));
        }
    }

    public string GetLevelIdAt(int index)
    {
        Level level = GetLevelAt(index);
        // An out-of-range index yields an empty string instead of null.
        return level != null ? level.levelId : "";
    }

    public Level GetLevelAt(int index)
    {
        return index >= 0 && index < levels.Count ? levels[index] : null;
    }

    public int GetHighestUnlockedIndex()
    {
        // Scans from the end, so it returns the last unlocked entry in list order, or -1 if none
        // is unlocked.
        for (int i = levels.Count - 1; i >= 0; i--)
        {
            if (IsUnlocked(i))
            {
                return i;
            }
        }

        return -1;
    }

    public int GetCompletedLevelCount()
    {
        return progress.GetCompletedLevelCount();
    }

    public bool AreAllLevelsCompleted()
    {
        // Null entries count as completed; an empty list returns false.
        return levels.Count > 0 && levels.TrueForAll(level => level == null || IsCompleted(level.levelId));
    }

    public bool IsUnlocked(int index)
    {
        Level level = GetLevelAt(index);
        return level != null && IsUnlocked(level.levelId);
    }

    public bool IsUnlocked(string levelId)
    {
        return progress.IsUnlocked(levelId);
    }

    public bool IsCompleted(int index)
    {
        Level level = GetLevelAt(index);
        return level != null && IsCompleted(level.levelId);
    }

    public bool IsCompleted(string levelId)
    {
        return progress.IsCompleted(levelId);
    }

    public bool IsBiomeUnlocked(LevelBiome biome)
    {
        return levels.Exists(level => level != null && level.biome == biome && IsUnlocked(level.levelId));
    }

    public int GetAttemptCount(string levelId)
    {
        return progress.GetAttemptCount(levelId);
    }

    public void UnlockLevel(string levelId)
    {
        if (IsUnlocked(levelId))
        {
            return;
        }

        progress.SetUnlocked(levelId);
        // Reached only for a level that was not yet unlocked, so this path adds no duplicates.
        recentlyUnlockedLevelIds.Add(levelId);
    }

    public void CompleteLevel(string levelId)
    {
        progress.SetCompleted(levelId);
        // Reset on every call so the flag reflects only this completion. It stays false when the
        // id is not in levels, although the id is still marked completed.
        DidUnlockNewLevelsOnLastCompletion = false;

        Level level = FindLevel(levelId);
        if (level == null)
        {
            return;
        }

        foreach (Level unlockedLevel in level.unlocksWhenCompleted)
        {
            if (unlockedLevel != null && !IsUnlocked(unlockedLevel.levelId))
            {
                UnlockLevel(unlockedLevel.levelId);
                DidUnlockNewLevelsOnLastCompletion = true;
            }
        }
    }

    public void CompleteCurrentLevel()
    {
        Level level = CurrentLevel;
        if (level != null)
        {
            CompleteLevel(level.levelId);
        }
    }

    public bool SelectLevelByIndex(int index)
    {
        return SelectLevel(GetLevelAt(index));
    }

    public bool SelectLevel(Level level)
    {
        if (level == null || !IsUnlocked(level.levelId))
        {
            return false;
        }

        // temporaryLevel is left untouched and still overrides CurrentLevel until it is cleared.
        progress.SelectedLevelId = level.levelId;
        return true;
    }

    // A level played outside the campaign (the sandbox) stands in for the selected one until cleared.
    public void SetTemporaryLevel(Level level)
    {
        temporaryLevel = level;
    }

    public void ClearTemporaryLevel(Level level)
    {
        // Clears only when the given level is the one set, so clearing an older level cannot drop
        // a newer temporary one.
        if (temporaryLevel == level)
        {
            temporaryLevel = null;
        }
    }

    public bool TryResetCompletedLevel(Level level)
    {
        if (level == null || !IsCompleted(level.levelId))
        {
            return false;
        }

        // Unlock state and the recently unlocked list are left as they are.
        progress.SetCompleted(level.levelId, false);
        return true;
    }

    public void ClearRecentlyUnlockedLevels(List<string> levelIds)
    {
        foreach (string levelId in levelIds)
        {
            // Ids not in the list are ignored by Remove.
            recentlyUnlockedLevelIds.Remove(levelId);
        }
    }

    private Level FindLevel(string levelId)
    {
        // The first match wins if ids repeat.
        return levels.Find(level => level != null && level.levelId == levelId);
    }
}
