/// <summary>
/// None is -1 so that every real scene numbers from 0.
/// </summary>
public enum LevelScene {
    None = -1,
    Forest = 0,
    Scorched = 1,
    Gnome = 2,
    Swamp = 3,
    Farms = 4,
    Magical = 5,
    Cursed = 6,
    Mushroom = 7,
    Chess = 8,
    Cyclopse = 9,
    InnerCursed = 10,
    OuterCursed = 11,
    FinalCursed = 12,
}
/// <summary>
/// Numbered separately from LevelScene (Swamp is 1 here, Scorched is 1 there), so casting one to
/// the other picks the wrong level.
/// </summary>
public enum LevelScore {
    Forest = 0,
    Swamp = 1,
    Scorched = 2,
    Gnome = 3,
    Farm = 4,
    Magic = 5,
    Cursed = 6,
    Clown = 7,
    Mushroom = 8,
}
public enum LevelMode {
    Defend = 0,
    // The enemy has a base for the defenders to take (GameManager calls it Attack, Defender's targeting Rush).
    Attack = 1,
    /// <summary>
    /// Same value as Attack, so a switch can't list both names as separate cases.
    /// </summary>
    Rush = Attack,
    Both = 2,
    Protect = 3,
}
public enum LevelBiome {
    Swamp = 0,
    Forest = 1,
    Scorched = 2,
    Cursed = 3,
}
public static class LevelModeExtensions {
    // Both: no bases; the centre is captured (KingOfTheHillManager).
    public static bool UsesKingOfTheHill(this LevelMode mode) => mode == LevelMode.Both;
}
