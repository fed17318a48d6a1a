/*
 * Serializable data tying a story id to the level that makes it available, the level that resolves
 * it, and the levels unlocked once it resolves. It holds data only and has no behaviour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class StoryDefinition
{
    public StoryId storyId;

    [Tooltip("The story becomes available after this level is completed. Leave empty to show it immediately.")]
    public Level becomesAvailableAfter;

    [Tooltip("The story disappears permanently after this level is completed. Leave empty if it never resolves.")]
    public Level resolvesAfter;

    [Tooltip("Levels unlocked when this story becomes resolved.")]
    public List<Level> unlocksWhenResolved = new();
}
