/*
 * Records which stories have been viewed or completed, which level scenes have been played, and
 * four one-time introduction flags. Each list is recreated when null, for example when saved data
 * lacks it. Each Mark method returns true only when it actually changes state, so callers can act
 * exactly once. StoryId.None is never stored as viewed or completed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class StoryData
{
    [SerializeField] private List<StoryId> viewedStories = new();
    [SerializeField] private List<StoryId> completedStories = new();
    [SerializeField] private List<LevelScene> playedLevelScenes = new();
    [SerializeField] private bool bothModeIntroductionShown;
    [SerializeField] private bool armyMenuIntroductionShown;
    [SerializeField] private bool tankIntroductionShown;
    [SerializeField] private bool spellIntroductionShown;

    public IReadOnlyList<StoryId> ViewedStories =>
        viewedStories ??= new List<StoryId>();

    public bool HasViewed(StoryId storyId)
    {
        viewedStories ??= new List<StoryId>();
        // None is never reported as viewed, even if it somehow appears in the list.
        return storyId != StoryId.None && viewedStories.Contains(storyId);
    }

    public bool MarkViewed(StoryId storyId)
    {
        // Rejecting repeats keeps each id in the list at most once.
        if (storyId == StoryId.None || HasViewed(storyId))
            return false;

        viewedStories ??= new List<StoryId>();
        viewedStories.Add(storyId);
        return true;
    }

    public bool IsCompleted(StoryId storyId)
    {
        completedStories ??= new List<StoryId>();
        return storyId != StoryId.None && completedStories.Contains(storyId);
    }

    public bool MarkCompleted(StoryId storyId)
    {
        if (storyId == StoryId.None || IsCompleted(storyId))
            return false;

        completedStories ??= new List<StoryId>();
        completedStories.Add(storyId);
        return true;
    }

    public bool HasPlayedLevelScene(LevelScene levelScene)
    {
        playedLevelScenes ??= new List<LevelScene>();
        // Unlike the story checks, no value is excluded here.
        return playedLevelScenes.Contains(levelScene);
    }

    public bool MarkLevelScenePlayed(LevelScene levelScene)
    {
        // This call has already replaced a null list, so the Add below has a list to use.
        if (HasPlayedLevelScene(levelScene))
            return false;

        playedLevelScenes.Add(levelScene);
        return true;
    }

    public bool HasShownBothModeIntroduction => bothModeIntroductionShown;

    public bool MarkBothModeIntroductionShown()
    {
        // Returns true only on the first call. Later calls return false without changing anything.
        if (bothModeIntroductionShown)
            return false;

        bothModeIntroductionShown = true;
        return true;
    }

    public bool HasShownArmyMenuIntroduction => armyMenuIntroductionShown;

    public bool MarkArmyMenuIntroductionShown()
    {
        if (armyMenuIntroductionShown)
            return false;

        armyMenuIntroductionShown = true;
        return true;
    }

    public bool HasShownTankIntroduction => tankIntroductionShown;

    public bool MarkTankIntroductionShown()
    {
        if (tankIntroductionShown)
            return false;

        tankIntroductionShown = true;
        return true;
    }

    public bool HasShownSpellIntroduction => spellIntroductionShown;

    public bool MarkSpellIntroductionShown()
    {
        if (spellIntroductionShown)
            return false;

        spellIntroductionShown = true;
        return true;
    }
}
