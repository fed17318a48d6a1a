        /// <summary>
        /// Shared unit enums: factions, target kinds, attack and damage types, auras, control
        /// modes, stat keys and damage-number kinds. UnitFaction, UnitTargetType, AttackType and
        /// DamageType appear as fields in the projectile and unit job structs shown here.
        /// </summary>
        public enum UnitFaction {
        Defender,
        Enemy
    }
        /// <summary>
        /// The values are explicit, and None is 0, so a default UnitSnapshot reads as None.
        /// </summary>
        public enum UnitTargetType{
        None = 0, 
        Melee = 1,
        Ranged = 2,
        Base = 3
    }
        public enum AttackType {
        Normal,
        Fire,
        FireExplosion
    }
        /// <summary>
        /// Physical is 0, so any unset DamageType field reads as Physical, not Normal.
        /// </summary>
        public enum DamageType {
        Physical,
        Normal,
        Fire,
        Poison,
        Healing,
        Magical,
        Piercing,
        Electro
    }
        public enum AuraType {
        Strength,
        Heal,
        Full,
        Banner
    }
        public enum KnightLogic {
        Automatic,
        Manual,
        Cursor
    }
        public enum DefenderStat {
        Damage,
        MaxHealth,
        Speed,
        Armor,
        AttackCooldown,
        AttackRange,
        ProjectileCount,
        CritChance,
        RespawnSpeed,
        RespawnChance,
        Knockback,
        Piercing,
        Targets,
        Upgraded,
        Dps,
        BaseCost,
        FireChance,
        DamageReflection,
        Duration,
        Chance,
        Uses
    }
        public enum DamageNumberHitType {
        Normal,
        Damage,
        Healing,
        Strength,
        RubyPickup,
        DiamondPickup,
        Magical
    }
