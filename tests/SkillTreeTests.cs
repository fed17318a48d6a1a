/*
 * Drives the game through scripted input on a loaded profile to check the skill tree: buying and
 * refunding nodes with XP or skill points, their effects on towers, units, spells and traps in the
 * following run, and the tree's camera, tooltips and edge indicators. Each test builds a GameRun
 * through Profile.Load or WithXp, sends commands with Do, and then reads either the text dump
 * returned by Screen or live state on GameManager, DynamicSkillTree, DefenderManager and the save
 * data. The helpers read the live research store, so their values reflect every purchase made so
 * far in the same run.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class SkillTreeTests
    {
        /// <summary>
        /// Loads a profile with the given XP added and the listed researches owned; each test
        /// disposes the returned run through its using statement.
        /// </summary>
        private static GameRun WithXp(int xp, params Research[] owned) => Profile.Load(data => data.research.AddCurrency(CurrencyType.XP, xp), owned);

        private static SkillNode Node(string id) => DynamicSkillTree.Instance.GetNodeDict()[id];

        /// <summary>
        /// Reads XP from the live research store, not from the save, so it sees purchases made
        /// moments earlier in the same run.
        /// </summary>
        private static int Xp() => GameManager.Instance.research.GetCurrency(CurrencyType.XP);

        [Fact]
        public void AfterARunTheTreeUnlocksWhatTheTowerReachesAndANodeShowsItsPopup()
        {
            using GameRun run = WithXp(100);
            // Starts the saved run, opens the pause menu, ends the run and continues past the
            // results, which lands on the skill tree; the waits give each menu time to open.
            run.Do("click Continue", "wait 1", "key Escape", "wait 1", "click End Current Run", "wait 3", "click Continue", "wait 1");
            Assert.Contains("Skill Tree Menu", run.Screen());
            // After a run every node linked directly to the Tower is unlocked, while a node
            // further out such as ArcherDamage stays locked.
            Assert.All(Node("Tower").connectedNodes, node => Assert.True(node.isUnlocked));
            Assert.False(Node("ArcherDamage").isUnlocked);

            run.Do("hover Node_UnlockArcher", "wait 0.5");
            Assert.Contains("Title \"Archer\"\n        Description \"New unit: Archer. Shoots enemies from afar.\"\n        Level \"Lvl 0\"", run.Screen());
            // The cost line compares the live XP with 30, so the check holds whatever XP the
            // finished run left.
            Assert.Contains($"Text \"XP {Xp()} / 30\"", run.Screen());
        }

        [Fact]
        public void BuyingSpendsTheCostRaisesTheLevelDoublesTheNextCostAndIsSaved()
        {
            using GameRun run = WithXp(50);
            // With 50 XP one click buys StartingGold for 30, leaving 20; hovering afterwards shows
            // the popup for level 1, whose next cost has doubled to 60.
            run.Do("wait 2", "click Node_StartingGold", "hover Node_StartingGold", "wait 0.5");
            Assert.Equal(20, Xp());
            Assert.Equal(1, GameManager.Instance.research.GetLevel(Research.StartingGold));
            Assert.Contains("Level \"Lvl 1\"", run.Screen());
            Assert.Contains("Text \"XP 20 / 60\"", run.Screen());
            // The purchase is already in the save, without ending the run or leaving the menu.
            Assert.Equal(1, SaveSystem.GetSaveData("profile1").research.GetLevel(Research.StartingGold));

            // With 20 XP neither the 60-XP second level nor the Mage node is bought, so XP and
            // both levels stay unchanged.
            run.Do("click Node_StartingGold", "click Node_UnlockMage");
            Assert.Equal(20, Xp());
            Assert.Equal(1, GameManager.Instance.research.GetLevel(Research.StartingGold));
            Assert.False(GameManager.Instance.research.GetBool(Research.UnlockMage));
        }

        [Fact]
        public void RefundingReturnsTheLastLevelsCostAndRefundsNodesThatLoseTheirPathToTheTower()
        {
            using GameRun run = Profile.Load(data => data.research.SetLevel(Research.StartingGold, 2),
                Research.UnlockArcher, Research.UnlockRanger, Research.UnlockKnight);
            // Right-clicks refund in order: the Archer node for 30, the Ranger node for 80 because
            // it loses its path through Archer, and one level of StartingGold, its second, for the
            // doubled cost 60; the Tower keeps its level, so its click returns nothing and the
            // total is 170.
            run.Do("rclick Node_UnlockArcher", "rclick Node_StartingGold", "rclick Node_Tower");
            Assert.Equal(30 + 80 + 60, Xp());
            ResearchData saved = SaveSystem.GetSaveData("profile1").research;
            Assert.Equal(new[] { 0, 0, 1, 1, 1 }, new[] { Research.UnlockArcher, Research.UnlockRanger, Research.UnlockKnight, Research.StartingGold, Research.Tower }
                .Select(research => saved.GetLevel(research)));
        }

        [Fact]
        public void ATowerResearchBoughtRaisesItsLayerWhichFiresInTheNextRun()
        {
            using GameRun run = WithXp(90, Research.TowerShotDamage, Research.TowerShotSpeed);
            // With 90 XP and both tower-shot researches owned, buying TowerHealth and then
            // UnlockTowerShot activates the arrows layer for the run that Continue starts.
            run.Do("wait 2", "click Node_TowerHealth", "wait 2", "click Node_UnlockTowerShot", "click Continue", "wait 1");
            TowerLayer arrows = GameManager.Instance.tower.layers.Single(layer => layer.id == "arrows");
            Assert.True(arrows.activeLayer);
            // Damage is expected at 100 + 300 and the cooldown at 1 / 1.5, about 0.6667, compared
            // to four decimals.
            Assert.Equal(100 + 300, arrows.damage);
            Assert.Equal(1f / 1.5f, arrows.attackCooldown, 4);
            // Polls for up to 30 seconds until the fight's damage breakdown holds a result dealt
            // by an arrow tower layer.
            RunTests.WaitUntil(run, () => GameManager.Instance.DamageBreakdown.Any(result => result.Dealer.TryGetTowerLayerType(out TowerLayerType type) && type == TowerLayerType.Arrow), 30);
        }

        [Fact]
        public void ADamageResearchBoughtRaisesTheUnitsTooltipDamageAndItsDamageInTheFight()
        {
            using GameRun run = Profile.Load(data =>
            {
                // Grants one Knight skill point, converted to its currency type, and puts a Knight
                // in the army so its drag slot can be hovered.
                data.research.AddCurrency(SkillPointTypeHelper.ToCurrencyType(SkillPointType.Knight), 1);
                data.armyData.units.Add(DefenderType.Knight);
            }, Research.UnlockKnight);
            run.Do("wait 3", "click Node_KnightDamage", "click Army", "wait 1", "hover \"Drag Slot - Knight\"");
            // The army tooltip shows 222 damage after one level of KnightDamage.
            Assert.Contains("Name \"Damage\"\n          Amount \"222\"", run.Screen());

            // A bare hover clears the tooltip; the test goes back to the tree, starts the battle
            // and summons the Knight with Q to check its live stats.
            run.Do("hover", "click Skill Tree", "wait 1", "click Continue", "wait 1", "key Q");
            Defender knight = DefenderManager.Instance.allDefenders.Single();
            Assert.Equal(222, knight.damage);
            // Speed is checked against 1.6 * 0.7 = 1.12 to four decimals.
            Assert.Equal(1.6f * 0.7f, knight.speed, 4);
        }

        [Fact]
        public void TheKnightCostNodeBoughtLowersTheRiseOfTheKnightsCostAfterEachSummon()
        {
            // Runs the same scenario twice, without and with KnightCost, each in its own run
            // disposed at the end of the loop body.
            foreach (bool bought in new[] { false, true })
            {
                using GameRun run = Profile.Load(data =>
                {
                    data.research.AddCurrency(CurrencyType.XP, 80);
                    data.research.SetLevel(Research.StartingGold, 2);
                    data.armyData.units.Add(DefenderType.Knight);
                }, Research.UnlockKnight);
                if (bought) run.Do("wait 3", "click Node_KnightCost");
                run.Do("click Continue", "wait 1", "key Q", "key Q", "key Q");
                // After three summons the shown Knight cost is 16 without the node and 14 with it.
                Assert.Contains($"Cost \"{(bought ? 14 : 16)}\"", run.Screen());
            }
        }

        [Fact]
        public void HoveringACurrencyShowsItsTooltipUntilThePointerLeaves()
        {
            using GameRun run = WithXp(100);
            const string tooltip = "Text \"XP: earned by defeating enemies. Spend it in the skill tree.\"";
            run.Do("hover Currencies/XP");
            Assert.Contains(tooltip, run.Screen());
            // A hover with no target moves the pointer off, and the tooltip must then be gone.
            run.Do("hover");
            Assert.DoesNotContain(tooltip, run.Screen());
        }

        [Fact]
        public void AnAffordableNodeOutsideTheViewGetsAnIndicatorAtTheScreensEdge()
        {
            using GameRun run = WithXp(500);
            // Collects the active pooled indicators each time it is called, so every call reflects
            // the current frame.
            System.Func<RectTransform[]> indicators = () => Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
                .Where(rect => rect.name == "Indicator (Pooled)" && rect.gameObject.activeInHierarchy).ToArray();
            run.Do("wait 1.5");
            // At the start no affordable node lies outside the view; pressing D pans the view
            // until some do.
            Assert.Empty(indicators());
            run.Do("key D", "wait 1.5");
            Assert.NotEmpty(indicators());
            // Every indicator's x position lies between 0 and 50, along the left edge of the
            // screen.
            Assert.All(indicators(), indicator => Assert.InRange(indicator.position.x, 0f, 50f));
        }

        [Fact]
        public void ThePointerAtTheScreensEdgePansTheTreeAndTheWheelAndZoomSliderZoomItWithinItsLimits()
        {
            using GameRun run = WithXp(0);
            // Holding the pointer at 14,0 pans the camera past x = 10 within a second, with y
            // unchanged.
            run.Do("point 14 0", "wait 1");
            Assert.True(SkillTreeCamera.Camera.transform.position.x > 10f);
            Assert.Equal(0f, SkillTreeCamera.Camera.transform.position.y, 2);

            // Each command is paired with the orthographic size it should reach: scroll -10 stops
            // at the limit 50, scroll 10 at the limit 2, and dragging the Zoom slider to the two
            // positions gives 26 and 2.
            foreach ((string command, float size) in new[] { ("scroll -10", 50f), ("scroll 10", 2f), ("drag Zoom 960,540", 26f), ("drag Zoom 1100,540", 2f) })
            {
                run.Do(command, "wait 1");
                Assert.Equal(size, SkillTreeCamera.Camera.orthographicSize, 2);
                // The slider value is 52 minus the camera size, so size 50 shows 2, 26 shows 26
                // and 2 shows 50.
                Assert.Contains($"Zoom [slider {52 - size}]", run.Screen());
            }
        }

        [Fact]
        public void TheScoutsFirstSkillPointBuysAScoutNodeWhoseStatTheNextRunsScoutHas()
        {
            using GameRun run = Profile.Load(data => data.defenderProgress.GetOrCreate(DefenderType.Scout).xp = 950);
            // Starts a run, summons a scout with Q, lets it fight and ends the run; with the
            // scout's XP preset to 950 this one run earns it a skill point, announced by the
            // dialog checked next.
            run.Do("click Continue", "wait 8", "key Q", "wait 10", "key Escape", "wait 1", "click End Current Run", "wait 3", "click Continue", "wait 1");
            Assert.Contains("Dialog Text \"Your scouts grew stronger and earned a skill point. Spend it in the skill tree.\"", run.Screen());

            // Two clicks dismiss the dialogs before the Scout node's popup is hovered.
            run.Do("click Dialog", "click Dialog", "hover Node_ScoutHealth", "wait 0.5");
            Assert.Contains("Title \"Tough Scouts\"\n        Description \"+100 Scout Health per level.\"", run.Screen());
            Assert.Contains("Text \"Scout skill points 1 / 1\"", run.Screen());

            run.Do("click Node_ScoutHealth", "hover ScoutSPRow");
            // After buying ScoutHealth the scout point row reads 0, and its tooltip shows Health
            // 408, the value the next run's scout must have.
            Assert.Contains("ScoutSPRow [clickable]\n        Name \"Scout:\"\n        Amount \"0\"", run.Screen());
            Assert.Contains("Name \"Health\"\n          Amount \"408\"", run.Screen());

            run.Do("hover", "click Continue", "wait 1", "key Q");
            Assert.Equal(408, DefenderManager.Instance.allDefenders.Single().maxHits);
        }

        [Fact]
        public void AUnitUpgradeAndABeamUpgradeBoughtInTheTreeWorkInTheNextRun()
        {
            using GameRun run = Profile.Load(data =>
            {
                // XP, a crown and two Archer skill points, with the archer branch and the beam
                // owned, let both upgrades below be bought in the tree.
                data.research.AddCurrency(CurrencyType.XP, 300);
                data.research.AddCurrency(CurrencyType.Crowns, 1);
                data.research.AddCurrency(SkillPointTypeHelper.ToCurrencyType(SkillPointType.Archer), 2);
                data.armyData.units.Add(DefenderType.Archer);
            }, Research.UnlockArcher, Research.ArcherDamage, Research.ArcherHealth, Research.ArcherAttackSpeed, Research.AstralBeam);
            run.Do("wait 3");
            // The beam's branch offers only nodes the code gives an effect.
            Assert.Contains("Node_BeamTrail", run.Screen());
            // The trailing space makes each name match only as a whole entry in the screen text.
            Assert.DoesNotMatch("Node_(BeamArea|BeamPlusSpells|BeamCurse|BeamEarthquake|GoldenTouch) ", run.Screen());
            // scroll -1 zooms out so the archer nodes are on screen; after buying both upgrades
            // the run waits 12 seconds before the archer is summoned.
            run.Do("scroll -1", "wait 1", "click Node_ArcherDoubleShot", "click Node_BeamTrail", "click Continue", "wait 12", "key Q");
            // ArcherDoubleShot makes the archer fire two projectiles.
            Assert.Equal(2, DefenderManager.Instance.allDefenders.Single().GetProjectileCount());

            // Aims at the enemy nearest the origin and fires the beam with the right mouse button;
            // BeamTrail leaves a flame trap behind.
            run.Do(SpellTests.PointAt(SpellTests.EnemiesFrom(Vector3.zero)[0]), "wait 0.5", "key Mouse1", "wait 1.5");
            Assert.Contains("Astral Beam Flame Trap [world", run.Screen());
        }

        [Fact]
        public void ANodeWhoseParentIsNotBoughtIsRefused()
        {
            using GameRun run = Profile.Load(data => data.research.AddCurrency(SkillPointTypeHelper.ToCurrencyType(SkillPointType.Archer), 2),
                Research.UnlockArcher);
            // scroll -1 brings ArcherHealth on screen so it can be clicked.
            run.Do("wait 3", "scroll -1", "wait 1");
            Assert.Contains("Node_ArcherHealth [world", run.Screen());
            run.Do("click Node_ArcherHealth");
            // ArcherHealth is refused while its parent ArcherDamage is not bought, even though a
            // skill point is available.
            Assert.Equal(0, GameManager.Instance.research.GetLevel(Research.ArcherHealth));

            run.Do("click Node_ArcherDamage", "wait 1", "click Node_ArcherHealth");
            // Once ArcherDamage is bought the same click succeeds, and both Archer skill points
            // are spent.
            Assert.Equal(1, GameManager.Instance.research.GetLevel(Research.ArcherHealth));
            Assert.Equal(0, GameManager.Instance.research.GetCurrency(SkillPointTypeHelper.ToCurrencyType(SkillPointType.Archer)));
        }

        [Fact]
        public void FireExplosionAndTrapResearchScaleByLevel()
        {
            using var run = new GameRun();
            // Only the static applicators are checked, against a fresh ResearchData with six
            // researches at level 2.
            var research = new ResearchData();
            foreach (Research owned in new[] { Research.FireDamage, Research.FireDuration, Research.MageExplosionSize, Research.PopcornDamage,
                         Research.SpikeTrapDamage, Research.SpikeTrapExtraUse })
            {
                research.SetLevel(owned, 2);
            }
            // At level 2 fire damage goes from 100 to 300 when the attack is fire and stays 100
            // when it is not; duration goes from 3 to 7, fireball range from 2 to 2.6 and popcorn
            // damage from 100 to 200.
            Assert.Equal(300, FireResearchApplicator.ResolveDamage(100, 1f, research, true));
            Assert.Equal(100, FireResearchApplicator.ResolveDamage(100, 1f, research, false));
            Assert.Equal(7f, FireResearchApplicator.ResolveDuration(3f, research, true));
            Assert.Equal(2.6f, ExplosionResearchApplicator.ResolveFireballRange(2f, research, true), 4);
            Assert.Equal(200, ExplosionResearchApplicator.ResolvePopcornDamage(100, 1f, research));

            // A bare Trap component gets the research applied: damage becomes 100 + 200 and it has
            // 3 uses.
            var trap = new GameObject("Spike Trap").AddComponent<Trap>();
            TrapResearchApplicator.Apply(trap, research);
            Assert.Equal(100 + 200, trap.AttackSource.Damage);
            Assert.Equal(3, trap.MaxUses);
        }

        [Fact]
        public void ContinueOpensTheArmyWithNewsTheMapOnACompletedLevelElseTheBattle()
        {
            // A profile whose level is completed shows Explore on Continue and leads to the map.
            using (GameRun run = GameMenuTests.Load())
            {
                Assert.Contains("Continue [button]\n      Text \"Explore\"", run.Screen());
                run.Do("click Continue", "wait 1");
                Assert.Contains("Map Menu", run.Screen());
            }
            using (GameRun run = WithXp(30, Research.UnlockArcher))
            {
                // Buying UnlockKnight turns Continue into Army; after the army's dialogs are
                // clicked away and the Knight's slot has been hovered, Continue reads Battle and
                // starts level A1 with an active run.
                run.Do("wait 2", "click Node_UnlockKnight", "wait 0.5");
                Assert.Contains("Continue [button]\n      Text \"Army\"", run.Screen());
                run.Do("click Continue", "wait 1", "click Dialog", "click Dialog", "hover \"Drag Slot - Knight\"", "hover", "click Skill Tree", "wait 1");
                Assert.Contains("Continue [button]\n      Text \"Battle\"", run.Screen());
                run.Do("click Continue", "wait 1");
                Assert.Equal("A1", LevelManager.Instance.CurrentLevel.levelId);
                Assert.True(GameManager.Instance.HasActiveRun);
            }
        }
    }
}
