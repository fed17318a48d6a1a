/// <summary>
/// Four option kinds: Unit, SpecialUnit, Spell and Aura, in that order.
/// </summary>
public enum ArmyComposerOptionType {
    Unit,
    SpecialUnit,
    Spell,
    Aura,
}
