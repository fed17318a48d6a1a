/*
 * Works out each story's state from the loaded StoryData and from level completion. A story with
 * no entry, or whose availability level isn't completed, is hidden; a story completed in the data
 * is resolved; any other story is available, read or unread. Initialize seeds the sets of stories
 * already open and levels already completed, so RefreshProgression reports only stories and
 * completion dialogs that appear afterwards. Selecting and completing stories write to the data
 * and trigger saves and UI refreshes. Attempt, completion and introduction dialogs go through the
 * DialogManager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>Tracks which map stories are hidden, available or resolved, and queues the story dialogs.</summary>
[DefaultExecutionOrder(-100)]
public sealed class StoryManager : MonoBehaviour
{
    [Serializable]
    public sealed class LevelDialog
    {
        public Level level;
        [Tooltip("Attempt on which the dialog is queued. Ignored by completion dialogs.")]
        [Min(1)]
        public int attempt = 1;
        public LocalizedString dialog = new();
        public DialogCharacter character;
    }

    public static StoryManager Instance { get; private set; }

    [Header("Stories")]
    [SerializeField] private List<StoryDefinition> stories = new();

    [Header("Dialogs")]
    [Tooltip("Dialogs queued when their level is completed for the first time.")]
    [SerializeField] private List<LevelDialog> levelCompletedDialogs = new();
    [Tooltip("Dialogs queued when their level starts on the given attempt.")]
    [SerializeField] private List<LevelDialog> levelAttemptDialogs = new();
    [Tooltip("Character who introduces the tank and the spells.")]
    [SerializeField] private DialogCharacter introductionCharacter = DialogCharacter.Queen;

    /// <summary>
    /// Initialize replaces this object, and CreateStoryData returns this same instance rather than
    /// a copy.
    /// </summary>
    private StoryData data = new();
    /// <summary>
    /// Holds the stories that opened after loading and haven't been removed by
    /// ClearRecentlyAvailableStories, in the order they opened.
    /// </summary>
    private readonly List<StoryId> recentlyAvailableStories = new();
    /// <summary>
    /// Holds every story seen open so far. HashSet.Add returning false stops a story from being
    /// listed as recent twice.
    /// </summary>
    private readonly HashSet<StoryId> availableStories = new();
    private readonly HashSet<Level> completedDialogLevels = new();

    public event Action<StoryId> StorySelected;

    public StoryData Data => data;
    public IReadOnlyList<StoryId> RecentlyAvailableStories => recentlyAvailableStories;

    private void Awake()
    {
        Instance = this;
    }

    public void Initialize(StoryData storyData)
    {
        data = storyData;
        recentlyAvailableStories.Clear();
        availableStories.Clear();
        completedDialogLevels.Clear();

        foreach (StoryDefinition story in stories)
        {
            // Stories already open at load count as seen, so they don't enter the recent list.
            if (IsOpen(story))
                availableStories.Add(story.storyId);
        }

        foreach (LevelDialog levelDialog in levelCompletedDialogs)
        {
            // Levels already completed at load have their completion dialogs suppressed.
            if (IsLevelCompleted(levelDialog.level))
                completedDialogLevels.Add(levelDialog.level);
        }
    }

    public StoryData CreateStoryData()
    {
        return data;
    }

    /// <summary>Marks stories opened by newly completed levels for reveal and queues completion dialogs.</summary>
    public void RefreshProgression(bool triggerDialogs)
    {
        foreach (StoryDefinition story in stories)
        {
            if (IsOpen(story) && availableStories.Add(story.storyId))
                recentlyAvailableStories.Add(story.storyId);
        }

        foreach (LevelDialog levelDialog in levelCompletedDialogs)
        {
            // The level is recorded even when triggerDialogs is false. Its dialog is then skipped
            // for good rather than kept for a later refresh.
            if (IsLevelCompleted(levelDialog.level) && completedDialogLevels.Add(levelDialog.level) && triggerDialogs)
                QueueDialog(levelDialog);
        }
    }

    public bool HasViewed(StoryId storyId)
    {
        return data.HasViewed(storyId);
    }

    public StoryState GetState(StoryId storyId)
    {
        StoryDefinition story = FindStory(storyId);
        if (story == null)
            return StoryState.Hidden;

        // Completion is checked before availability, so a completed story is Resolved even if its
        // availability level isn't completed.
        if (data.IsCompleted(storyId))
            return StoryState.Resolved;

        if (!IsAvailable(story))
            return StoryState.Hidden;

        return data.HasViewed(storyId) ? StoryState.AvailableRead : StoryState.AvailableUnread;
    }

    /// <summary>True once the story's resolving level is completed: selecting it then resolves it.</summary>
    public bool HasMetInteractiveResolutionRequirement(StoryId storyId)
    {
        StoryDefinition story = FindStory(storyId);
        return story != null &&
               story.resolvesAfter != null &&
               !data.IsCompleted(storyId) &&
               IsLevelCompleted(story.resolvesAfter);
    }

    public bool SelectStory(StoryId storyId)
    {
        StoryState state = GetState(storyId);
        // Hidden and Resolved stories can't be selected.
        if (state != StoryState.AvailableUnread && state != StoryState.AvailableRead)
            return false;

        // Only the first view saves and refreshes the menus; StorySelected fires on every
        // successful selection.
        if (data.MarkViewed(storyId))
        {
            GameManager.Instance?.Save();
            GameMenuUI.Instance?.RefreshMenuAvailability();
        }

        StorySelected?.Invoke(storyId);
        return true;
    }

    public void CompleteStory(StoryId storyId)
    {
        StoryDefinition story = FindStory(storyId);
        // When MarkCompleted returns false the call ends, so the unlocks, save and map refresh
        // happen only when it returns true.
        if (story == null || !data.MarkCompleted(storyId))
            return;

        foreach (Level level in story.unlocksWhenResolved)
        {
            if (level != null)
                LevelManager.Instance?.UnlockLevel(level.levelId);
        }

        GameManager.Instance?.Save();
        MapUI.Instance?.RefreshLevelButtons();
        MapUI.Instance?.PlayPendingLevelUnlocks();
    }

    public void ClearRecentlyAvailableStories(List<StoryId> storyIds)
    {
        foreach (StoryId storyId in storyIds)
            recentlyAvailableStories.Remove(storyId);
    }

    public void QueueTankIntroductionIfNeeded(bool tankSelected)
    {
        // The && short-circuits, so the shown flag is marked only when the tank is selected; a
        // true result queues the introduction.
        if (tankSelected && data.MarkTankIntroductionShown())
            QueueIntroduction(LocalizationHelper.InstructionTank);
    }

    public void QueueSpellIntroductionIfNeeded(bool spellSelected)
    {
        if (spellSelected && data.MarkSpellIntroductionShown())
            QueueIntroduction(LocalizationHelper.InstructionSpell);
    }

    public void QueueLevelAttemptDialogs(Level level)
    {
        if (level == null || LevelManager.Instance == null)
            return;

        // Dialogs need an exact attempt match: on attempt 2, entries set to 2 are queued but
        // entries set to 1 are not.
        int attempt = LevelManager.Instance.GetAttemptCount(level.levelId);
        foreach (LevelDialog levelDialog in levelAttemptDialogs)
        {
            if (levelDialog.level == level && levelDialog.attempt == attempt)
                QueueDialog(levelDialog);
        }
    }

    private void QueueIntroduction(string key)
    {
        // Saves right after the caller's Mark call changed the data, before the dialog is queued.
        GameManager.Instance?.Save();
        DialogManager.Instance?.QueueDialog(LocalizationHelper.GetLocalizedString(key), introductionCharacter);
    }

    private static void QueueDialog(LevelDialog levelDialog)
    {
        // Skips entries whose localized string is unset or empty, or whose text turns out blank.
        if (levelDialog.dialog == null || levelDialog.dialog.IsEmpty)
            return;

        string text = levelDialog.dialog.GetLocalizedString();
        if (!string.IsNullOrWhiteSpace(text))
            DialogManager.Instance?.QueueDialog(text, levelDialog.character);
    }

    private StoryDefinition FindStory(StoryId storyId)
    {
        // Null entries in the list are skipped, and with duplicate ids the first match wins.
        return stories.Find(story => story != null && story.storyId == storyId);
    }

    private bool IsOpen(StoryDefinition story)
    {
        return story != null && IsAvailable(story) && !data.IsCompleted(story.storyId);
    }

    private static bool IsAvailable(StoryDefinition story)
    {
        // A story with no becomesAvailableAfter level is available from the start.
        return story.becomesAvailableAfter == null || IsLevelCompleted(story.becomesAvailableAfter);
    }

    private static bool IsLevelCompleted(Level level)
    {
        // Also returns false when no LevelManager is present, which hides every story that waits
        // for a level.
        return level != null && LevelManager.Instance != null && LevelManager.Instance.IsCompleted(level.levelId);
    }
}
