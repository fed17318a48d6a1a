        public enum UnitFaction {
        Defender,
        Enemy
    }
        public enum UnitMoveSet {
        Walking = 0,
        Rolling = 1,
        Jumping = 2,
        Flying = 3,
    }
        public enum UnitTargetType{
        None = 0, 
        Melee = 1,
        Ranged = 2,
        Base = 3
    }
