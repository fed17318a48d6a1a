/*
 * Plays real battles to check player spells, the orbital beam, auras and a unit's spell attack,
 * measuring effects through currentHits, which counts damage taken, and the damage breakdown.
 * SpellBattle and ScoutInAura build the runs; EnemiesFrom sorts enemies by distance from a point,
 * and PointAt turns a unit's position into a pointer command so that a following key press casts
 * there. SkillTreeTests reuses EnemiesFrom and PointAt to aim the beam.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class SpellTests
    {
        /// <summary>A run with the three spells in slots 1-3, their cooldowns just over and the first goblins near the tower.</summary>
        private static GameRun SpellBattle()
        {
            GameRun run = Profile.Load(data =>
            {
                data.research.SetLevel(Research.SpellSlot, 2);
                data.armyData.spells.AddRange(new[] { SpellType.ArrowSpell, SpellType.PoisonSpell, SpellType.FireSpell });
            }, Research.ArrowSpell, Research.PoisonSpell, Research.FireSpell, Research.FireSpellStrength);
            run.Do("click Continue", "wait 2", "click Dialog", "wait 10");
            return run;
        }

        /// <summary>
        /// Sorted nearest first, so [0] is the enemy closest to the point and [^1] the farthest, as
        /// found at the moment of the call.
        /// </summary>
        internal static Enemy[] EnemiesFrom(Vector3 point) =>
            UnityEngine.Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None).OrderBy(e => Vector2.Distance(e.transform.position, point)).ToArray();

        /// <summary>
        /// Formats with the invariant culture so the coordinates always use a dot as decimal
        /// separator, whatever the machine's locale; z is dropped.
        /// </summary>
        internal static string PointAt(Component unit) => FormattableString.Invariant($"point {unit.transform.position.x} {unit.transform.position.y}");

        /// <summary>
        /// Sums the damage of every breakdown result whose dealer is the given spell.
        /// </summary>
        private static long DamageBy(SpellType spell) => GameManager.Instance.DamageBreakdown
            .Where(result => result.Dealer.TryGetSpellType(out SpellType type) && type == spell).Sum(result => result.Damage);

        [Fact]
        public void EachSpellStrikesTheEnemiesAtTheCursorAfterItsWindUp()
        {
            using GameRun run = SpellBattle();
            Enemy[] enemies = EnemiesFrom(Vector3.zero);
            Enemy near = enemies[0], far = enemies[^1];

            // Fire is cast on the nearest enemy; 0.3 seconds in it has dealt nothing.
            run.Do(PointAt(near), "key Alpha3", "wait 0.3");
            Assert.Equal(0, DamageBy(SpellType.FireSpell));
            run.Do("wait 0.3");
            // By 0.6 seconds the near enemy has taken 75 * 1.5 = 112.5, which Mathf.RoundToInt
            // rounds to the even 112.
            Assert.Equal(Mathf.RoundToInt(75 * 1.5f), near.currentHits);

            // Poison on the farthest enemy slows it within 0.7 seconds, hurts it within another
            // second and leaves the cloud active.
            run.Do(PointAt(far), "key Alpha2", "wait 0.7");
            Assert.True(far.MovementSpeed < far.speed);
            run.Do("wait 1");
            Assert.True(far.currentHits > 0);
            Assert.True(UnityEngine.Object.FindFirstObjectByType<PoisonSpell>().IsActive);

            run.Do("wait 3");
            // The arrow spell needs a live target not yet hurt, so the nearest enemy still at 0
            // damage after the other spells is chosen.
            run.Do(PointAt(EnemiesFrom(Vector3.zero).First(e => e.IsAlive() && e.currentHits == 0)), "key Alpha1", "wait 1");
            Assert.True(DamageBy(SpellType.ArrowSpell) > 0);
        }

        [Fact]
        public void ASpellLeavesEnemiesOutsideItsRadiusAloneAndCannotBeRecastDuringItsCooldown()
        {
            using GameRun run = SpellBattle();
            Enemy target = EnemiesFrom(Vector3.zero)[^1], outside = EnemiesFrom(Vector3.zero)[0];
            // The two enemies must be more than 6 units apart so one cast cannot reach both.
            Assert.True(Vector2.Distance(target.transform.position, outside.transform.position) > 6f);

            run.Do(PointAt(target), "key Alpha1", "wait 1");
            Assert.True(target.currentHits > 0);
            Assert.Equal(0, outside.currentHits);

            // Recasting the arrow spell one second later, still during its cooldown, leaves the
            // near enemy unharmed.
            run.Do(PointAt(outside), "key Alpha1", "wait 1");
            Assert.Equal(0, outside.currentHits);
        }

        [Fact]
        public void TheOrbitalLaserBurnsTheEnemiesUnderTheCursorLeavingFlamesThenReloads()
        {
            using GameRun run = Profile.Load(Research.AstralBeam, Research.BeamTrail);
            run.Do("click Continue", "wait 12");
            Enemy target = EnemiesFrom(Vector3.zero)[0];

            // The beam kills the nearest enemy and, with BeamTrail owned, leaves a flame trap
            // object.
            run.Do(PointAt(target), "wait 0.5", "key Mouse1", "wait 1.5");
            Assert.False(target.IsAlive());
            Assert.Contains("Astral Beam Flame Trap [world", run.Screen());

            run.Do("wait 2");
            // Two seconds later the beam is fired at the enemy farthest from the first target and
            // must deal nothing, because it is still reloading.
            Enemy other = EnemiesFrom(target.transform.position).Last();
            run.Do(PointAt(other), "wait 0.5", "key Mouse1", "wait 2");
            Assert.Equal(0, other.currentHits);
        }

        /// <summary>A scout summoned near the tower while that aura's research is owned (the composer picks that aura).</summary>
        private static (GameRun, Defender) ScoutInAura(params Research[] aura)
        {
            GameRun run = Profile.Load(aura);
            // Eight seconds in, the Troop 1 button summons the scout; Single() requires it to be
            // the only defender on the field.
            run.Do("click Continue", "wait 8", "click \"Troop 1\"");
            return (run, UnityEngine.Object.FindObjectsByType<Defender>(FindObjectsSortMode.None).Single());
        }

        [Fact]
        public void TheStrengthAuraRaisesDamageAndAttackSpeed()
        {
            (GameRun run, Defender scout) = ScoutInAura(Research.StrengthAura, Research.AuraAttackDamage);
            using (run)
            {
                // The expected damage number is the scout's damage times 1.4 and times 2, rounded.
                int hit = Mathf.RoundToInt(scout.damage * 1.4f * 2f);
                Func<long> dealt = () => GameManager.Instance.DamageBreakdown.Sum(result => result.Damage);
                RunTests.WaitUntil(run, () => dealt() > 0, 10);
                long first = dealt();
                Assert.Contains($"DamageNumber(Clone) \"{hit}\"", run.Screen());
                // A second hit must follow within 0.5 seconds of the first, which is how the
                // raised attack speed is checked.
                RunTests.WaitUntil(run, () => dealt() > first, 0.5f);
            }
        }

        [Fact]
        public void TheHealAuraHealsDefendersOverTime()
        {
            (GameRun run, Defender scout) = ScoutInAura(Research.HealAura);
            using (run)
            {
                // Once the scout has been hurt, 0.6 seconds of aura healing bring its damage taken
                // back to 0.
                RunTests.WaitUntil(run, () => scout.currentHits > 0, 10);
                run.Do("wait 0.6");
                Assert.Equal(0, scout.currentHits);
            }
        }

        [Fact]
        public void AUnitsSpellAttackCastsItsSpellOnceOnItsTarget()
        {
            using GameRun run = Field.Start();
            Defender scout = Field.Spawn(DefenderType.Scout, 0f, 0f);
            Field.Spawn(EnemyId.GoblinShaman, 4f, 0f);
            // The goblin shaman 4 units away casts a poison cloud; exactly one must exist, within
            // 1 unit of the scout, slow it within 2 seconds and be destroyed within 6.
            RunTests.WaitUntil(run, () => UnityEngine.Object.FindObjectsByType<PoisonSpell>(FindObjectsSortMode.None).Length > 0, 10);
            PoisonSpell cloud = UnityEngine.Object.FindObjectsByType<PoisonSpell>(FindObjectsSortMode.None).Single();
            Assert.True(Vector2.Distance(cloud.transform.position, scout.transform.position) < 1f);
            RunTests.WaitUntil(run, () => scout.MovementSpeed < scout.speed, 2);
            RunTests.WaitUntil(run, () => cloud == null, 6);
        }
    }
}
