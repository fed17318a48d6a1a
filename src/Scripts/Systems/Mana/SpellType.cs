/// <summary>
/// Spell kinds whose values come from declaration order, so reordering changes them.
/// </summary>
public enum SpellType {
    PoisonSpell,  // 0
    ArrowSpell,   // 1
    FireSpell     // 2
}
