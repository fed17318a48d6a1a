// The unit prefabs: a defender per DefenderType and an enemy per enemy the code singles out, each carrying the attack
// and behaviour components its code ties to it, and what they leave or set off (traps, corpses, effects); plainest
// form, blank sprites.
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using static Player.Build;

namespace Player
{
    public static partial class GameAssets
    {
        /// <summary>The projectile pool whose shots burst into fireballs: the mage's.</summary>
        public const int FireballPool = 1;

        /// <summary>
        /// Built by Units and read later: ExplosionPrefab by the necromancer's storm and the bomb
        /// goblin, FlameTrapPrefab outside the trapper's own trap list.
        /// </summary>
        public static GameObject ExplosionPrefab { get; private set; }
        public static Trap FlameTrapPrefab { get; private set; }
        public static NecroCorpse CorpsePrefab { get; private set; }

        /// <summary>
        /// The order matters here. ExplosionPrefab must exist before Defenders and Enemies read it,
        /// the beam is handed into Defenders, and Enemies must fill EnemyTypes before
        /// GameAssets.Ensure builds the levels from it.
        /// </summary>
        private static void Units()
        {
            // The pool config a baked projectile subscene holds: pool 1 explodes where it lands.
            EntityManager entities = World.DefaultGameObjectInjectionWorld.EntityManager;
            // Creates one entity in the default world whose ProjectilePoolConfig buffer maps pool
            // 1 to FireExplosion. That world must exist before Ensure runs.
            entities.AddBuffer<ProjectilePoolConfig>(entities.CreateEntity())
                .Add(new ProjectilePoolConfig { poolId = FireballPool, attackType = AttackType.FireExplosion });

            ExplosionPrefab = Go("Explosion", holder.transform);
            ExplosionPrefab.AddComponent<SpriteRenderer>().sprite = BlankSprite;
            // The flame trap has a range of 1, 10 uses and 40 fire damage, and keeps the default
            // of one target.
            FlameTrapPrefab = AddTrap("Flame Trap", TrapType.Flame, range: 1f, uses: 10, damage: 40, DamageType.Fire);
            CorpsePrefab = Prefab("Corpse").AddComponent<NecroCorpse>();
            // One beam prefab serves both the electro mage and the tesla trap. Its line prefab
            // carries a LineRenderer with a fresh Sprites/Default material.
            var beam = Go("Beam", holder.transform).AddComponent<RetroArsenal.RetroBeamStatic>();
            beam.beamLineRendererPrefab = Go("Beam Line", holder.transform);
            beam.beamLineRendererPrefab.AddComponent<LineRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default"));

            Defenders(beam);
            Enemies();
        }

        /// <summary>
        /// Each AddDefender registers both the prefab and its DefenderDefinition; the helpers then
        /// add the attack components. The arguments are hits, damage, move speed and starting troop
        /// cost.
        /// </summary>
        private static void Defenders(RetroArsenal.RetroBeamStatic beam)
        {
            Melee(AddDefender(DefenderType.Scout, "Scout", hits: 300, damage: 60, speed: 2.2f, cost: 10));
            Melee(AddDefender(DefenderType.Knight, "Knight", hits: 600, damage: 120, speed: 1.6f, cost: 10));
            // This has to follow AddDefender, because the Knight's definition only exists once
            // that call has run.
            Set(DefenderDefinitions[DefenderType.Knight], "scaleCostMultiplierWithResearch", true);
            Melee(AddDefender(DefenderType.GoldenKnight, "Golden Knight", hits: 900, damage: 180, speed: 1.6f, cost: 10));
            Melee(AddDefender(DefenderType.ShadowKnight, "Shadow Knight", hits: 700, damage: 160, speed: 1.8f, cost: 20));
            Melee(AddDefender(DefenderType.Paladin, "Paladin", hits: 900, damage: 140, speed: 1.4f, cost: 25));
            Melee(AddDefender(DefenderType.Swordsman, "Swordsman", hits: 500, damage: 110, speed: 1.7f, cost: 12));
            Defender pikeman = AddDefender(DefenderType.Pikeman, "Pikeman", hits: 500, damage: 100, speed: 1.5f, cost: 15);
            // The chained assignment sets both the attack's reach and the unit's maxAttackDistance
            // to 3.5. Unlike Ranged, it leaves attackRange untouched.
            Melee(pikeman).maxRange = pikeman.maxAttackDistance = 3.5f;
            pikeman.knockbackStrength = 0.3f;
            Defender tank = AddDefender(DefenderType.Tank, "Tank", hits: 2500, damage: 150, speed: 1.0f, cost: 40);
            Melee(tank);
            tank.armor = 50;
            // A respawnChance of 1 is the highest chance, and respawnSpeed is 10.
            tank.respawnChance = 1f;
            tank.respawnSpeed = 10f;
            // Kept in a variable because the necromancer summons this prefab. As a registered
            // defender it also sits in DefenderPrefabs and gets drag-and-drop.
            Defender necrospawn = AddDefender(DefenderType.Necrospawn, "Necrospawn", hits: 250, damage: 60, speed: 1.6f, cost: 5);
            Melee(necrospawn);

            Shooter(AddDefender(DefenderType.Archer, "Archer", hits: 300, damage: 80, speed: 1.5f, cost: 15));
            // Shooter returns the unit itself, so Burning can wrap it and turn the archer's damage
            // to fire with a 0.5 fire chance.
            Burning(Shooter(AddDefender(DefenderType.FireArcher, "Fire Archer", hits: 300, damage: 80, speed: 1.5f, cost: 20)));
            Shooter(AddDefender(DefenderType.Ranger, "Ranger", hits: 300, damage: 90, speed: 1.6f, cost: 20));
            Shooter(AddDefender(DefenderType.Crossbow, "Crossbowman", hits: 350, damage: 140, speed: 1.3f, cost: 25)).knockbackStrength = 0.3f;
            Defender mage = Shooter(AddDefender(DefenderType.Mage, "Mage", hits: 250, damage: 120, speed: 1.3f, cost: 25));
            // Pool 1 is the one the config entity above maps to FireExplosion, so the mage's shots
            // explode. Its damage type is then set to Magical.
            mage.GetComponent<ProjectileSpawner>().projectilePoolId = FireballPool;
            mage.mainDamageType = DamageType.Magical;
            Defender pyromancer = AddDefender(DefenderType.Pyromancer, "Pyromancer", hits: 300, damage: 100, speed: 1.3f, cost: 30);
            // A cone reach of 4 gives an attackRange of 3 through Ranged.
            Cone(pyromancer, 4f);
            Burning(pyromancer);
            Shooter(AddDefender(DefenderType.Healer, "Healer", hits: 300, damage: 60, speed: 1.4f, cost: 20)).mainDamageType = DamageType.Healing;

            Defender necromancer = AddDefender(DefenderType.Necromancer, "Necromancer", hits: 300, damage: 70, speed: 1.3f, cost: 30);
            // With maxRange 0 and requiresTarget off, the summon fires on its 5 s cooldown without
            // needing an enemy, and at most one necrospawn lives at a time.
            var summon = necromancer.gameObject.AddComponent<SummonUnitsAttack>();
            summon.maxRange = 0f;
            summon.requiresTarget = false;
            summon.cooldown = 5f;
            summon.maxLivingSummons = 1;
            summon.summons.Add(new SummonAttackEntry { prefab = necrospawn });
            // The storm spawns ExplosionPrefab, which lasts 5 s.
            var storm = necromancer.gameObject.AddComponent<OnNecroStormSpawn>();
            storm.prefabToSpawn = ExplosionPrefab;
            storm.lifeTimeAfterSpawn = 5f;

            Defender electroMage = AddDefender(DefenderType.ElectroMage, "Electro Mage", hits: 300, damage: 90, speed: 1.3f, cost: 30);
            // A reach of 5 puts the mage's attackRange at 4, and its beam uses the shared beam
            // prefab.
            Ranged<BeamAttack>(electroMage, 5f).beamPrefab = beam;
            electroMage.mainDamageType = DamageType.Electro;

            Defender ballista = AddDefender(DefenderType.Ballista, "Ballista", hits: 800, damage: 250, speed: 0.8f, cost: 40);
            // A reach of 7 gives an attackRange of 6. The ballista alone gets path drawing and a
            // directional cone, and it is also left out of drag-and-drop below.
            Shooter(ballista, 7f);
            ballista.gameObject.AddComponent<UnitPathDrawAndFollow>();
            ballista.gameObject.AddComponent<DirectionalAttackCone>();

            Defender trapper = AddDefender(DefenderType.Trapper, "Trapper", hits: 300, damage: 60, speed: 1.5f, cost: 20);
            var traps = trapper.gameObject.AddComponent<PlacingTrapAttack>();
            traps.priority = 100;
            traps.cooldown = 2f;
            // The dummy has no range, one use and no damage, and its TargetableTrap can take 1000
            // hits.
            Trap dummy = AddTrap("Target Dummy", TrapType.Dummy, range: 0f, uses: 1, damage: 0);
            dummy.gameObject.AddComponent<TargetableTrap>().maxHits = 1000;
            // The tesla trap has a range of 2, 2 uses and 120 electro damage, and reaches its
            // targets through the shared beam.
            Trap tesla = AddTrap("Tesla Trap", TrapType.Tesla, range: 2f, uses: 2, damage: 120, DamageType.Electro);
            tesla.gameObject.AddComponent<BeamAttack>().beamPrefab = beam;
            // The trapper's list holds spike, bomb (up to 5 targets), dummy and tesla in that
            // order. The flame trap is not among them.
            Set(traps, "trapPrefabs", new[]
            {
                AddTrap("Spike Trap", TrapType.Spike, range: 1f, uses: 3, damage: 150),
                AddTrap("Bomb Trap", TrapType.Bomb, range: 1.5f, uses: 1, damage: 250, targets: 5),
                dummy,
                tesla
            });
            // Both the trap attack and this behaviour carry priority 100.
            trapper.gameObject.AddComponent<TrapPlacingUnitBehaviour>().priority = 100;

            Defender banner = AddDefender(DefenderType.Banner, "Banner", hits: 600, damage: 40, speed: 1.2f, cost: 30);
            // The aura sits on a child of the banner and applies AuraType.Banner to the Defender
            // faction.
            var aura = Go("Aura", banner.transform).AddComponent<Aura>();
            Set(aura, "auraType", AuraType.Banner);
            Set(aura, "targetFaction", UnitFaction.Defender);

            // Runs after every AddDefender call, so each registered defender except the ballista
            // gains drag-and-drop. A defender added after this loop would miss it.
            foreach (Defender defender in DefenderPrefabs.Values)
            {
                if (defender != ballista) defender.gameObject.AddComponent<UnitDragAndDrop>();
            }
        }

        /// <summary>
        /// Each AddEnemy stores an EnemyType under its id; the arguments are hits, damage, speed,
        /// spawn cost and base value.
        /// </summary>
        private static void Enemies()
        {
            Enemy goblin = AddEnemy(EnemyId.NormalGoblin, "Goblin", hits: 300, damage: 30, speed: 1.2f, cost: 5, value: 5);
            Melee(goblin);
            Enemy archer = Shooter(AddEnemy(EnemyId.ArcherGoblin, "Goblin Archer", hits: 200, damage: 50, speed: 1.1f, cost: 8, value: 6));
            // Only the goblin and the goblin archer get a 0.5 chance of leaving a necro corpse.
            goblin.necroCorpseChance = archer.necroCorpseChance = 0.5f;

            Enemy dragon = AddEnemy(EnemyId.Dragon, "Dragon", hits: 8000, damage: 80, speed: 2.5f, cost: 100, value: 50);
            dragon.flying = true;
            dragon.moveSet = UnitMoveSet.Flying;
            // The boss behaviour's priority of 200 is the highest given out in this file. The
            // 4-unit flame cone fires without a target, and the Neck child carries DragonNeck.
            dragon.gameObject.AddComponent<DragonBossBehaviour>().priority = 200;
            Cone(dragon, 4f).requiresTarget = false;
            Burning(dragon);
            Go("Neck", dragon.transform).AddComponent<DragonNeck>();

            // G9's boss: its hands take a twentieth of its hits each, and each lands a blow on the defenders beneath.
            Enemy king = AddEnemy(EnemyId.CursedKing, "Cursed King", hits: 6000, damage: 80, speed: 1f, cost: 150, value: 100);
            var hands = king.gameObject.AddComponent<CursedKingBossBehaviour>();
            // The hands are plain Prefab objects, each a sprite child plus a collider, with no
            // unit component added here.
            Set(hands, "firstHandPrefab", Prefab("Left Hand"));
            Set(hands, "secondHandPrefab", Prefab("Right Hand"));

            Enemy crownCarrier = AddEnemy(EnemyId.CrownCarrier, "Crown Carrier", hits: 2000, damage: 120, speed: 1f, cost: 60, value: 30);
            Melee(crownCarrier);
            // The crown carrier's drop currency is set to Crowns.
            crownCarrier.dropCurrency = CurrencyType.Crowns;

            Enemy chief = AddEnemy(EnemyId.GoblinChief, "Goblin Chief", hits: 2500, damage: 90, speed: 1f, cost: 80, value: 40);
            Melee(chief);
            // The chief keeps its melee attack and adds a stomp with priority 1 that covers ranges
            // from 2 to 5.
            var stomp = chief.gameObject.AddComponent<JumpStompAttack>();
            stomp.priority = 1;
            stomp.minRange = 2f;
            stomp.maxRange = 5f;

            ChessPiece[] pieces = { ChessPiece.Rook, ChessPiece.Bishop, ChessPiece.Knight, ChessPiece.Queen, ChessPiece.King };
            for (int i = 0; i < pieces.Length; i++)
            {
                // This relies on the five chess ids following ChessRook in this order. With i = 2
                // it registers ChessRook + 2 as "Chess Knight", and A6's pool looks up ChessBishop
                // through ChessKing by name.
                Enemy piece = AddEnemy(EnemyId.ChessRook + i, "Chess " + pieces[i], hits: 500, damage: 80, speed: 1.2f, cost: 10, value: 8);
                Melee(piece);
                var movement = piece.gameObject.AddComponent<ChessMovement>();
                movement.chessPiece = pieces[i];
                movement.priority = 100;
            }

            Enemy dodger = AddEnemy(EnemyId.DodgingGoblin, "Dodging Goblin", hits: 250, damage: 70, speed: 1.6f, cost: 8, value: 6);
            Melee(dodger);
            // The dodging behaviour has priority 100 and works alongside the melee attack.
            dodger.gameObject.AddComponent<AttackAndDodgeUnitBehaviour>().priority = 100;

            // The hook's reach of 3 gives an attackRange of 2.
            Ranged<PullAttack>(AddEnemy(EnemyId.HookGoblin, "Hook Goblin", hits: 300, damage: 50, speed: 1.1f, cost: 10, value: 7), 3f);

            // This cloud is separate from the player's poison spell: it targets defenders and
            // ticks every 1 s.
            var cloud = Go("Poison Cloud", holder.transform).AddComponent<PoisonSpell>();
            Set(cloud, "targetFaction", UnitFaction.Defender);
            Set(cloud, "tickInterval", 1f);
            // The shaman casts from a reach of 5, every 6 s, and the cloud is its only spell.
            var spell = Ranged<SpellAttack>(AddEnemy(EnemyId.GoblinShaman, "Goblin Shaman", hits: 250, damage: 40, speed: 1f, cost: 12, value: 9), 5f);
            spell.cooldown = 6f;
            Set(spell, "spellPrefabs", new List<Spell> { cloud });

            Enemy bomber = AddEnemy(EnemyId.BombGoblin, "Bomb Goblin", hits: 200, damage: 150, speed: 1.8f, cost: 10, value: 6);
            // The bomber's attack range of 0.8 is set directly, inside its 1-unit reach. It hits
            // an area, destroys the bomber and spawns ExplosionPrefab.
            MeleeUnitAttack blast = Melee(bomber);
            blast.maxRange = 1f;
            bomber.attackRange = 0.8f;
            blast.areaOfEffect = true;
            blast.selfDestructAfterAttack = true;
            bomber.gameObject.AddComponent<OnSelfDestructSpawn>().prefabToSpawn = ExplosionPrefab;

            Enemy rider = AddEnemy(EnemyId.BoarRider, "Boar Rider", hits: 300, damage: 60, speed: 1.2f, cost: 15, value: 8);
            Melee(rider);
            GameObject boarObject = Prefab("Boar");
            // The boar gets an Enemy component directly rather than through AddEnemy, so it has no
            // EnemyType or description of its own.
            var boar = boarObject.AddComponent<Enemy>();
            boar.maxHits = 600;
            boar.damage = 100;
            boar.speed = 2f;
            boar.spriteRenderer = boarObject.GetComponentInChildren<SpriteRenderer>(true);
            boar.rideSocket = Go("Saddle", new Vector3(0f, 0.4f, 0f), boarObject.transform).transform;
            // The charge reaches 4 (attackRange 3) and needs at least 1.5 of distance.
            Ranged<ChargeUnitAttack>(boar, 4f).minRange = 1.5f;
            // The rider becomes a child of the boar and names the boar as its initial mount. The
            // BoarRider type's prefab is then swapped for the boar object, so that type carries
            // the mounted pair.
            rider.transform.SetParent(boarObject.transform, false);
            rider.initMount = boar;
            EnemyTypes[EnemyId.BoarRider].prefab = boarObject;

            Enemy wagon = AddEnemy(EnemyId.GoblinWagon, "Goblin Wagon", hits: 1200, damage: 40, speed: 0.8f, cost: 20, value: 12);
            Melee(wagon);
            // A killed wagon spawns three goblins, each carrying the goblin's description.
            for (int i = 0; i < 3; i++)
            {
                wagon.unitsToSpawnOnKill.Add(new UnitDeathSpawnEntry { prefab = goblin, enemyDescription = goblin.Description });
            }
        }

        /// <summary>
        /// Adds a melee attack with its default reach and leaves the unit's distances as they are.
        /// </summary>
        private static MeleeUnitAttack Melee(Unit unit) => unit.gameObject.AddComponent<MeleeUnitAttack>();

        /// <summary>An attack of that reach: the unit keeps its distance just inside it.</summary>
        private static T Ranged<T>(Unit unit, float range) where T : UnitAttackBehaviour
        {
            // Reach and maxAttackDistance become the range, and attackRange sits 1 unit inside it:
            // a range of 5 gives 4. Every call in this file passes a range of at least 3.
            var attack = unit.gameObject.AddComponent<T>();
            attack.maxRange = unit.maxAttackDistance = range;
            unit.attackRange = range - 1f;
            return attack;
        }

        /// <summary>
        /// The default range of 5 gives an attackRange of 4. The generic return keeps the unit's
        /// own type, so an Enemy stays an Enemy for chaining.
        /// </summary>
        private static T Shooter<T>(T unit, float range = 5f) where T : Unit
        {
            Ranged<ProjectileUnitAttack>(unit, range).projectileSpawner = unit.gameObject.AddComponent<ProjectileSpawner>();
            return unit;
        }

        private static ConeUnitAttack Cone(Unit unit, float range)
        {
            var cone = Ranged<ConeUnitAttack>(unit, range);
            // The flames child sits 0.3 units along local x from the unit.
            cone.coneAttack = Go("Flames", new Vector3(0.3f, 0f, 0f), unit.transform).AddComponent<ConeAttack>();
            return cone;
        }

        private static void Burning(Unit unit)
        {
            // Overwrites the unit's damage type, so it has to follow any earlier setting; the fire
            // chance is 0.5.
            unit.mainDamageType = DamageType.Fire;
            unit.fireChance = 0.5f;
        }

        private static Trap AddTrap(string name, TrapType type, float range, int uses, int damage, DamageType damageType = DamageType.Physical, int targets = 1)
        {
            // Nothing here adds an AttackSource, so the GetComponent below relies on one being
            // present once Trap is on the object. The damage type defaults to physical and the
            // target count to one.
            var trap = Prefab(name).AddComponent<Trap>();
            trap.trapType = type;
            Set(trap, "range", range);
            Set(trap, "maxUses", uses);
            Set(trap, "maxTargets", targets);
            var source = trap.GetComponent<AttackSource>();
            Set(source, "damage", damage);
            Set(source, "mainDamageType", damageType);
            return trap;
        }
    }
}
