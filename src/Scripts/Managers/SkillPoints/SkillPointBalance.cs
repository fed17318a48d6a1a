using System;

/// <summary>
/// Represents a per-type skill point balance entry.
/// </summary>
[Serializable]
public class SkillPointBalance
{
    public SkillPointType skillPointType;
    /// <summary>
    /// No bounds are enforced here; any int, including negatives, can be stored.
    /// </summary>
    public int amount;
}
