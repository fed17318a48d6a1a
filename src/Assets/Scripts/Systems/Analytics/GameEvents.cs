/*
 * Defines two Unity Analytics custom events, each built in its constructor from an event name and
 * parameters, and both record seconds since the current scene loaded as duration.
 */
using Unity.Services.Analytics;
using UnityEngine;



public class GameoverEvent : Unity.Services.Analytics.Event
{
    public GameoverEvent(int kills, int earnedXP, float difficultyScale, int crownsEarned, int rageEarned, int runCount) : base("gameover")
    {
        this.SetParameter("kills", kills);
        this.SetParameter("earned_xp", earnedXP);
        this.SetParameter("difficulty_scale", difficultyScale);
        this.SetParameter("crowns_earned", crownsEarned);
        this.SetParameter("rage_earned", rageEarned);
        this.SetParameter("run_count", runCount);
        // Duration is read when the event is constructed, so create it at the moment the run ends.
        this.SetParameter("duration", Time.timeSinceLevelLoad);
    }
}

public class SkillTreeUpgradeEvent : Unity.Services.Analytics.Event
{
    public SkillTreeUpgradeEvent(string skillId, int newLevel, int upgradeCount) : base("skill_tree_upgrade")
    {
        this.SetParameter("skill_id", skillId);
        this.SetParameter("new_level", newLevel);
        this.SetParameter("upgrade_count", upgradeCount);
        // This is the same scene clock, not time spent in the skill tree.
        this.SetParameter("duration", Time.timeSinceLevelLoad);
    }
}
