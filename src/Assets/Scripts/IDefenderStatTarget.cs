// What the stat applicators change: a live Defender or a snapshot of its stats (DefenderStatCalculator).
internal interface IDefenderStatTarget
{
    DefenderType DefenderType { get; }
    int Damage { get; set; }
    int MaxHealth { get; set; }
    float Speed { get; set; }
    int Armor { get; set; }
    float AttackCooldown { get; set; }
    int ProjectileCount { get; set; }
    float CritChance { get; set; }
    float RespawnSpeed { get; set; }
    float RespawnChance { get; set; }
    float Knockback { get; set; }
    int Targets { get; set; }
    DamageType MainDamageType { get; set; }
    bool HasSecondaryDamageType { get; set; }
    DamageType SecondaryDamageType { get; set; }
    void ApplyAttackRangeModifier(float amount, bool percentage);
}
