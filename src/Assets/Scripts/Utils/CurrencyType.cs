// Saved and read from the skill tree CSV as numbers. 100-119 stay free: skill points are SkillPointType values cast into CurrencyType.
public enum CurrencyType {
    XP = 0,
    Crowns = 1,
    Rage = 2,
    Ember = 3,
    Petals = 4,
    Corn = 5,
    Magic = 6,
    Sparks = 7,
    Locked = 8,
}
