/*
 * Saved level and experience of one defender type; level starts at 1.
 */
using System;

[Serializable]
public class DefenderProgressEntry
{
    public DefenderType defenderType;
    public int level = 1;
    public long xp;
}
