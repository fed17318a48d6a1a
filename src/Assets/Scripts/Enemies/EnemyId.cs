// Saved as numbers (eliminations, encountered enemies): append new ids at the end.
public enum EnemyId {
    None = 0,
    NormalGoblin = 1,
    ArcherGoblin = 2,
}
