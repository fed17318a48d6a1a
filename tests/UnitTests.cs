/*
 * Spawns units directly into a battle and checks their fighting rules: each defender type's damage
 * in the breakdown, healer and banner support, special enemies, traps and corpses, dragging and
 * steering, armour, shields, damage over time and chained or area attacks. Field builds the common
 * starting battle and places defenders and enemies through the managers, so most tests follow one
 * order: start, spawn, wait with Do, then read currentHits, which counts damage taken, positions
 * or the screen text. Tests that need fixed enemy numbers suppress automatic spawning first, and
 * the steering speed test runs the movement job directly without a run.
 */
using System.Linq;
using Player;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>A fresh profile's first Defend run (slot 1, the intro dialogs clicked away) and units put on its field as the managers spawn them.</summary>
    internal static class Field
    {
        public static GameRun Start()
        {
            var run = new GameRun();
            run.Do("click Slot 1/Load", "wait 1");
            // Clicks through intro dialogs, at most 20, until the screen shows none.
            for (int i = 0; i < 20 && run.Screen().Contains("Dialog ["); i++) run.Do("click Dialog", "wait 0.3");
            return run;
        }

        public static Defender Spawn(DefenderType type, float x, float y)
        {
            DefenderManager.Instance.SpawnDefender(type, new Vector3(x, y), false);
            // Relies on the newly spawned defender being the last entry of allDefenders.
            return DefenderManager.Instance.allDefenders.Last();
        }

        public static Enemy Spawn(EnemyId id, float x, float y) => EnemyManager.Instance.SpawnEnemy(GameAssets.EnemyTypes[id], new Vector3(x, y));

        /// <summary>
        /// Ends the run through the pause menu, reaching the end-of-run screen whose damage
        /// breakdown tests read.
        /// </summary>
        public static void EndRun(GameRun run) => run.Do("key Escape", "wait 1", "click End Current Run", "wait 1");
    }

    public class DefenderTests
    {
        [Theory]
        [InlineData(DefenderType.Scout, "Scout")]
        [InlineData(DefenderType.Knight, "Knight")]
        [InlineData(DefenderType.GoldenKnight, "Golden Knight")]
        [InlineData(DefenderType.ShadowKnight, "Shadow Knight")]
        [InlineData(DefenderType.Paladin, "Paladin")]
        [InlineData(DefenderType.Swordsman, "Swordsman")]
        [InlineData(DefenderType.Pikeman, "Pikeman")]
        [InlineData(DefenderType.Tank, "Tank")]
        [InlineData(DefenderType.Necrospawn, "Skeleton")]
        [InlineData(DefenderType.Archer, "Archer")]
        [InlineData(DefenderType.FireArcher, "Fire Archer")]
        [InlineData(DefenderType.Ranger, "Ranger")]
        [InlineData(DefenderType.Crossbow, "Crossbowman")]
        [InlineData(DefenderType.Mage, "Mage")]
        [InlineData(DefenderType.Pyromancer, "Pyromancer")]
        [InlineData(DefenderType.ElectroMage, "Electro Mage")]
        [InlineData(DefenderType.Ballista, "Ballista")]
        [InlineData(DefenderType.Necromancer, "Skeleton")]
        public void EachDefenderTypeFightsAndTheBreakdownListsItsDamage(DefenderType type, string dealer)
        {
            using GameRun run = Field.Start();
            // The tested defender stands right of centre with a partner on the left, a Knight when
            // the tested type is the Scout, and a goblin on each side.
            Field.Spawn(type, 1.5f, 0f);
            Field.Spawn(type == DefenderType.Scout ? DefenderType.Knight : DefenderType.Scout, -1.5f, 0f);
            Field.Spawn(EnemyId.NormalGoblin, -4.5f, 0f);
            Field.Spawn(EnemyId.NormalGoblin, 4.5f, 0f);
            run.Do("wait 4");
            Field.EndRun(run);

            // Necrospawn and Necromancer both expect the breakdown name Skeleton.
            Assert.Contains($"Name \"{dealer}\"", run.Screen());
        }

        [Theory]
        [InlineData(DefenderType.Archer)]
        [InlineData(DefenderType.Mage)]
        [InlineData(DefenderType.Pyromancer)]
        public void ARangedDefenderHitsAnEnemyStandingStillAtTheTower(DefenderType type)
        {
            using GameRun run = Profile.Load();
            run.Do("click Continue", "wait 1");
            // A goblin wagon at 1.5 near the tower and a ranged defender at -5.5, seven units
            // away; within five seconds the wagon must be hit.
            Enemy wagon = Field.Spawn(EnemyId.GoblinWagon, 1.5f, 0f);
            Field.Spawn(type, -5.5f, 0f);
            run.Do("wait 5");
            Assert.True(wagon.currentHits > 0);
        }

        [Fact]
        public void TheHealerMendsAWoundedNeighbourAndTheBannerStrengthensItsOwn()
        {
            using GameRun run = Field.Start();
            Defender knight = Field.Spawn(DefenderType.Knight, 0f, 2f);
            Field.Spawn(DefenderType.Healer, 1f, 2f);
            Field.Spawn(DefenderType.Banner, -1f, 2f);
            run.Do("wait 0.5");
            // The Knight takes 300 half a second after the healer and banner join it; two seconds
            // later its damage taken must be between 0 and 299.
            knight.TakeDamage(300, Vector2.right, AttackType.Normal, 0f, null);
            run.Do("wait 2");
            Assert.InRange(knight.currentHits, 0, 299);
            // Zero crit chance makes GetAttackDamage deterministic, so the banner's factor of 1.2
            // can be compared exactly after rounding.
            knight.critChance = 0f;
            Assert.Equal(Mathf.RoundToInt(knight.damage * 1.2f), knight.GetAttackDamage(out _));
        }
    }

    public class EnemyTests
    {
        [Fact]
        public void TheDragonBreathesItsConeFromItsAttackPositionThenFliesOff()
        {
            using GameRun run = Field.Start();
            Enemy dragon = Field.Spawn(EnemyId.Dragon, 7f, 0f);
            Defender knight = Field.Spawn(DefenderType.Knight, 2.5f, 0f);
            run.Do("wait 1.5");
            // The dragon spawned at x = 7 must be at 5,0 when it breathes, and the Knight at 2.5
            // must be hurt.
            Assert.Contains("Dragon(Clone) [world 5,0]", run.Screen());
            Assert.True(knight.currentHits > 0);
            run.Do("wait 6");
            Assert.True(dragon.transform.position.x > 6f);
        }

        [Fact]
        public void TheCursedKingsHandStrikesAndPassesOnTheHitsItTakes()
        {
            using GameRun run = Field.Start();
            Enemy king = Field.Spawn(EnemyId.CursedKing, 0f, 6f);
            // Six archers on a circle of radius 2, at angles of 0 to 5 radians, around the origin
            // below the king.
            Defender[] defenders = Enumerable.Range(0, 6).Select(i => Field.Spawn(DefenderType.Archer, Mathf.Cos(i) * 2f, Mathf.Sin(i) * 2f)).ToArray();
            run.Do("wait 1");
            Assert.Contains("Hand (Cursed King Hand) [world", run.Screen());
            Assert.Contains(defenders, defender => defender.currentHits > 0);
            run.Do("wait 6");
            // After six seconds the king's damage taken is exactly maxHits / 20, with integer
            // division.
            Assert.Equal(king.maxHits / 20, king.currentHits);
        }

        [Fact]
        public void ChessPiecesStepOnlyTheirWay()
        {
            using GameRun run = Field.Start();
            // Each piece is paired with the base angle of its moves: 0 for the rook, 45 for the
            // bishop and 26.57, the angle of a 2-by-1 step, for the knight.
            var pieces = new[] { (Field.Spawn(EnemyId.ChessRook, 6f, 4f), 0f), (Field.Spawn(EnemyId.ChessBishop, -6f, 3f), 45f), (Field.Spawn(EnemyId.ChessKnight, 1f, -7f), 26.57f) };
            Vector3[] last = pieces.Select(piece => piece.Item1.transform.position).ToArray();
            for (int frame = 0; frame < 90; frame++)
            {
                run.Do("wait 0.01");
                for (int i = 0; i < pieces.Length; i++)
                {
                    Vector2 step = pieces[i].Item1.transform.position - last[i];
                    last[i] = pieces[i].Item1.transform.position;
                    // Frames where a piece barely moved are skipped, so standing still does not
                    // count as a wrong direction.
                    if (step.sqrMagnitude < 1e-6f) continue;
                    // Subtracting the base angle and folding into [-1, 89) maps four directions 90
                    // degrees apart to about 0; the +1 and -1 keep a slightly negative angle near
                    // 0 instead of near 90. A rook step of (0, -1) at -90 folds to 0, and a knight
                    // step of (1, 2) at 63.43 gives 36.87, the knight's other L-shaped direction,
                    // accepted below.
                    float angle = Mathf.Repeat(Mathf.Atan2(step.y, step.x) * Mathf.Rad2Deg - pieces[i].Item2 + 1f, 90f) - 1f;
                    Assert.True(Mathf.Abs(angle) < 0.5f || i == 2 && Mathf.Abs(angle - 36.87f) < 0.5f, $"{pieces[i].Item1.name} stepped at {angle}");
                }
            }
        }

        [Fact]
        public void TheDodgingGoblinDodgesAwayAfterItStrikes()
        {
            using GameRun run = Field.Start();
            Defender banner = Field.Spawn(DefenderType.Banner, 1.5f, 0f);
            Enemy dodger = Field.Spawn(EnemyId.DodgingGoblin, 4f, 0f);
            // Polls in 0.01-second steps, up to 3 seconds, until the banner is first hurt, then
            // records where the goblin struck from.
            for (int i = 0; i < 300 && banner.currentHits == 0; i++) run.Do("wait 0.01");
            Vector3 struck = dodger.transform.position;
            run.Do("wait 1");
            Assert.True(Vector2.Distance(struck, dodger.transform.position) > 1f);
        }
    }

    public class TrapAndCorpseTests
    {
        /// <summary>A trapper with that trap and upgrade researched, and the first trap it places (once it has started).</summary>
        private static T PlacedTrap<T>(GameRun run, Research trap, Research upgrade, int upgradeLevel) where T : Object
        {
            // Research levels are set on the live store before the trapper is spawned; the loop
            // then polls up to ten seconds for the first object of type T, and placed stays null
            // if none appears.
            GameManager.Instance.research.SetLevel(trap, 1);
            GameManager.Instance.research.SetLevel(upgrade, upgradeLevel);
            Field.Spawn(DefenderType.Trapper, 0f, 2f);
            T placed = null;
            for (int i = 0; i < 100 && placed == null; i++)
            {
                run.Do("wait 0.1");
                placed = Object.FindFirstObjectByType<T>();
            }
            run.Do("wait 0.1");
            return placed;
        }

        [Fact]
        public void TheTrappersSpikesHurtEnemiesUntilTheirUsesRunOut()
        {
            using GameRun run = Field.Start();
            Trap trap = PlacedTrap<Trap>(run, Research.SpikeTrap, Research.SpikeTrapExtraUse, 1);
            // With SpikeTrapExtraUse at level 1 the trap starts with 4 uses.
            Assert.Equal(4, trap.RemainingUses);
            Vector3 position = trap.transform.position;
            // A scout just below the trap and three goblins on it; within two seconds the uses
            // reach 0 and the trap object is deactivated.
            Field.Spawn(DefenderType.Scout, position.x, position.y - 1f);
            for (int i = 0; i < 3; i++) Field.Spawn(EnemyId.NormalGoblin, position.x, position.y);
            run.Do("wait 2");
            Assert.Equal(0, trap.RemainingUses);
            Assert.False(trap.gameObject.activeSelf);
            Field.EndRun(run);
            Assert.Contains("Name \"Trapper\"", run.Screen());
        }

        [Fact]
        public void TheTargetDummyDrawsAGoblinAndReflectsItsBlows()
        {
            using GameRun run = Field.Start();
            TargetableTrap dummy = PlacedTrap<TargetableTrap>(run, Research.TargetDummy, Research.TargetDummyReflectDamage, 2);
            // The goblin spawns 1.5 times as far from the origin along the dummy's direction.
            Vector3 position = dummy.transform.position * 1.5f;
            Enemy goblin = Field.Spawn(EnemyId.NormalGoblin, position.x, position.y);
            run.Do("wait 3");
            Assert.True(dummy.currentHits > 0);
            // With TargetDummyReflectDamage at level 2 the goblin takes two fifths of the dummy's
            // damage, integer divided: 50 taken by the dummy reflects 20.
            Assert.Equal(dummy.currentHits * 2 / 5, goblin.currentHits);
        }

        [Fact]
        public void AGoblinsCorpseRisesAsASkeletonBesideANecromancer()
        {
            using GameRun run = Field.Start();
            Field.Spawn(DefenderType.Necromancer, 0f, 0.5f);
            Field.Spawn(DefenderType.Tank, 0f, 1.5f);
            // A necroCorpseChance of 1 makes every goblin leave a corpse; the loop runs up to ten
            // seconds until two skeletons are alive, noting whether a corpse appeared at any
            // check.
            for (int i = 0; i < 4; i++) Field.Spawn(EnemyId.NormalGoblin, i - 1.5f, 3.5f).necroCorpseChance = 1f;
            bool corpse = false;
            for (int i = 0; i < 100 && DefenderManager.Instance.GetAliveCount(DefenderType.Necrospawn) < 2; i++)
            {
                run.Do("wait 0.1");
                corpse |= run.Screen().Contains("Corpse(Clone)");
            }
            Assert.True(corpse);
            Assert.Equal(2, DefenderManager.Instance.GetAliveCount(DefenderType.Necrospawn));
        }

        [Fact]
        public void AFallenTanksCorpseRisesAsATankOnceItsRespawnTimeHasPassed()
        {
            using GameRun run = Field.Start();
            // Suppressing automatic spawning keeps other enemies off the field, so only the tank's
            // death and rise are measured.
            EnemyManager.Instance.SetAutomaticSpawningSuppressed(GameManager.Instance, true);
            Defender tank = Field.Spawn(DefenderType.Tank, 0f, 2f);
            run.Do("wait 0.1");
            tank.TakeDamage(10000, Vector2.right, AttackType.Normal, 0f, null);
            // Nine seconds after the lethal hit there is a corpse and no live Tank; one second
            // later the Tank has risen.
            run.Do("wait 9");
            Assert.Contains("Corpse(Clone)", run.Screen());
            Assert.Equal(0, DefenderManager.Instance.GetAliveCount(DefenderType.Tank));
            run.Do("wait 1");
            Assert.Equal(1, DefenderManager.Instance.GetAliveCount(DefenderType.Tank));
        }
    }

    public class SteeringTests
    {
        [Fact]
        public void ADraggedUnitLandsWhereItIsDroppedAndTheBallistaWalksItsDrawnPath()
        {
            using GameRun run = Field.Start();
            Defender knight = Field.Spawn(DefenderType.Knight, -2f, 0f);
            Defender ballista = Field.Spawn(DefenderType.Ballista, 2f, 0f);
            // The Knight dropped at -3,3 must land within 0.1 of it.
            run.Do("wait 0.5", "drag \"Knight(Clone)\" -3,3");
            Assert.True(Vector2.Distance(new Vector2(-3f, 3f), knight.transform.position) < 0.1f);
            // Dragging the Ballista draws a path it walks; after four seconds it must be within
            // 0.2 of 3,-1.
            run.Do("drag \"Ballista(Clone)\" 3,-1", "wait 4");
            Assert.True(Vector2.Distance(new Vector2(3f, -1f), ballista.transform.position) < 0.2f);
        }

        [Fact]
        public void AUnitMovesNoFasterThanItsSpeedHoweverStronglyItIsSteered()
        {
            // One command asks for a move of length 5 toward (3, 4) at speed 2 over 0.5 seconds,
            // so at most 1 unit may be covered.
            var commands = new NativeArray<UnitMovementCommand>(new[]
            {
                new UnitMovementCommand { unitIndex = 0, desired = new float2(3f, 4f), speed = 2f, deltaTime = 0.5f, currentSpeedMultiplier = 1f }
            }, Allocator.Temp);
            var results = new NativeArray<UnitMovementResult>(1, Allocator.Temp);
            // Execute(0) runs the job body for the first index directly, without scheduling or a
            // game run, on temporary native arrays.
            new UnitMovementIntegrationJob { Commands = commands, Results = results }.Execute(0);
            // The resulting position has length 1, the speed limit, not the 5 asked for.
            Assert.Equal(1f, math.length(results[0].position), 4);
        }
    }

    public class CombatRuleTests
    {
        /// <summary>
        /// Builds a 100-damage attack of the given damage type with no source, optionally marked as
        /// fire.
        /// </summary>
        private static AttackInformation Hit(DamageType type, bool fire = false) => new AttackInformation(null, false, 100, isFireAttack: fire, mainDamageType: type);

        [Fact]
        public void ArmourTakesItsShareUnlessTheBlowPiercesAShieldStopsOneBlowAndHealingMendsOnlyWounds()
        {
            using GameRun run = Field.Start();
            Defender tank = Field.Spawn(DefenderType.Tank, 0f, -2f);
            run.Do("wait 0.1");
            // Physical 100 adds only 50 to the Tank's damage taken; piercing 100 adds the full
            // 100, making 150; with shield 1 the next piercing blow adds nothing; 1000 healing
            // brings damage taken to 0 and not below.
            tank.TakeDamage(100, Vector2.right, AttackType.Normal, 0f, Hit(DamageType.Physical));
            Assert.Equal(50, tank.currentHits);
            tank.TakeDamage(100, Vector2.right, AttackType.Normal, 0f, Hit(DamageType.Piercing));
            Assert.Equal(150, tank.currentHits);
            tank.shield = 1;
            tank.TakeDamage(100, Vector2.right, AttackType.Normal, 0f, Hit(DamageType.Piercing));
            Assert.Equal(150, tank.currentHits);
            tank.TakeDamage(1000, Vector2.right, AttackType.Normal, 0f, Hit(DamageType.Healing));
            Assert.Equal(0, tank.currentHits);
        }

        [Fact]
        public void FireAndPoisonTickEveryHalfSecondForTwoSecondsThenStop()
        {
            using GameRun run = Field.Start();
            Enemy burning = Field.Spawn(EnemyId.NormalGoblin, 8f, 4f);
            Enemy poisoned = Field.Spawn(EnemyId.NormalGoblin, 8f, -4f);
            // Each goblin takes 100 at once plus ticks every half second: fire adds 10 a tick, so
            // 120 after two ticks at 1.05 seconds and 140 after all four; poison adds 3 a tick, so
            // 106 and then 112.
            burning.TakeDamage(100, Vector2.right, AttackType.Normal, 0f, Hit(DamageType.Fire, fire: true));
            poisoned.TakeDamage(100, Vector2.right, AttackType.Normal, 0f, Hit(DamageType.Poison));
            run.Do("wait 1.05");
            Assert.Equal(120, burning.currentHits);
            Assert.Equal(106, poisoned.currentHits);
            run.Do("wait 2");
            Assert.Equal(140, burning.currentHits);
            Assert.Equal(112, poisoned.currentHits);
        }

        [Fact]
        public void TheElectroBeamChainsToTheNearestWithinReachUpToItsTargets()
        {
            using GameRun run = Field.Start();
            Defender electroMage = Field.Spawn(DefenderType.ElectroMage, 0f, 1f);
            // Goblins at x 3.5, 5.5, 7.5 and 9.5 on the mage's row, and one 3 units above the
            // first.
            Enemy[] line = Enumerable.Range(0, 4).Select(i => Field.Spawn(EnemyId.NormalGoblin, 3.5f + i * 2f, 1f)).ToArray();
            Enemy aside = Field.Spawn(EnemyId.NormalGoblin, 3.5f, 4f);
            // Waits in 0.01-second steps, up to 2 seconds, for the first strike.
            for (int i = 0; i < 200 && line[0].currentHits == 0; i++) run.Do("wait 0.01");
            int damage = electroMage.damage;
            // The chain hits the first three for the mage's full damage and stops before the
            // fourth; the goblin off to the side is not chosen.
            Assert.Equal(new[] { damage, damage, damage, 0 }, line.Select(goblin => goblin.currentHits));
            Assert.Equal(0, aside.currentHits);
        }

        [Fact]
        public void ThePyromancersConeBurnsWhatIsInFrontAndSparesWhatIsBehind()
        {
            using GameRun run = Field.Start();
            Defender pyromancer = Field.Spawn(DefenderType.Pyromancer, 1f, 0f);
            Enemy front = Field.Spawn(EnemyId.NormalGoblin, 3.5f, 0f);
            Enemy behind = Field.Spawn(EnemyId.NormalGoblin, -4f, 0f);
            // Once the cone first reaches the front goblin, another half second must bring its
            // damage to at least 100 while the goblin behind stays untouched.
            for (int i = 0; i < 200 && front.currentHits == 0; i++) run.Do("wait 0.01");
            run.Do("wait 0.5");
            Assert.True(front.currentHits >= 100);
            Assert.Equal(0, behind.currentHits);
        }

        [Fact]
        public void AMagesCascadeExplosionsHitOnlyEnemies()
        {
            using GameRun run = Field.Start();
            // Cascade research at level 4 and a fireball set off at 0.3,0 with the mage's attack
            // information; the tower's HP still reading 1/1 shows the explosions did not hurt it.
            GameManager.Instance.research.SetLevel(Research.MageExplosionCascade, 4);
            Defender mage = Field.Spawn(DefenderType.Mage, -3f, -3f);
            mage.GetAttackDamage(out AttackInformation fireball);
            ExplosionManager.Instance.TriggerFireballExplosionAtPosition(UnitFaction.Enemy, new Vector3(0.3f, 0f), 100, Vector2.right, fireball);
            run.Do("wait 1");
            Assert.Contains("Tower HP \"1/1\"", run.Screen());
        }
    }

    public class EnemyAttackTests
    {
        [Fact]
        public void TheBoarCarriesItsRiderUntilTheRiderFallsThenChargesAlone()
        {
            using GameRun run = Field.Start();
            Enemy rider = Field.Spawn(EnemyId.BoarRider, 6f, 0f);
            run.Do("wait 0.1");
            // GetMount gives the boar under the rider; killing the rider clears HasRider at once,
            // before any wait, and the boar alone then hurts a Tank within 3 seconds.
            Unit boar = rider.GetMount();
            Assert.NotNull(boar);
            rider.TakeDamage(10000, Vector2.right, AttackType.Normal, 0f, null);
            Assert.False(boar.HasRider);
            Defender tank = Field.Spawn(DefenderType.Tank, 2f, 0f);
            run.Do("wait 3");
            Assert.True(tank.currentHits > 0);
        }

        [Fact]
        public void TheBombGoblinBlowsItselfUpAmongItsTargets()
        {
            using GameRun run = Field.Start();
            Defender[] banners = { Field.Spawn(DefenderType.Banner, 2f, 0f), Field.Spawn(DefenderType.Banner, 2f, 0.6f) };
            Enemy bomber = Field.Spawn(EnemyId.BombGoblin, 4f, 0.3f);
            // Polls up to 3 seconds until the bomber is dead; each banner's damage taken then
            // equals the bomber's damage, so both were in the blast.
            for (int i = 0; i < 300 && bomber.IsAlive(); i++) run.Do("wait 0.01");
            Assert.All(banners, banner => Assert.Equal(bomber.damage, banner.currentHits));
        }

        [Fact]
        public void AWreckedGoblinWagonLetsOutItsGoblins()
        {
            using GameRun run = Field.Start();
            // With automatic spawning suppressed, the only normal goblins are the three released
            // by the wagon killed a tenth of a second earlier.
            EnemyManager.Instance.SetAutomaticSpawningSuppressed(GameManager.Instance, true);
            Enemy wagon = Field.Spawn(EnemyId.GoblinWagon, 6f, 0f);
            wagon.TakeDamage(10000, Vector2.right, AttackType.Normal, 0f, null);
            run.Do("wait 0.1");
            Assert.Equal(3, EnemyManager.Instance.allEnemies.Count(enemy => enemy.Id == EnemyId.NormalGoblin));
        }
    }
}
